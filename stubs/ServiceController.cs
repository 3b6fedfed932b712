// Stand-in for the Windows service control manager, compiled in place of System.ServiceProcess
// when the program is not built on Windows. Each installed service is a file, named as the
// service, in the folder "services" beside the executable. Start appends a line "Running", Stop
// a line "Stopped", and the status is the file's last line.
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string path;

        private ServiceController(string path)
        {
            this.path = path;
        }

        public string ServiceName
        {
            get { return Path.GetFileName(path); }
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllLines(path).Last()); }
        }

        public static ServiceController[] GetServices()
        {
            string folder = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "services");
            return Directory.GetFiles(folder).Select(f => new ServiceController(f)).ToArray();
        }

        public void Start()
        {
            File.AppendAllText(path, "Running" + Environment.NewLine);
        }

        public void Stop()
        {
            File.AppendAllText(path, "Stopped" + Environment.NewLine);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(100);
            }
        }

        // Status is read from the file each time, so there is nothing to refresh.
        public void Refresh()
        {
        }
    }
}
