/*
 * Controls the WireGuard tunnel service for one fixed tunnel from the command line, printing
 * STATUS: lines for a caller to parse and returning 0 or 1 as the exit code. Main picks an action
 * from the first argument. Install and uninstall run wireguard.exe with the matching switch and
 * then check the Windows service through ServiceController, while status only reads the service
 * state. Install first removes an existing service through the uninstall path, so its output can
 * hold an extra STATUS line before the final one.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace BraleZa
{
    class Program
    {
        /// <summary>
        /// Returns 1 on any usage error or unhandled exception, whose message is printed after
        /// "ERROR: ", and otherwise returns the action's own result. For example, "install
        /// C:\wg\wireguard.exe tun.conf" needs three arguments, uninstall needs two, and status
        /// needs one and ignores any extra ones.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: BraleZa.exe <install|uninstall|status> [wireguardExe] [confPath]");
                return 1;
            }

            // Lowercased so that "STATUS" or "Install" select the same branches.
            string action = args[0].ToLowerInvariant();

            try
            {
                if (action == "status")
                {
                    return CheckStatus();
                }
                else if (action == "install")
                {
                    if (args.Length < 3)
                    {
                        Console.WriteLine("Error: install requires wireguardExe and confPath");
                        return 1;
                    }
                    return InstallTunnel(args[1], args[2]);
                }
                else if (action == "uninstall")
                {
                    if (args.Length < 2)
                    {
                        Console.WriteLine("Error: uninstall requires wireguardExe");
                        return 1;
                    }
                    return UninstallTunnel(args[1]);
                }
                else
                {
                    Console.WriteLine("Unknown action: " + action);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }

        private const string ServiceName = "WireGuardTunnel$RalvivanShield";

        /// <summary>
        /// Constructing a ServiceController does not contact the service manager, but reading
        /// Status does, and it throws when no service of that name exists. Any exception, including
        /// access failures, is treated as not installed.
        /// </summary>
        private static bool IsServiceInstalled()
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    _ = sc.Status;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps Running to CONNECTED, StartPending to CONNECTING, and every other state, such as
        /// Stopped, to DISCONNECTED. It returns 0 even when the service is missing, so callers must
        /// read the printed line rather than the exit code.
        /// </summary>
        private static int CheckStatus()
        {
            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Console.WriteLine("STATUS:CONNECTED");
                    }
                    else if (sc.Status == ServiceControllerStatus.StartPending)
                    {
                        Console.WriteLine("STATUS:CONNECTING");
                    }
                    else
                    {
                        Console.WriteLine("STATUS:DISCONNECTED");
                    }
                    return 0;
                }
            }
            catch
            {
                Console.WriteLine("STATUS:NOT_INSTALLED");
                return 0;
            }
        }

        /// <summary>
        /// Both paths are checked before anything is changed, so a bad path leaves an existing
        /// tunnel untouched.
        /// </summary>
        private static int InstallTunnel(string wireguardExe, string confPath)
        {
            if (!System.IO.File.Exists(wireguardExe))
            {
                Console.WriteLine("Error: wireguard.exe not found at " + wireguardExe);
                return 1;
            }

            if (!System.IO.File.Exists(confPath))
            {
                Console.WriteLine("Error: config file not found at " + confPath);
                return 1;
            }

            // If already installed, uninstall it first to ensure clean connection
            if (IsServiceInstalled())
            {
                // The uninstall result is not used here, and the 500 ms pause gives the service
                // manager time to settle before the new install.
                UninstallTunnel(wireguardExe);
                System.Threading.Thread.Sleep(500);
            }

            // The config path is quoted so that a path with spaces reaches wireguard.exe as one
            // argument.
            var psi = new ProcessStartInfo
            {
                FileName = wireguardExe,
                Arguments = "/installtunnelservice \"" + confPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (var p = Process.Start(psi))
            {
                if (p != null)
                {
                    // Waits at most 10 seconds, and neither the exit nor the exit code is checked,
                    // so success is judged only by the service state below.
                    p.WaitForExit(10000);
                }
            }

            // Wait up to 5 seconds for the service to start running
            for (int i = 0; i < 10; i++)
            {
                // Exceptions thrown while the service is still being registered are swallowed, so
                // polling continues in the next round.
                System.Threading.Thread.Sleep(500);
                try
                {
                    using (var sc = new ServiceController(ServiceName))
                    {
                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            Console.WriteLine("STATUS:CONNECTED");
                            return 0;
                        }
                    }
                }
                catch
                {
                }
            }

            // On timeout the service's actual state is reported, as a failure
            CheckStatus();
            // Returns 1 even when CheckStatus printed CONNECTING.
            return 1;
        }

        /// <summary>
        /// Returns 0 with DISCONNECTED when no service exists, before the exe path is checked, so a
        /// missing wireguard.exe fails only when there is a service to remove.
        /// </summary>
        private static int UninstallTunnel(string wireguardExe)
        {
            if (!IsServiceInstalled())
            {
                Console.WriteLine("STATUS:DISCONNECTED");
                return 0;
            }

            if (!System.IO.File.Exists(wireguardExe))
            {
                Console.WriteLine("Error: wireguard.exe not found at " + wireguardExe);
                return 1;
            }

            // This tunnel name must match the part of ServiceName after the dollar sign, or the
            // check below would still find the service.
            var psi = new ProcessStartInfo
            {
                FileName = wireguardExe,
                Arguments = "/uninstalltunnelservice RalvivanShield",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (var p = Process.Start(psi))
            {
                if (p != null)
                {
                    // As with install, only the later service check decides success.
                    p.WaitForExit(10000);
                }
            }

            // Wait briefly for uninstallation to complete
            System.Threading.Thread.Sleep(500);
            // A service still there is reported with its state, as a failure
            if (IsServiceInstalled())
            {
                // The printed line may read DISCONNECTED for a stopped service, so callers must
                // also check the exit code of 1.
                CheckStatus();
                return 1;
            }
            Console.WriteLine("STATUS:DISCONNECTED");
            return 0;
        }
    }
}
