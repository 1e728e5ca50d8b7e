using SigningSolution;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Deployment.Application;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace CASH
{
    using XListener = SigningSolution.XListener;

    public class frmStart : Form
    {
        /// <summary>
        /// Null until the first start; each restart replaces it with a new XListener rather than
        /// reusing the old one.
        /// </summary>
        XListener l = null;
        /// <summary>
        /// Overwritten from GetPortNO before every use in this class, so the initial value is never
        /// what builds a listener.
        /// </summary>
        string portno = "1620";
        /// <summary>
        /// Static so the Download New Version item can reopen the URL captured at load; stays empty
        /// unless the status began with StopVersionChange|.
        /// </summary>
        private static string NewVersionUrl="";

        private IContainer components = null;
        private Label lbLicenseExpired;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem FreeDSCToolStripMenuItem;
        private ToolStripMenuItem installCertToolStripMenuItem;
        private ToolStripMenuItem removeCertToolStripMenuItem;
        private ToolStripMenuItem settingToolStripMenuItem;
        private ToolStripMenuItem syncToolStripMenuItem;
        private ToolStripMenuItem RegistrationToolStripMenuItem;
        private ToolStripMenuItem StopStartToolStripMenuItem;
        private ToolStripMenuItem ExitToolStripMenuItem;
        private System.Windows.Forms.Timer tmrSycn;
        private ImageList imageList1;
        private ToolStripMenuItem DownloadToolMenuItem;
        private ToolStripMenuItem DownloadDSCStripMenuItem;

        public frmStart()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Hides the form so only the tray icon shows, then branches on the status prefix.
        /// VersionChange| only offers the download and falls through to start the service, while
        /// StopVersionChange| offers it, disables the service items and returns before any listener
        /// starts. Any exception shows its message and leaves the form loaded.
        /// </summary>
        private void frmStart_Load(object sender, EventArgs e)
        {
            try
            {

                notifyIcon1.Icon = this.Icon; 
                notifyIcon1.Visible = true;
                notifyIcon1.BalloonTipTitle = "CASH Solution.";
                notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.ShowInTaskbar = false;
                this.Hide();
                // The license XML is held as a base64 string and decoded into a memory stream, so
                // no license file is needed on disk.
                Stream mySchema = new MemoryStream(Convert.FromBase64String(itextLicence.xmlFile));
                iTextSharp.license.LicenseKey.LoadLicenseFile(mySchema);
                string status = startup.GetExeVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
                if (status.StartsWith("VersionChange|"))
                {
                    // Split keeps only the text between the first and second |, so for
                    // VersionChange|u it yields u.
                    string url = status.Split('|')[1];
                    // Only absolute http or https URLs are passed to Process.Start, so other
                    // schemes and local paths are never opened.
                    if (url != "" && IsWebUrl(url))
                    {
                        if (MessageBox.Show("New Version Available, Do you want to Download?", "CASH Solution", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(url);
                        }
                    }
                }
                else if (status.StartsWith("StopVersionChange|"))
                {
                    NewVersionUrl = status.Split('|')[1];
                    if (NewVersionUrl != "" && IsWebUrl(NewVersionUrl))
                    {
                        if (MessageBox.Show("New Version Available, Do you want to Download?", "CASH Solution", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(NewVersionUrl);
                        }
                    }
                    // Leaves the service stopped: the item reads Start Server but is disabled, and
                    // the download item is the only way left to fetch the new version.
                    StopStartToolStripMenuItem.Text = "Start Server";
                    StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Green;
                    StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.start;
                    RegistrationToolStripMenuItem.Enabled = false;
                    syncToolStripMenuItem.Enabled = false;
                    settingToolStripMenuItem.Enabled = false;
                    StopStartToolStripMenuItem.Enabled = false;
                    DownloadToolMenuItem.Visible = true;
                    return;
                }
                // Reached for VersionChange| and every other status. A failed: prefix shows only
                // the text between the first and second colon, so a message containing a colon is
                // cut at it.
                status = startup.StartUpConfiguration();
                if (status.StartsWith("failed:"))
                {
                    MessageBox.Show(status.Split(':')[1], "CASH Solution.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                DownloadToolMenuItem.Visible = false;
                // A listener already on the configured port is reported as a busy port, and the
                // menu is left at Start Server with Settings enabled so another port can be
                // chosen.
                if (pkiCommand.pkisupport.IsServerListening("127.0.0.1"))
                {
                    MessageBox.Show(pkiCommand.pkisupport.GetPortNO() + " port is busy another service" + Environment.NewLine + "Go To Setting and change port no.", "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    StopStartToolStripMenuItem.Text = "Start Server";
                    StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Green;
                    StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.start;
                    settingToolStripMenuItem.Enabled = true;
                }
                else
                {
                    CheckPortAndStartServer();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Returns true only after a new listener has started on the configured port. It returns
        /// false when the port is already busy, or when starting throws HttpListenerException, in
        /// which case the application also exits. Other exceptions reach the caller's own handler.
        /// </summary>
        public bool CheckPortAndStartServer()
        {
            try
            {

                if (pkiCommand.pkisupport.IsServerListening("127.0.0.1"))
                {
                    MessageBox.Show(pkiCommand.pkisupport.GetPortNO() + " port is busy another service" + Environment.NewLine + "Go To Setting and change port no.", "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    StopStartToolStripMenuItem.Text = "Start Server";
                    StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Green;
                    StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.start;
                    settingToolStripMenuItem.Enabled = true;
                    return false;
                }
                // The earlier listener is stopped before a new one is made, so two never hold
                // ports at once.
                if (l != null)
                {
                    l.StopListen();
                    l = null;
                }
                portno = pkiCommand.pkisupport.GetPortNO();
                // For port 1620 the prefix is the loopback host followed by :1620/.
                string url = "http://127.0.0.1:" + portno + "/";
                l = new XListener(url);
                l.StartListen();
                StopStartToolStripMenuItem.Text = "Stop Server";
                StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
                StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.stop;
                settingToolStripMenuItem.Text = "Settings (Port " + portno + ")";
                notifyIcon1.Text = "CASH Solution" + Environment.NewLine + "Running port is (" + portno + ")";
                notifyIcon1.BalloonTipText = "Signing service is running, Port No.(" + portno + ")";
                notifyIcon1.ShowBalloonTip(3000);
                return true;
            }
            catch (HttpListenerException ex)
            {
                // Starting the listener can be refused, for example when access to the prefix is
                // denied. This case is treated as fatal: the message suggests running as
                // administrator and the program exits.
                MessageBox.Show(ex.Message + "\n\nRun as administrator", "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return false;

            }
        }

        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Reruns startup configuration. A failed: status shows its message and no tick; otherwise
        /// imageList1 image 0 (Tick-50x50.png) shows until tmrSycn ticks after its 10000 ms
        /// interval and restores the refresh icon.
        /// </summary>
        private void syncToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                string status = startup.StartUpConfiguration();
                if (status.StartsWith("failed:"))
                {
                    MessageBox.Show(status.Substring(7), "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                syncToolStripMenuItem.Image = imageList1.Images[0];
                tmrSycn.Start();
                return;
            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// The item's Text is the state. Stop Server means a listener is running and is stopped
        /// here, while any other text takes the start path. l is kept after stopping, and
        /// CheckPortAndStartServer stops and replaces it on the next start.
        /// </summary>
        public void StopStartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (StopStartToolStripMenuItem.Text == "Stop Server")
                {
                    l.StopListen();
                    StopStartToolStripMenuItem.Text = "Start Server";
                    StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Green;
                    StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.start;
                    notifyIcon1.BalloonTipText = "Signing service is stop";
                    notifyIcon1.Text = "CASH Solution ";
                    notifyIcon1.ShowBalloonTip(3000);
                }
                else
                {
                    // CheckPortAndStartServer already sets these menu values on success; here they
                    // are set again and the form repainted.
                    if (CheckPortAndStartServer())
                    {
                        StopStartToolStripMenuItem.Text = "Stop Server";
                        StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
                        StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.stop;
                        this.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        }
        /// <summary>
        /// Restarts the listener on whatever port GetPortNO now returns. It skips the busy-port
        /// check that CheckPortAndStartServer makes and leaves the Settings item's text unchanged.
        /// A failure to stop or start shows its message.
        /// </summary>
        public void ChangePortNo()
        {
            try
            {
                if (l != null)
                {
                    l.StopListen();
                    l = null;
                }
                portno = pkiCommand.pkisupport.GetPortNO();
                string url = "http://127.0.0.1:" + portno + "/";
                l = new XListener(url);
                l.StartListen();
                StopStartToolStripMenuItem.Text = "Stop Server";
                StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
                StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.stop;
                notifyIcon1.Text = "CASH Solution " + Environment.NewLine + "Service Running port is (" + portno + ")";
                notifyIcon1.BalloonTipText = "Signing service is running, Port No.(" + portno + ")";
                notifyIcon1.ShowBalloonTip(3000);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        /// <summary>
        /// The port dialog's choice: restarts the listener on http://ip:port/, keeps ip:port in
        /// app-info (read back by the dialog) and the port in app.inf (read at the next start).
        /// Returns false, with a message, when the port is busy or the listener cannot start.
        /// </summary>
        public bool StartServices(string ip, string port)
        {
            try
            {
                if (pkiCommand.pkisupport.IsServerListeningThisPort(ip, int.Parse(port)))
                {
                    MessageBox.Show(port + " port is busy another service" + Environment.NewLine + "Go To Setting and change port no.", "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                XListener started = new XListener("http://" + ip + ":" + port + "/");
                started.StartListen();
                if (l != null)
                {
                    l.StopListen();
                }
                l = started;
                portno = port;
                File.WriteAllText(SystemInfo.CacheDir + "app-info", ip + ":" + port);
                File.WriteAllText("app.inf", port);
                StopStartToolStripMenuItem.Text = "Stop Server";
                StopStartToolStripMenuItem.ForeColor = System.Drawing.Color.Red;
                StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.stop;
                settingToolStripMenuItem.Text = "Settings (Port " + portno + ")";
                notifyIcon1.Text = "CASH Solution" + Environment.NewLine + "Running port is (" + portno + ")";
                notifyIcon1.BalloonTipText = "Signing service is running, Port No.(" + portno + ")";
                notifyIcon1.ShowBalloonTip(3000);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        private void RegistrationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CASH.Views.frmSelectCertificate f = new Views.frmSelectCertificate();
            f.ShowDialog();

        }



        private void settingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The port dialog receives this form as its constructor argument.
            frmConfig f = new frmConfig(this);
            f.ShowDialog();
        }

        private void removeCertToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void installCertToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void FreeDSCToolStripMenuItem_Click(object sender, EventArgs e)
        {


        }

        /// <summary>
        /// One-shot: the timer stops on its first tick, so the sync tick icon shows for a single
        /// interval.
        /// </summary>
        private void tmrSycn_Tick(object sender, EventArgs e)
        {
            tmrSycn.Stop();
            syncToolStripMenuItem.Image = global::CASH.Properties.Resources.refresh;
        }

        private void DownloadToolMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the URL saved by the StopVersionChange| branch at load; this item is only
                // made visible in that branch.
                if(NewVersionUrl!="" && IsWebUrl(NewVersionUrl))
                System.Diagnostics.Process.Start(NewVersionUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns false for empty strings, relative paths and non-web schemes such as file; only
        /// absolute http or https URIs pass.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void DownloadDSCStripMenuItem_Click(object sender, EventArgs e)
        {
            CASH.Views.frmDscDownload f = new Views.frmDscDownload();
            f.ShowDialog();
        }

        /// <summary>
        /// The designer container owns notifyIcon1, tmrSycn and imageList1, since they were built
        /// with it, so disposing it removes the tray icon and stops the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a label that stays hidden, the tray icon and a context menu of ten items in
        /// display order. It also sets up the 10000 ms sync timer and the image list whose index 0
        /// the sync handler shows. Load later attaches the menu to the tray icon and makes the icon
        /// visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmStart));
            this.lbLicenseExpired = new Label();
            this.notifyIcon1 = new NotifyIcon(this.components);
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.DownloadDSCStripMenuItem = new ToolStripMenuItem();
            this.DownloadToolMenuItem = new ToolStripMenuItem();
            this.FreeDSCToolStripMenuItem = new ToolStripMenuItem();
            this.installCertToolStripMenuItem = new ToolStripMenuItem();
            this.removeCertToolStripMenuItem = new ToolStripMenuItem();
            this.settingToolStripMenuItem = new ToolStripMenuItem();
            this.syncToolStripMenuItem = new ToolStripMenuItem();
            this.RegistrationToolStripMenuItem = new ToolStripMenuItem();
            this.StopStartToolStripMenuItem = new ToolStripMenuItem();
            this.ExitToolStripMenuItem = new ToolStripMenuItem();
            this.tmrSycn = new System.Windows.Forms.Timer(this.components);
            this.imageList1 = new ImageList(this.components);
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbLicenseExpired
            // 
            this.lbLicenseExpired.AutoSize = true;
            this.lbLicenseExpired.Font = new Font("Verdana", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbLicenseExpired.Location = new Point(22, 22);
            this.lbLicenseExpired.Name = "lbLicenseExpired";
            this.lbLicenseExpired.Size = new Size(206, 18);
            this.lbLicenseExpired.TabIndex = 15;
            this.lbLicenseExpired.Text = "Trial license has expired";
            this.lbLicenseExpired.Visible = false;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "CASH Solution ";
            this.notifyIcon1.Visible = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                this.DownloadDSCStripMenuItem,
                this.DownloadToolMenuItem,
                this.FreeDSCToolStripMenuItem,
                this.installCertToolStripMenuItem,
                this.removeCertToolStripMenuItem,
                this.settingToolStripMenuItem,
                this.syncToolStripMenuItem,
                this.RegistrationToolStripMenuItem,
                this.StopStartToolStripMenuItem,
                this.ExitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(197, 224);
            // 
            // DownloadDSCStripMenuItem
            // 
            this.DownloadDSCStripMenuItem.Image = global::CASH.Properties.Resources.download;
            this.DownloadDSCStripMenuItem.Name = "DownloadDSCStripMenuItem";
            this.DownloadDSCStripMenuItem.Size = new Size(196, 22);
            this.DownloadDSCStripMenuItem.Text = "Download DSC";
            this.DownloadDSCStripMenuItem.Click += new EventHandler(this.DownloadDSCStripMenuItem_Click);
            // 
            // DownloadToolMenuItem
            // 
            this.DownloadToolMenuItem.Image = global::CASH.Properties.Resources.download;
            this.DownloadToolMenuItem.Name = "DownloadToolMenuItem";
            this.DownloadToolMenuItem.Size = new Size(196, 22);
            this.DownloadToolMenuItem.Text = "Download New Version";
            this.DownloadToolMenuItem.Visible = false;
            this.DownloadToolMenuItem.Click += new EventHandler(this.DownloadToolMenuItem_Click);
            // 
            // FreeDSCToolStripMenuItem
            // 
            this.FreeDSCToolStripMenuItem.Name = "FreeDSCToolStripMenuItem";
            this.FreeDSCToolStripMenuItem.Size = new Size(196, 22);
            this.FreeDSCToolStripMenuItem.Text = "FreeDSC";
            this.FreeDSCToolStripMenuItem.Visible = false;
            this.FreeDSCToolStripMenuItem.Click += new EventHandler(this.FreeDSCToolStripMenuItem_Click);
            // 
            // installCertToolStripMenuItem
            // 
            this.installCertToolStripMenuItem.Name = "installCertToolStripMenuItem";
            this.installCertToolStripMenuItem.Size = new Size(196, 22);
            this.installCertToolStripMenuItem.Text = "Install Cert";
            this.installCertToolStripMenuItem.Visible = false;
            this.installCertToolStripMenuItem.Click += new EventHandler(this.installCertToolStripMenuItem_Click);
            // 
            // removeCertToolStripMenuItem
            // 
            this.removeCertToolStripMenuItem.Name = "removeCertToolStripMenuItem";
            this.removeCertToolStripMenuItem.Size = new Size(196, 22);
            this.removeCertToolStripMenuItem.Text = "Remove Cert";
            this.removeCertToolStripMenuItem.Visible = false;
            this.removeCertToolStripMenuItem.Click += new EventHandler(this.removeCertToolStripMenuItem_Click);
            // 
            // settingToolStripMenuItem
            // 
            this.settingToolStripMenuItem.Image = global::CASH.Properties.Resources.settings;
            this.settingToolStripMenuItem.Name = "settingToolStripMenuItem";
            this.settingToolStripMenuItem.Size = new Size(196, 22);
            this.settingToolStripMenuItem.Text = "Settings";
            this.settingToolStripMenuItem.Click += new EventHandler(this.settingToolStripMenuItem_Click);
            // 
            // syncToolStripMenuItem
            // 
            this.syncToolStripMenuItem.Image = global::CASH.Properties.Resources.refresh;
            this.syncToolStripMenuItem.Name = "syncToolStripMenuItem";
            this.syncToolStripMenuItem.Size = new Size(196, 22);
            this.syncToolStripMenuItem.Text = "Sync";
            this.syncToolStripMenuItem.Click += new EventHandler(this.syncToolStripMenuItem_Click);
            // 
            // RegistrationToolStripMenuItem
            // 
            this.RegistrationToolStripMenuItem.Image = global::CASH.Properties.Resources.registration;
            this.RegistrationToolStripMenuItem.Name = "RegistrationToolStripMenuItem";
            this.RegistrationToolStripMenuItem.Size = new Size(196, 22);
            this.RegistrationToolStripMenuItem.Text = "Registration";
            this.RegistrationToolStripMenuItem.Click += new EventHandler(this.RegistrationToolStripMenuItem_Click);
            // 
            // StopStartToolStripMenuItem
            // 
            this.StopStartToolStripMenuItem.Image = global::CASH.Properties.Resources.stop;
            this.StopStartToolStripMenuItem.Name = "StopStartToolStripMenuItem";
            this.StopStartToolStripMenuItem.Size = new Size(196, 22);
            this.StopStartToolStripMenuItem.Text = "Stop";
            this.StopStartToolStripMenuItem.Click += new EventHandler(this.StopStartToolStripMenuItem_Click);
            // 
            // ExitToolStripMenuItem
            // 
            this.ExitToolStripMenuItem.Image = global::CASH.Properties.Resources.exit;
            this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            this.ExitToolStripMenuItem.Size = new Size(196, 22);
            this.ExitToolStripMenuItem.Text = "Exit";
            this.ExitToolStripMenuItem.Click += new EventHandler(this.ExitToolStripMenuItem_Click);
            // 
            // tmrSycn
            // 
            this.tmrSycn.Interval = 10000;
            this.tmrSycn.Tick += new EventHandler(this.tmrSycn_Tick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Tick-50x50.png");
            this.imageList1.Images.SetKeyName(1, "bucket.png");
            this.imageList1.Images.SetKeyName(2, "sync-50x50.png");
            this.imageList1.Images.SetKeyName(3, "certificate.png");
            this.imageList1.Images.SetKeyName(4, "guarantee_contract_offer_license_competitive_trophy_medal_winning_popularity_glory_high_awards_winners_badge_hero_victory_hit_proud_honor_leadership_competition_prize_premium_-512.png");
            this.imageList1.Images.SetKeyName(5, "certifying-authority-50x50.png");
            this.imageList1.Images.SetKeyName(6, "Organization-name-50x50.png");
            this.imageList1.Images.SetKeyName(7, "Serial-number-50x50.png");
            // 
            // frmStart
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(285, 64);
            this.Controls.Add(this.lbLicenseExpired);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmStart";
            this.Text = "CASH Solution";
            this.Load += new EventHandler(this.frmStart_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
