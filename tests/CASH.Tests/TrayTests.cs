/*
 * Drives the tray form and its port settings dialog directly, starting and stopping the signing
 * service on loopback ports and checking it through its /isrunning answer. Ui.Messages runs an
 * action while a 50 ms timer closes any open form that has a msgbox_text field and collects the
 * texts, so message boxes never block a test. Each test runs in a fresh temp folder holding
 * app.inf with port 18601. Dispose stops the service if the menu shows it running, then restores
 * the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CASH.Tests
{
    /// <summary>Runs tray and port-dialog actions, closing each message box they show and keeping its text.</summary>
    static class Ui
    {
        public static List<string> Messages(Action action)
        {
            var texts = new List<string>();
            // This is a Windows Forms timer, so its ticks run on the UI thread only while a
            // message loop is pumping, such as the modal loop of a message box the action opens.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is copied first because closing a form removes it from that collection
                // during the loop.
                foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    // A form counts as a message box when it has a private instance field named
                    // msgbox_text. That value is recorded before the form is closed.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        texts.Add((string)text.GetValue(f));
                        f.Close();
                    }
                }
            };
            timer.Start();
            // The timer stops even when the action throws, so no later tick closes another test's
            // forms.
            try { action(); } finally { timer.Stop(); }
            return texts;
        }

        public static T Get<T>(object o, string field)
        {
            // Throws NullReferenceException when no private instance field of that name exists.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Call(object o, string method)
        {
            // Event handlers are invoked with a null sender and EventArgs.Empty.
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, EventArgs.Empty });
        }

        public static string IsRunning(int port)
        {
            try { using (var wc = new WebClient()) return wc.DownloadString("http://127.0.0.1:" + port + "/isrunning"); }
            catch (WebException) { return "down"; }
        }
    }

    [Collection("cwd")]
    public class TrayTests : IDisposable
    {
        readonly string cwd = Environment.CurrentDirectory;
        readonly frmStart tray;

        public TrayTests()
        {
            // The working directory is process-wide, which is why the class sits in the cwd
            // collection. The app.inf written next holds the port the tray starts on.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cash-tray-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText("app.inf", "18601");
            tray = new frmStart();
        }

        public void Dispose()
        {
            // The text Stop Server means the service is running, so clicking the item stops it
            // before the form is disposed.
            if (Ui.Get<ToolStripMenuItem>(tray, "StopStartToolStripMenuItem").Text == "Stop Server") tray.StopStartToolStripMenuItem_Click(null, EventArgs.Empty);
            tray.Dispose();
            Environment.CurrentDirectory = cwd;
        }

        [Fact]
        public void StopStartStartsAndStopsTheSigningServiceOnTheAppInfPort()
        {
            // The first click starts the service without any message box, and the second click
            // stops it.
            Assert.Empty(Ui.Messages(() => tray.StopStartToolStripMenuItem_Click(null, EventArgs.Empty)));
            Assert.Equal("CASH Solution : Service is running", Ui.IsRunning(18601));
            tray.StopStartToolStripMenuItem_Click(null, EventArgs.Empty);
            Assert.Equal("down", Ui.IsRunning(18601));
        }

        [Fact]
        public void ChangePortNoShowsWhyTheServiceCannotStart()
        {
            // Holding 18601 with a TcpListener makes the tray's start attempt fail, which must
            // show exactly one message.
            var busy = new TcpListener(IPAddress.Loopback, 18601);
            busy.Start();
            try
            {
                Assert.Single(Ui.Messages(() => tray.ChangePortNo()));
            }
            finally { busy.Stop(); }
        }

        [Fact]
        public void SettingsMovesTheServiceToTheChosenPortAndTheNextStartUsesIt()
        {
            // app-info in the cache folder lives outside the temp working directory, so its
            // content is saved and restored afterwards, or the file is deleted if it did not
            // exist.
            string appInfo = SystemInfo.CacheDir + "app-info";
            string saved = File.Exists(appInfo) ? File.ReadAllText(appInfo) : null;
            try
            {
                // The service is started on 18601 first so the dialog has a running service to
                // move.
                tray.StopStartToolStripMenuItem_Click(null, EventArgs.Empty);
                using (var dialog = new frmConfig(tray))
                {
                    dialog.Show();
                    Ui.Get<TextBox>(dialog, "txtPort").Text = "18602";
                    var shown = Ui.Messages(() => Ui.Call(dialog, "btnRunThisPort_Click"));
                    Assert.Equal(new[] { "Service started on http://127.0.0.1:18602/" }, shown);
                }
                Assert.Equal("CASH Solution : Service is running", Ui.IsRunning(18602));
                Assert.Equal("down", Ui.IsRunning(18601));
                // After the move, both the stored port and the reported address follow 18602.
                Assert.Equal("18602", pkiCommand.pkisupport.GetPortNO());
                Assert.Equal("127.0.0.1:18602", SystemInfo.GetIpAndPort());
            }
            finally
            {
                if (saved == null)
                {
                    File.Delete(appInfo);
                }
                else
                {
                    File.WriteAllText(appInfo, saved);
                }
            }
        }

        [Theory]
        [InlineData("", "Enter Port No.")]
        [InlineData("16x", "Port No. must be numeric")]
        [InlineData("7", "Port No lehgth must be minimum two digit")]
        [InlineData("18603", "18603 port is busy another service\nGo To Setting and change port no.")]
        public void SettingsRefusesABadOrBusyPort(string port, string message)
        {
            // Port 18603 stays held throughout, so the last row meets a busy port.
            var busy = new TcpListener(IPAddress.Loopback, 18603);
            busy.Start();
            try
            {
                using (var dialog = new frmConfig(tray))
                {
                    dialog.Show();
                    Ui.Get<TextBox>(dialog, "txtPort").Text = port;
                    // The data writes line breaks as \n while the box text uses
                    // Environment.NewLine, so the expectation is converted.
                    Assert.Equal(new[] { message.Replace("\n", Environment.NewLine) }, Ui.Messages(() => Ui.Call(dialog, "btnRunThisPort_Click")));
                }
            }
            finally { busy.Stop(); }
            // A refused port leaves the saved port at 18601.
            Assert.Equal("18601", pkiCommand.pkisupport.GetPortNO());
        }
    }
}
