/*
 * Drives the tray program end to end on files written beside the test executable: two service
 * files and an httpd.conf, which the program reads from the same folder. Each test either launches
 * the built exe under mono or builds the tray context by reflection, then clicks menu entries and
 * checks the message box texts and the lines in the service files. Answering is the hub: while an
 * action runs, a WinForms timer answers each message box and hands the port dialog to a callback.
 * Starting or stopping a service appends one line to its file, so a file's lines record every call
 * in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LASWebServer.Tests
{
    // Each test drives the program's own classes on an httpd.conf and a services folder that it
    // writes beside this test exe, where Application.ExecutablePath points.
    public class JobTests
    {
        static readonly string Dir = Path.GetDirectoryName(Application.ExecutablePath);
        static readonly string Conf = Path.Combine(Dir, "httpd.conf");
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Overwrites both service files with one status line each and resets httpd.conf to port
        /// 8080, so each test's exact line lists count its own Start and Stop calls. A status must
        /// be an enum name, or reading Status fails in Enum.Parse.
        /// </summary>
        static void Install(string webServer, string database)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "services"));
            File.WriteAllText(Path.Combine(Dir, "services", "LDSPapache"), webServer + "\n");
            File.WriteAllText(Path.Combine(Dir, "services", "lepidemysql"), database + "\n");
            File.WriteAllText(Conf, "ServerRoot .\nListen 8080\n");
        }

        static string[] Lines(string service)
        {
            return File.ReadAllLines(Path.Combine(Dir, "services", service));
        }

        static object Field(object target, string name)
        {
            // GetField returns null for a name it does not find, and GetValue on that null throws,
            // so a wrong field name fails the test at once.
            return target.GetType().GetField(name, Members).GetValue(target);
        }

        // Runs act while a timer answers each message box with answer and records its text, marked
        // when the box is not on this thread, and hands the port dialog to onDialog once it shows.
        static List<string> Answering(DialogResult answer, Action act, Action<Form1> onDialog = null)
        {
            var texts = new List<string>();
            // The timer ticks every 100 ms while a box stays open; without this set, the same box
            // would be recorded and answered again on each tick.
            var seen = new HashSet<Form>();
            // A WinForms timer ticks on this thread's message loop, which a modal box or dialog
            // keeps pumping, so it runs even while act is blocked inside one.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Copied to an array because closing forms from the handler can change OpenForms
                // while it is being walked.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // The || stops before seen.Add for a hidden form, so a form that is not yet
                    // shown is checked again on the next tick.
                    if (!form.Visible || !seen.Add(form))
                    {
                        continue;
                    }
                    if (form is Form1)
                    {
                        // Queued with BeginInvoke so the callback runs inside the dialog's own
                        // loop after this tick returns. A test that opens the port dialog must
                        // pass onDialog, since a null delegate here throws.
                        form.BeginInvoke((Action)(() => onDialog((Form1)form)));
                    }
                    else if (form.GetType().Name == "MessageBoxForm")
                    {
                        // The prefix makes an expected text list fail if the program shows a box
                        // from another thread.
                        texts.Add((form.InvokeRequired ? "off the UI thread: " : "") + (string)Field(form, "msgbox_text"));
                        // Setting DialogResult on a modal form closes it, so MessageBox.Show
                        // returns answer to the program's code.
                        form.BeginInvoke((Action)(() => form.DialogResult = answer));
                    }
                }
            };
            timer.Start();
            // Stopping the timer in finally keeps a timer from a failed act from answering boxes
            // in a later test.
            try { act(); } finally { timer.Stop(); }
            // Mono leaves each message box undisposed, and its finalizer fails when the process ends.
            foreach (Form form in seen.Where(f => !(f is Form1)))
            {
                form.Dispose();
            }
            return texts;
        }

        // The program's tray context. With no argument, as here, it opens the console, which ends in
        // Mono's error. A test ends it with ExitThread, which takes its icon out of the tray.
        static ApplicationContext Start()
        {
            ApplicationContext context = null;
            // Comparing the whole list means construction must show exactly that one box, no more
            // and none fewer.
            Assert.Equal(new[] { "Cannot find the specified file" }, Answering(DialogResult.OK, () => context = (ApplicationContext)
                Activator.CreateInstance(typeof(Form1).Assembly.GetType("LASWebServer.CustomApplicationContext"))));
            return context;
        }

        // Opens the tray menu, as a right click does, and lists its entries.
        static ToolStripItemCollection Menu(ApplicationContext context)
        {
            ContextMenuStrip menu = ((NotifyIcon)Field(context, "notifyIcon")).ContextMenuStrip;
            // Showing the menu raises its opening events, so any handler that rebuilds the items
            // runs before Items is read.
            menu.Show(new Point(0, 0));
            menu.Close();
            return menu.Items;
        }

        static string[] Entries(ApplicationContext context)
        {
            // Separators become "-" so a menu can be compared with one string array.
            return Menu(context).Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToArray();
        }

        static List<string> Click(ApplicationContext context, string entry, DialogResult answer = DialogResult.OK, Action<Form1> onDialog = null)
        {
            // Single throws when no entry, or more than one, has this text, which includes the
            // mnemonic ampersand. PerformClick runs the handler on this thread, inside act.
            return Answering(answer, () => Menu(context).Cast<ToolStripItem>().Single(i => i.Text == entry).PerformClick(), onDialog);
        }

        static void Enter(Form1 dialog, string port, string button = "button1")
        {
            ((TextBox)Field(dialog, "textBox1")).Text = port;
            ((Button)Field(dialog, button)).PerformClick();
        }

        static Process Launch()
        {
            // Starts mono directly, not through the shell, with the argument 0. The quotes keep a
            // path with spaces as one argument.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "LASWebServer.exe") + "\" 0") { UseShellExecute = false });
        }

        [Fact]
        public void StartUpWithZeroStartsStoppedServicesAndStaysInTheTray()
        {
            Install("Stopped", "Stopped");
            using (Process program = Launch())
            {
                // Waits up to 100 × 100 ms, about ten seconds, ending early once the database's
                // last line is Running.
                for (int i = 0; i < 100 && Lines("lepidemysql").Last() != "Running"; i++)
                {
                    Thread.Sleep(100);
                }
                // The extra second gives a program that would quit time to exit, so HasExited
                // shows whether it stays in the tray.
                Thread.Sleep(1000);
                bool running = !program.HasExited;
                if (running)
                {
                    // Killed before the asserts, so a failing assert does not leave the process
                    // running.
                    program.Kill();
                }
                // Exactly two lines: one Start and no Stop for each service.
                Assert.Equal(new[] { "Stopped", "Running" }, Lines("LDSPapache"));
                Assert.Equal(new[] { "Stopped", "Running" }, Lines("lepidemysql"));
                Assert.True(running);
            }
            // A running web server with no database installed is left as it is.
            Install("Running", "Running");
            File.Delete(Path.Combine(Dir, "services", "lepidemysql"));
            using (Process program = Launch())
            {
                // WaitForExit returns false when the program is still running after three seconds.
                bool running = !program.WaitForExit(3000);
                if (running)
                {
                    program.Kill();
                }
                Assert.True(running);
            }
            // One line only: the running web server got neither Start nor Stop.
            Assert.Equal(new[] { "Running" }, Lines("LDSPapache"));
        }

        [Fact]
        public void MenuIsRebuiltOnEachOpeningForTheServicesState()
        {
            Install("Stopped", "Running");
            ApplicationContext context = Start();
            // The second entry follows the web server alone: it is stopped here while the database
            // runs, and the entry reads Start.
            Assert.Equal(new[] { "&Show User Login", "-", "&Start Service", "&Port Settings", "-", "&Exit" }, Entries(context));
            Install("Running", "Running");
            Assert.Equal(new[] { "&Show User Login", "-", "&Stop Service", "&Port Settings", "-", "&Exit" }, Entries(context));
            // With the database file gone the entry still reads Stop; with the web server file
            // gone it reads Start.
            File.Delete(Path.Combine(Dir, "services", "lepidemysql"));
            Assert.Equal(new[] { "&Show User Login", "-", "&Stop Service", "&Port Settings", "-", "&Exit" }, Entries(context));
            File.Delete(Path.Combine(Dir, "services", "LDSPapache"));
            Assert.Equal(new[] { "&Show User Login", "-", "&Start Service", "&Port Settings", "-", "&Exit" }, Entries(context));
            context.ExitThread();
        }

        [Fact]
        public void ShowUserLoginNeedsHttpdConfThenOpensTheConsole()
        {
            Install("Running", "Running");
            ApplicationContext context = Start();
            File.Delete(Conf);
            // The expected path joins Dir and the file name with a backslash on every platform.
            Assert.Equal(new[] { "File " + Dir + "\\httpd.conf does not exists." }, Click(context, "&Show User Login"));
            Install("Running", "Running");
            // Mono cannot shell-execute the URL, so opening the console ends in its error.
            Assert.Equal(new[] { "Cannot find the specified file" }, Click(context, "&Show User Login"));
            context.ExitThread();
        }

        [Fact]
        public void StartAndStopServiceChangeBothServicesAndReportIt()
        {
            Install("Stopped", "Stopped");
            ApplicationContext context = Start();
            Assert.Equal(new[] { "Sysazo web server has been started successfully." }, Click(context, "&Start Service"));
            Assert.Equal("Running", Lines("LDSPapache").Last());
            Assert.Equal("Running", Lines("lepidemysql").Last());
            Assert.Equal(new[] { "Sysazo web server has been stopped successfully." }, Click(context, "&Stop Service"));
            Assert.Equal("Stopped", Lines("LDSPapache").Last());
            Assert.Equal("Stopped", Lines("lepidemysql").Last());
            context.ExitThread();
        }

        [Fact]
        public void StartServiceWithTheWebServerMissingSaysSoAndStartsTheDatabase()
        {
            Install("Stopped", "Stopped");
            File.Delete(Path.Combine(Dir, "services", "LDSPapache"));
            ApplicationContext context = Start();
            // Even with the web server file missing, the database gets exactly one Running line.
            Assert.Equal(new[] { "service \"lepideapache\" does not exists." }, Click(context, "&Start Service"));
            Assert.Equal(new[] { "Stopped", "Running" }, Lines("lepidemysql"));
            context.ExitThread();
        }

        [Fact]
        public void PortSettingsRejectsEachBadPortAndCancelChangesNothing()
        {
            Install("Running", "Running");
            ApplicationContext context = Start();
            // Port 0 has the system pick a free port; the listener then holds it, so the program
            // finds it in use.
            var inUse = new TcpListener(IPAddress.Loopback, 0);
            inUse.Start();
            string shown = null;
            // All five entries happen in one dialog session: each of the first four shows one box,
            // answered OK, and the dialog stays open; button2 with 8081 ends it.
            List<string> texts = Click(context, "&Port Settings", DialogResult.OK, dialog =>
            {
                shown = ((TextBox)Field(dialog, "textBox1")).Text;
                Enter(dialog, "");
                Enter(dialog, "80a");
                Enter(dialog, "65536");
                Enter(dialog, ((IPEndPoint)inUse.LocalEndpoint).Port.ToString());
                Enter(dialog, "8081", "button2");
            });
            inUse.Stop();
            // Read before any entry, so it is the port the dialog loaded from httpd.conf.
            Assert.Equal("8080", shown);
            Assert.Equal(new[]
            {
                "Please provide the port number.",
                "Please provide a valid port number.",
                "Please provide a valid port number.\r\n(Range 1-65535)",
                "TCP port is in use.\r\nPlease provide another port number."
            }, texts);
            // The file is unchanged and each service keeps one line: nothing was saved or
            // restarted.
            Assert.Equal("ServerRoot .\nListen 8080\n", File.ReadAllText(Conf));
            Assert.Equal(new[] { "Running" }, Lines("LDSPapache"));
            Assert.Equal(new[] { "Running" }, Lines("lepidemysql"));
            context.ExitThread();
        }

        [Fact]
        public void PortSettingsSavesAFreePortAndRestartsBothServices()
        {
            Install("Running", "Running");
            ApplicationContext context = Start();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            // The listener is stopped so the chosen port is free again when the program checks it.
            free.Stop();
            // A file with no Listen line can't be rewritten: its error is shown and nothing restarts.
            Assert.Equal(new[] { "String cannot be of zero length.\nParameter name: oldValue", "Port settings updated successfully." }, Click(context, "&Port Settings", DialogResult.OK, dialog =>
            {
                // Without a Listen line the first save fails with the replace error; the file is
                // then restored so the second save succeeds.
                File.WriteAllText(Conf, "ServerRoot .\n");
                Enter(dialog, port);
                File.WriteAllText(Conf, "ServerRoot .\nListen 8080\n");
                Enter(dialog, port);
            }));
            Assert.Equal("ServerRoot .\nListen " + port + "\n", File.ReadAllText(Conf));
            // Three lines: the failed save appended nothing, and the successful one appended one
            // Stop and one Start to each service.
            Assert.Equal(new[] { "Running", "Stopped", "Running" }, Lines("LDSPapache"));
            Assert.Equal(new[] { "Running", "Stopped", "Running" }, Lines("lepidemysql"));
            // A database whose state can't be read fails the restart: that error shows, not success.
            Assert.Equal(new[] { "Requested value 'Paused' was not found." }, Click(context, "&Port Settings", DialogResult.OK, dialog =>
            {
                // Paused is not a name in the status enum, so reading the database's status
                // throws, and its Enum.Parse message is the only box.
                File.AppendAllText(Path.Combine(Dir, "services", "lepidemysql"), "Paused\n");
                Enter(dialog, port);
            }));
            context.ExitThread();
        }

        [Fact]
        public void ExitAnsweredNoChangesNothingAndYesStopsTheServicesAndEndsTheTray()
        {
            Install("Running", "Running");
            ApplicationContext context = Start();
            NotifyIcon icon = (NotifyIcon)Field(context, "notifyIcon");
            // Answered No: no line is appended and the icon stays in the tray.
            Click(context, "&Exit", DialogResult.No);
            Assert.Equal(new[] { "Running" }, Lines("LDSPapache"));
            Assert.True(icon.Visible);
            // Answered Yes: each service gets one Stopped line and the icon leaves the tray.
            Click(context, "&Exit", DialogResult.Yes);
            Assert.Equal(new[] { "Running", "Stopped" }, Lines("LDSPapache"));
            Assert.Equal(new[] { "Running", "Stopped" }, Lines("lepidemysql"));
            Assert.False(icon.Visible);
        }
    }
}
