using System;
using System.Windows.Forms;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.ServiceProcess;
using System.Collections.Generic;

namespace LASWebServer
{
    /// <summary>
    /// Port settings dialog. It shows the port from the first "Listen " line of httpd.conf,
    /// writes a new one and restarts both services.
    /// </summary>
    public partial class Form1 : Form
    {
        Thread workerThread;
        System.Timers.Timer tmr;
        Exception restartError;
        private object Locker_Label2 = new object();
        private object Locker_lepideapache = new object();
        public Form1()
        {
            InitializeComponent();
            //get value of TCP port from httpd.conf file
            try
            {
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
                line = line.Replace("Listen ", "");
                this.textBox1.Text = line;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Checks run in this order: empty, non-numeric, range 1-65535, port in use. Then
        /// httpd.conf is rewritten and the services are restarted.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (textBox1.Text == "")
            {
                MessageBox.Show("Please provide the port number.", "LDSP Report Viewer");
                return;
            }

            char[] arrChars = textBox1.Text.ToCharArray();
            foreach (char c in arrChars)
            {
                // char.IsNumber also accepts non-ASCII numeric characters. When Convert.ToInt32
                // cannot parse them, it throws below.
                if (!char.IsNumber(c))
                {
                    MessageBox.Show("Please provide a valid port number.", "LDSP Report Viewer");
                    return;
                }
            }

            // If the conversion below fails, its error is shown and this stays 0, so the range
            // check rejects it.
            int iPortNumber = 0;

            try
            {
                iPortNumber = Convert.ToInt32(textBox1.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // textBox1.MaxLength is 5, so values from 65536 to 99999 can get this far and are
            // stopped here.
            if (iPortNumber < 1 || iPortNumber > 65535)
            {
                MessageBox.Show("Please provide a valid port number.\r\n(Range 1-65535)", "LDSP Report Viewer");
                return;
            }

            if (!IsPortAvailable(iPortNumber))
            {
                MessageBox.Show("TCP port is in use.\r\nPlease provide another port number.", "LDSP Report Viewer");
                return;
            }

            //Save the new port number in httpd.conf file
            try
            {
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
                    string str = "Listen " + textBox1.Text;
                    string strConfigFile = File.ReadAllText(fileName);
                    // Rewrites the whole file, with the text of the first Listen line replaced by
                    // the new one.
                    strConfigFile = strConfigFile.Replace(line, str);
                    File.WriteAllText(fileName, strConfigFile);
                }
                else
                {
                    MessageBox.Show("File " + fileName + " does not exists.", "LDSP Report Viewer");
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
           
            //Hide the buttons and show the wait message while the services are restarted
            lock (Locker_Label2)
            {
                textBox1.Enabled = false;
                this.button1.Visible = false;
                this.button2.Visible = false;
                label2.Visible = true;
            }
            
            try
            {
                restartError = null;
                workerThread = new Thread(new ThreadStart(RestartService));
                workerThread.Start();
                // Spins until the worker has started, so the first timer tick cannot mistake a
                // not-yet-started thread for a finished one.
                do { } while ((workerThread.ThreadState & ThreadState.Unstarted) != 0);
                // Polls the worker instead of joining it, so the dialog's message loop keeps
                // running during the restart. The timer raises Elapsed on this form's thread.
                tmr = new System.Timers.Timer();
                tmr.Interval = 500;
                tmr.SynchronizingObject = this;
                tmr.Elapsed += tmr_Elapsed;
                tmr.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs on the worker thread under Locker_lepideapache. Each service is started if it is
        /// stopped or stopping (once it has stopped), and otherwise stopped and started again, with up to 60 s allowed
        /// for each wait. LDSPapache goes first. Any exception, including a wait timeout, ends the
        /// whole sequence, so lepidemysql is skipped when the LDSPapache step throws. The exception
        /// is kept in restartError and shown in place of the success message.
        /// </summary>
        void RestartService()
        {
            try
            {
                lock (Locker_lepideapache)
                {
                    //Stop and Start the Sysazo Auditor Suite service with the new port number
                    ServiceController service = CustomApplicationContext.GetService("LDSPapache");
                    if (service != null)
                    {
                        if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        }
                        else
                        {
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));    
                        }
                        service.Refresh();
                    }

                    ServiceController service2 = CustomApplicationContext.GetService("lepidemysql");
                    if (service2 != null)
                    {
                        if (service2.Status.Equals(ServiceControllerStatus.Stopped) || service2.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            service2.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                            service2.Start();
                            service2.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        }
                        else
                        {
                            service2.Stop();
                            service2.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                            service2.Start();
                            service2.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        }
                        service2.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                restartError = ex;
            }
        }

        //when restart process is completed, close this window.
        void tmr_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (!workerThread.IsAlive)
                {
                    try
                    {   
                        tmr.Stop();
                        tmr.Dispose();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    MessageBox.Show(restartError == null ? "Port settings updated successfully." : restartError.Message, "LDSP Report Viewer");
                    lock (Locker_Label2)
                    {
                        label2.Visible = false;
                        textBox1.Enabled = true;
                        this.button1.Visible = true;
                        this.button2.Visible = true;
                    }
                    try
                    {
                        this.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false when any active TCP connection or listener uses this local port.
        /// </summary>
        public static bool IsPortAvailable(int port)
        {
            bool isAvailable = true;
            // Evaluate current system tcp connections. This is the same information provided
            // by the netstat command line application, just in .Net strongly-typed object
            // form.  We will look through the list, and if our port we would like to use
            // in our TcpClient is occupied, we will set isAvailable to false.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            for (int i = 0; i < tcpConnInfoArray.Length; i++)
            {
                if (tcpConnInfoArray[i].LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            isAvailable = isAvailable && !Array.Exists(ipGlobalProperties.GetActiveTcpListeners(), endPoint => endPoint.Port == port);
            return isAvailable;
        }

        //Start the Sysazo Auditor Suite service
        private static void StartService()
        {
            CustomApplicationContext.StartService();
        }

        //Stop the Sysazo Auditor Suite service
        private static void StopService()
        {
            CustomApplicationContext.StopService();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only digits and control keys such as backspace get through. Text pasted into the box is
        /// checked again in button1_Click.
        /// </summary>
        private void textBox1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            e.Handled = !(char.IsDigit(e.KeyChar) || char.IsControl(e.KeyChar));
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            //get value of TCP port from httpd.conf file
            try
            {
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
                line = line.Replace("Listen ", "");
                textBox1.Text = line;
            }
            catch
            {
            }
        }
    }
}
