using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BraleZa.Tests
{
    /// <summary>
    /// Runs the built program as a user does, each test with a TMPDIR of its own, so that the
    /// stand-ins' service database starts empty.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Relative to tempDir. The tunnel name after the dollar sign is the base name of the
        /// config that WriteConf writes.
        /// </summary>
        private const string ServiceFile = "services/WireGuardTunnel$RalvivanShield";

        private readonly string tempDir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The wireguard stub is looked up beside the test assembly, as BraleZa.dll is in Run.
        /// </summary>
        private static readonly string WireguardStub = Path.Combine(AppContext.BaseDirectory, "wireguard");

        private (int ExitCode, string Output) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BraleZa.dll"));
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            // Only TMPDIR is overridden, so Path.GetTempPath in the child resolves to tempDir and
            // its service database is tempDir/services.
            psi.Environment["TMPDIR"] = tempDir;
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before waiting so the child cannot block on a full
                // pipe. Trim drops the trailing newline so whole strings compare exactly.
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        private void SetServiceState(string state)
        {
            // CreateDirectory is a no-op when the folder exists, so later calls in one test just
            // overwrite the state.
            Directory.CreateDirectory(Path.Combine(tempDir, "services"));
            File.WriteAllText(Path.Combine(tempDir, ServiceFile), state);
        }

        private string WriteConf()
        {
            string confPath = Path.Combine(tempDir, "RalvivanShield.conf");
            File.WriteAllText(confPath, "[Interface]\n");
            return confPath;
        }

        [Fact]
        public void StatusReportsEachServiceState()
        {
            // With no service file the program still exits 0 and reports NOT_INSTALLED.
            Assert.Equal((0, "STATUS:NOT_INSTALLED"), Run("status"));
            SetServiceState("Running");
            Assert.Equal((0, "STATUS:CONNECTED"), Run("status"));
            SetServiceState("StartPending");
            Assert.Equal((0, "STATUS:CONNECTING"), Run("status"));
            SetServiceState("Stopped");
            Assert.Equal((0, "STATUS:DISCONNECTED"), Run("status"));
        }

        [Fact]
        public void ActionIsMatchedRegardlessOfCase()
        {
            Assert.Equal((0, "STATUS:NOT_INSTALLED"), Run("STATUS"));
        }

        [Fact]
        public void MissingOrUnknownActionIsRefused()
        {
            Assert.Equal((1, "Usage: BraleZa.exe <install|uninstall|status> [wireguardExe] [confPath]"), Run());
            Assert.Equal((1, "Unknown action: restart"), Run("restart"));
        }

        [Fact]
        public void InstallStartsTheTunnelService()
        {
            // A config of another base name installs another tunnel, so this one never runs.
            string otherConf = Path.Combine(tempDir, "Other.conf");
            File.WriteAllText(otherConf, "[Interface]\n");
            // When the expected tunnel ends up not installed, install prints the status and exits
            // 1.
            Assert.Equal((1, "STATUS:NOT_INSTALLED"), Run("install", WireguardStub, otherConf));

            Assert.Equal((0, "STATUS:CONNECTED"), Run("install", WireguardStub, WriteConf()));
            Assert.Equal((0, "STATUS:CONNECTED"), Run("status"));
        }

        [Fact]
        public void InstallOverAnInstalledServiceReinstallsIt()
        {
            SetServiceState("Stopped");
            var (exitCode, output) = Run("install", WireguardStub, WriteConf());
            Assert.Equal(0, exitCode);
            // EndsWith is used because a reinstall may print lines before the final status.
            Assert.EndsWith("STATUS:CONNECTED", output);
            Assert.Equal("Running", File.ReadAllText(Path.Combine(tempDir, ServiceFile)).Trim());
        }

        [Fact]
        public void UninstallRemovesTheTunnelService()
        {
            SetServiceState("Running");
            Assert.Equal((0, "STATUS:DISCONNECTED"), Run("uninstall", WireguardStub));
            Assert.Equal((0, "STATUS:NOT_INSTALLED"), Run("status"));
        }

        [Fact]
        public void InstallAndUninstallRefuseMissingFilesAndArguments()
        {
            string missing = Path.Combine(tempDir, "missing");
            // The same missing path is given for each file in turn, so the message must say which
            // argument was absent.
            Assert.Equal((1, "Error: wireguard.exe not found at " + missing), Run("install", missing, WriteConf()));
            Assert.Equal((1, "Error: config file not found at " + missing), Run("install", WireguardStub, missing));
            Assert.Equal((1, "Error: install requires wireguardExe and confPath"), Run("install", WireguardStub));
            Assert.Equal((1, "Error: uninstall requires wireguardExe"), Run("uninstall"));
        }
    }
}
