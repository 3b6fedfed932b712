using System;
using System.Windows.Forms;
using System.Threading;
using System.ServiceProcess;

namespace LASWebServer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This runs before the single-instance check, so every launch, a second instance
            // included, starts the services when LDSPapache exists and either service is stopped
            // or stopping.
            ServiceController service = CustomApplicationContext.GetService("LDSPapache");
            ServiceController service2 = CustomApplicationContext.GetService("lepidemysql");
            if (service != null)
            {
                if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending) ||
                    (service2 != null && (service2.Status.Equals(ServiceControllerStatus.Stopped) || service2.Status.Equals(ServiceControllerStatus.StopPending))))
                {
                    CustomApplicationContext.StartService();
                }
            }

            bool isOnlyInstance;
            // The first instance owns this named mutex for its whole run. GC.KeepAlive below keeps
            // the mutex from being collected, and so released, while Application.Run is executing.
            Mutex mutex = new Mutex(true, "{436C3E19-03C7-4d2f-817C-7868E24F16F6}_LDSPWebServer", out isOnlyInstance);
            //Allow multiple instances and pass command line argument 0 and desktop shortcut will call the executable with this command line argument
            //If second instance of the application tries to start, do not show the web console.
            //Show web conposle only for valid cases like from start menu entry or double click the desktop shortcut.
            if (!isOnlyInstance) 
            {
                string[] arrServiceArgs = Environment.GetCommandLineArgs();
                if (arrServiceArgs.Length > 1)
                {
                    if (arrServiceArgs[1] != "0")
                    {
                        CustomApplicationContext.OpenWebConsole();
                    }
                }
                else
                {
                    CustomApplicationContext.OpenWebConsole();
                }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ApplicationContext applicationContext = new CustomApplicationContext();
            Application.Run(applicationContext);
            GC.KeepAlive(mutex);
        }
    }
}
