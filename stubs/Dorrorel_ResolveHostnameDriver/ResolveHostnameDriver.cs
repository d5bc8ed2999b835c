// Stand-in for the maker's hostname resolver Dorrorel_ResolveHostnameDriver, which can't be had
// here. It resolves names for real through System.Net.Dns, IPv4 only.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Dorrorel_ResolveHostnameDriver
{
    /// <summary>
    /// Status of a resolution.
    /// </summary>
    public enum StatusCodes { ResolvingHost, BadHost, Offline }

    /// <summary>
    /// Carries the status of a resolution.
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        public StatusCodes Status { get; set; }
    }

    /// <summary>
    /// Resolves a hostname to its first IPv4 address.
    /// </summary>
    public class ResolveHostnameDriver
    {
        public event EventHandler<StatusEventArgs> StatusChanged;

        /// <summary>
        /// Returns the first IPv4 address of the name, or null when it has none (BadHost) or the
        /// lookup fails for another reason (Offline).
        /// </summary>
        public async Task<IPAddress> ResolveHostname(string hostname)
        {
            OnStatusChanged(StatusCodes.ResolvingHost);
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(hostname, AddressFamily.InterNetwork);
                var address = addresses.FirstOrDefault();
                if (address != null) return address;
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData)
            {
            }
            catch (Exception)
            {
                OnStatusChanged(StatusCodes.Offline);
                return null;
            }

            OnStatusChanged(StatusCodes.BadHost);
            return null;
        }

        private void OnStatusChanged(StatusCodes status)
        {
            StatusChanged?.Invoke(this, new StatusEventArgs { Status = status });
        }
    }
}
