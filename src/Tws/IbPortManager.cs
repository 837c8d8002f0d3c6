using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using RALRENOR.Backend;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Tws
{
    public class IbPortManager
    {
        /// <summary>
        /// Ports are checked in this order and the first one with a listener wins, so the order
        /// sets which port is preferred when several are open.
        /// </summary>
        private readonly int[] _defaultPorts = new[]
        {
            7496, 7497,        // Default TWS/IB Gateway
            4002, 4001,        // Alternative ports
            7494, 7495, 7498, 7499, 4000, 4003, 4004 // Additional common ports
        };

        private Dashboard _dashboard;
        private ApplicationDbContext _context;

        // Main method to search for an open port
        public async Task setPort(Dashboard dashboard, bool searchAdditionalPorts = true)
        {
            try
            {
                // First, try default ports
                _dashboard = dashboard;
                int? port = FindIbPort(searchAdditionalPorts);
                if (port == null)
                {
                    // NaN leaves the number box empty, so no port from an earlier search stays on
                    // screen.
                    dashboard.nbxPort.Value = double.NaN;
                    await dashboard.addLog("Can not find an active port for TWS");
                    return;
                }
                else
                {
                    dashboard.nbxPort.Value = port.Value;
                    // The setting is written only when a port was found; on failure the previously
                    // stored port is kept.
                    Setting.portTws = port.Value;
                }
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine("port search error: " + ex.ToString());
                dashboard.addLog("Searching for TWS port was not successful");
            }
        }

        // Attempts to find an open port
        public int? FindIbPort(bool searchAdditionlPorts)
        {
            // First, scan default ports
            foreach (int port in _defaultPorts)
            {
                if (IsPortOpen("127.0.0.1", port, TimeSpan.FromMilliseconds(1000)))
                {
                    Debug.WriteLine($"IB is accessible on default port: {port}");
                    return port;
                }
            }

            if (searchAdditionlPorts)
            {
                _dashboard.addLog("Default ports not found. Scanning additional ports...");

                return ScanPortsInRange(_defaultPorts.Min(), _defaultPorts.Max());
            }
            return null;
        }

        // Port scanning within a specified range in parallel
        private int? ScanPortsInRange(int startPort, int endPort)
        {
            int? foundPort = null;
            var cts = new System.Threading.CancellationTokenSource();

            // The range includes both ends, so 4000 to 4004 checks 5 ports.
            Parallel.ForEach(Enumerable.Range(startPort, endPort - startPort + 1), new ParallelOptions
            {
                CancellationToken = cts.Token
            }, (port, state) =>
            {
                if (IsPortOpen("127.0.0.1", port, TimeSpan.FromMilliseconds(500)))
                {
                    Debug.WriteLine($"IB is accessible on port: {port}");
                    // When several ports are open, which one ends up here depends on thread
                    // timing, not on port order.
                    foundPort = port;
                    cts.Cancel(); // Cancel other tasks once a port is found
                    state.Stop();     // Stop the loop
                }
            });

            return foundPort;
        }

        // Method to check if a port is open
        private bool IsPortOpen(string host, int port, TimeSpan timeout)
        {
            try
            {
                bool isOpen = false;

                // Get the list of active TCP listeners on the system
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                // The listener table is read again on every call, so a workstation started
                // mid-search can still be found.
                IPEndPoint[] tcpListeners = properties.GetActiveTcpListeners();

                // Check if the port is among the active ports
                foreach (IPEndPoint endpoint in tcpListeners)
                {
                    // A port counts as open if any local listener on any address or address family
                    // uses it.
                    if (endpoint.Port == port)
                    {
                        isOpen = true;
                        break;
                    }
                }
                return isOpen;
            }
            catch
            {
                // A failed read of the listener table counts as closed, so the search moves on
                // instead of failing.
                return false; // If an exception occurs, assume the port is closed
            }
        }
    }
}
