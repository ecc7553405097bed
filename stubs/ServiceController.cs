// Stand-in for the Windows service manager as reached through System.ServiceProcess.ServiceController,
// which these machines lack. Its service database is the folder "services" under the temp folder
// (TMPDIR, else /tmp): one file per installed service, named as the service and holding its state's
// name, for example "Running". Only what Program.cs uses is here.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController : IDisposable
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        /// <summary>
        /// Reads the service's state from its file; a service with no file is unknown and throws,
        /// as the service manager does.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "services", serviceName);
                if (!File.Exists(path))
                {
                    throw new InvalidOperationException("Service " + serviceName + " was not found.");
                }
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(path).Trim());
            }
        }

        public void Dispose()
        {
        }
    }
}
