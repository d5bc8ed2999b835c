// Stand-in for the maker's control-system framework Dorrorel_Core, which can't be had here.
// It holds only what the driver uses.
using System;

namespace Dorrorel_Core.Interfaces.Global
{
    /// <summary>
    /// Status of a device's connection as the control system sees it.
    /// </summary>
    public enum StatusCodes { Online, Busy, CommunicationError, ResolvingHost, NameLookupFailure, LocationNotFound }

    /// <summary>
    /// Carries the new status of a device.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusCodes Status { get; set; }
    }

    /// <summary>
    /// A device that logs through a logger the control system hands it, and is reached at an IP address.
    /// </summary>
    public interface IDorrorelLogger
    {
        Serilog.ILogger ClassLogger { get; set; }
        string IpAddress { get; set; }
    }

    /// <summary>
    /// A device that the control system registers for use, and whose status it follows.
    /// </summary>
    public interface IDorrorelRegistration
    {
        void Register();
        void Unregister();
        StatusCodes Status { get; }
        event EventHandler<StatusChangedEventArgs> StatusChanged;
    }
}
