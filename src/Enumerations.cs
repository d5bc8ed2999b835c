/*
 * Enumerations for camera auto-tracking status and the auto-tracking angle setting, including Off.
 */
namespace BriveRa;
public enum AutoTrackingStatus { NotTracking, Tracking, Lost }
public enum AutoTrackingAngleState { Off, FullBody, UpperBody }
