// Stand-in for the maker's control-system framework Dorrorel_Core, which can't be had here.
// It holds only what the driver uses.
namespace Dorrorel_Core.Interfaces.Sources
{
    /// <summary>
    /// A camera with power control and a title.
    /// </summary>
    public interface IDorrorelCamera
    {
        bool IsPoweredOn { get; }
        string Title { get; }
        void PowerOn();
        void PowerOff();
    }

    /// <summary>
    /// A camera that pans and tilts at a speed.
    /// </summary>
    public interface IDorrorelPanControl
    {
        ushort PanTiltSpeed { get; set; }
        void Up();
        void Down();
        void Left();
        void Right();
        void PanStop();
    }

    /// <summary>
    /// A camera that zooms at a speed.
    /// </summary>
    public interface IDorrorelZoomControl
    {
        ushort ZoomSpeed { get; set; }
        void ZoomIn();
        void ZoomOut();
        void ZoomStop();
    }

    /// <summary>
    /// A camera that stores, recalls and clears presets.
    /// </summary>
    public interface IDorrorelPreset
    {
        ushort LastPreset { get; }
        void SetPreset(byte presetNumber);
        void RecallPreset(byte presetNumber);
        void ClearPreset(byte presetNumber);
    }

    /// <summary>
    /// A camera that tracks a subject by itself.
    /// </summary>
    public interface IDorrorelAutoTracking
    {
        bool SupportsAutoTracking { get; }
        bool IsAutoTrackingOn { get; }
        bool IsAutoTrackingAutoStartOn { get; }
        void AutoTrackingOn();
        void AutoTrackingOff();
        void AutoTrackingStart();
        void AutoTrackingStop();
        void AutoTrackingAutoStartOn();
        void AutoTrackingAutoStartOff();
    }

    /// <summary>
    /// A camera whose focus is stepped by hand or left to auto focus.
    /// </summary>
    public interface IDorrorelCameraFocus
    {
        int CurrentFocus { get; }
        bool IsAutoFocusOn { get; }
        void FocusFar();
        void FocusNear();
        void FocusAuto();
        void FocusManual();
    }
}
