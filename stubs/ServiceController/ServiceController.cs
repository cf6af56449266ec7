// Stand-in for Windows' System.ServiceProcess.ServiceController off Windows (Mono's own throws
// NotImplementedException on Linux). It lists the services that stubs/sc.exe keeps under
// $WINDOWS_STUB_DIR/services: a service whose recorded process still runs is Running, any other
// is Stopped.
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string serviceDir;

        private ServiceController(string service_dir)
        {
            serviceDir = service_dir;
        }

        public string ServiceName => Path.GetFileName(serviceDir);

        public ServiceControllerStatus Status => IsRunning() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public static ServiceController[] GetServices()
        {
            string state_dir = Environment.GetEnvironmentVariable("WINDOWS_STUB_DIR");
            string services_dir = Path.Combine(string.IsNullOrEmpty(state_dir) ? "/tmp/windows-stub" : state_dir, "services");
            if (!Directory.Exists(services_dir))
            {
                return new ServiceController[0];
            }
            return Directory.GetDirectories(services_dir).Select(dir => new ServiceController(dir)).ToArray();
        }

        // A process that has ended but is not yet reaped (state Z in /proc) no longer runs.
        private bool IsRunning()
        {
            try
            {
                string pid = File.ReadAllText(Path.Combine(serviceDir, "pid")).Trim();
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat.Substring(stat.LastIndexOf(')') + 2, 1) != "Z";
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
