/*
 * Event data holding a snapshot of camera state: power, last preset, auto-tracking settings,
 * auto-focus and title.
 */
using System;

namespace BriveRa.EventArgs;
public class CameraStateEventArgs : System.EventArgs
{
    /// <summary>
    /// Setters are internal, so only code in this assembly can fill these values, and subscribers
    /// can only read them.
    /// </summary>
    public bool IsPoweredOn { get; internal set; }
    public ushort LastPreset { get; internal set; }
    public bool IsAutoTrackingOn { get; internal set; }
    public AutoTrackingStatus AutoTrackingStatus { get; internal set; }
    public bool IsAutoTrackingAutoStartOn { get; internal set; }
    public AutoTrackingAngleState AutoTrackingAngle { get; internal set; }
    public bool IsAutoFocusOn { get; internal set; }
    /// <summary>
    /// Starts empty rather than null when no title is assigned.
    /// </summary>
    public string Title { get; internal set; } = string.Empty;
}
