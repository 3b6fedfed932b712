/*
 * Runs a tray icon that controls two Windows services, "LDSPapache" and "lepidemysql", and opens a
 * browser on the port named in httpd.conf beside the executable. The icon's menu is rebuilt from
 * the current service states each time it opens, and its items call the static StartService,
 * StopService and OpenWebConsole methods, which other classes also call. One shared port-settings
 * form is reused; while it is visible, menu actions only focus it. Exit asks for confirmation,
 * stops both services and ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;

namespace LASWebServer
{
    class CustomApplicationContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;
        private System.ComponentModel.Container components;
        /// <summary>
        /// Created once and reused for every Port Settings request, so its state persists between
        /// openings.
        /// </summary>
        private Form1 form1 = new Form1();
   
        public CustomApplicationContext()
        {
            InitializeContext();
            string[] arrServiceArgs = Environment.GetCommandLineArgs();
            // Element 0 is the executable path, so a length above 1 means a real argument exists;
            // an argument of "0" suppresses the browser, while any other value, or no argument,
            // opens it.
            if (arrServiceArgs.Length > 1)
            {
                if (arrServiceArgs[1] != "0")
                {
                    OpenWebConsole();
                }
            }
            else
            {
                OpenWebConsole();
            }
        }

        private void InitializeContext()
        {
            this.components = new System.ComponentModel.Container();
            // The icon is created inside components, so disposing the container in Dispose also
            // disposes the icon.
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components)
            {
                ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location),
                Text = "LDSP Report Viewer",
                Visible = true,
                BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info,
                BalloonTipText = "LDSP Report Viewer",
                BalloonTipTitle = ""
            };
            
            // Requests a balloon with a 30000 ms timeout.
            notifyIcon.ShowBalloonTip(30000);
            // The menu starts empty and gets its items only in this Opening handler, so its
            // entries reflect service states at the moment it opens.
            this.notifyIcon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(ContextMenuStrip_Opening);
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);

        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            
        }

        void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // WinForms raises Opening with Cancel already set when the strip has no items, which
            // is always true on the first opening; clearing it lets the menu appear.
            e.Cancel = false;
            this.BuildContextMenu(this.notifyIcon.ContextMenuStrip);
            // BuildContextMenu first removes every item, so the separator and Exit added here
            // appear once per opening instead of piling up.
            this.notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            this.notifyIcon.ContextMenuStrip.Items.Add("&Exit", null, this.exitItem_Click);
        }

        private void exitItem_Click(object sender, EventArgs e)
        {
            string str = "If you exit from the system tray, service will be stopped. You will need to double click the shortcut or logoff and logon the system to access the web console. Do you want to continue ?";
            DialogResult result = MessageBox.Show(str, "LDSP Report Viewer", MessageBoxButtons.YesNo);
            if (DialogResult.Yes != result)
            {
                return;
            }
            // Closing the form before stopping the services keeps a port change from running
            // against services that are being stopped.
            if (form1.Visible)
            {
                form1.Close();
            }
            StopService(false);
            // Ends the message loop started by Application.Run; ExitThreadCore below hides the
            // icon as part of this.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
        }

        protected override void ExitThreadCore()
        {
            this.notifyIcon.Visible = false; // should remove lingering tray icon!
            base.ExitThreadCore();
        }

        private void BuildContextMenu(ContextMenuStrip contextMenuStrip)
        {
            // Clears items left over from the previous opening.
            while (contextMenuStrip.Items.Count > 0)
            {
                contextMenuStrip.Items.RemoveAt(0);
            }

            contextMenuStrip.Items.Add("&Show User Login", null, this.openConsole_Click);
            contextMenuStrip.Items.Add(new ToolStripSeparator());

            ServiceController service = GetService("LDSPapache");
            ServiceController service2 = GetService("lepidemysql");
            if (service != null)
            {
                // Offers Start when LDSPapache is stopped or stopping, or when lepidemysql exists
                // and is stopped or stopping; for example, LDSPapache running with lepidemysql
                // stopped still shows Start. Stop appears only when neither service is down.
                if(service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending) ||
                    (service2 != null && (service2.Status.Equals(ServiceControllerStatus.Stopped) || service2.Status.Equals(ServiceControllerStatus.StopPending))))
                {
                    contextMenuStrip.Items.Add("&Start Service", null, this.startService_Click);
                }
                else
                {
                    contextMenuStrip.Items.Add("&Stop Service", null, this.stopService_Click);
                }
            }
            else
            {
                // A missing LDSPapache always yields Start, whose handler reports the missing
                // service.
                contextMenuStrip.Items.Add("&Start Service", null, this.startService_Click);
            }
            contextMenuStrip.Items.Add("&Port Settings", null, this.addPort_Click);
        }
            
        private void openConsole_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }
            OpenWebConsole();
        }

        public static void OpenWebConsole()
        {
            try
            {
                //get value of TCP port from httpd.conf file and open the default browser
                string exePath = Application.ExecutablePath;
                FileInfo fi = new FileInfo(exePath);
                string fileName = fi.DirectoryName + "\\httpd.conf";
                string line = "";
                if (File.Exists(fileName))
                {
                    IEnumerable<string> lines = File.ReadLines(fileName);

                    foreach (string currentLine in lines)
                    {
                        if (currentLine.StartsWith("Listen "))
                        {
                            line = currentLine;
                            break;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("File " + fileName + " does not exists.", "LDSP Report Viewer");
                    return;
                }
                // If no Listen line was found, line stays empty and the URL ends in a bare colon.
                // Replace removes every "Listen " occurrence, and any text after the port is kept.
                line = line.Replace("Listen ", "");
                string urlAddress = "http://localhost:" + line;
                // On .NET Framework, starting a URL goes through the shell, so the default browser
                // opens it.
                Process.Start(urlAddress);    
            }
            catch (Exception ex)
            {
                // Any read or launch failure is reported only as a message box and is not
                // rethrown.
                MessageBox.Show(ex.Message);
            }
        }
        
        private void startService_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }
            // Passing true makes StartService report missing services or success.
            StartService(true);
        }

        //Start LDSPapache and lepidemysql services
        public static void StartService(bool bShowMsg = false)
        {
            // Each service that is stopped or stopping is first waited on until fully stopped,
            // then started and waited on until running, each wait limited to 60 s; services in any
            // other state are left alone. A timeout or other exception jumps to the catch, so
            // LDSPapache failing skips lepidemysql.
            try
            {
                ServiceController service = GetService("LDSPapache");
                if (service != null)
                {
                    if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                    service.Refresh();
                }
                else
                {
                    if (bShowMsg)
                    {
                        MessageBox.Show("service \"lepideapache\" does not exists.", "LDSP Report Viewer");
                        // Clearing the flag after a missing-service message suppresses any later
                        // message, including the success message.
                        bShowMsg = false;
                    }
                }

                ServiceController service2 = GetService("lepidemysql");
                if (service2 != null)
                {
                    if (service2.Status.Equals(ServiceControllerStatus.Stopped) || service2.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        service2.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                        service2.Start();
                        service2.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                    service2.Refresh();
                }
                else
                {
                    if (bShowMsg)
                    {
                        MessageBox.Show("service \"lepidemysql\" does not exists.", "SysazoAuditor Suite");
                        bShowMsg = false;
                    }
                }

                if (bShowMsg)
                {
                    MessageBox.Show("Sysazo web server has been started successfully.", "LDSP Report Viewer");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void addPort_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }
            // Modal; returns only when the port form closes.
            form1.ShowDialog();
        }

        private void stopService_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }
            // The menu shows Stop only when both services looked up, so this reports success after
            // stopping them.
            StopService(true);
        }

        //Stop ldsp apache and sysazo mysql services
        public static void StopService(bool bShowMsg = false)
        {
            // Only services that are neither stopped nor stopping are stopped, with a 60 s wait
            // each; a stop already pending is not waited on, and a missing service is skipped
            // silently.
            try
            {
                ServiceController service = GetService("LDSPapache");
                if (service != null)
                {
                    if (!service.Status.Equals(ServiceControllerStatus.Stopped) && !service.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    }
                    service.Refresh();
                }

                ServiceController service2 = GetService("lepidemysql");
                if (service2 != null)
                {
                    if (!service2.Status.Equals(ServiceControllerStatus.Stopped) && !service2.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        service2.Stop();
                        service2.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    }
                    service2.Refresh();
                }

                if (bShowMsg)
                {
                    MessageBox.Show("Sysazo web server has been stopped successfully.", "LDSP Report Viewer");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        //get windows service by name
        public static ServiceController GetService(string serviceName)
        {
            // Scans every installed service and matches ServiceName exactly and case-sensitively;
            // returns null when no service matches.
            ServiceController[] services = ServiceController.GetServices();
            ServiceController service = null;
            foreach (ServiceController sc in services)
            {
                if (serviceName == sc.ServiceName)
                {
                    service = sc;
                    break;
                }
            }
            return service;
        }
    }
}
