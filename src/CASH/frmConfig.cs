/*
 * A Windows Forms dialog that lets the user choose a local IPv4 address and a port, then asks the
 * owning start form to start services there. On load it fills the address list, shows whether the
 * configured address and port are listening, and shows the version. It also preselects the address
 * and port saved in the cache file "app-info". The click handler checks the port text before
 * calling parent.StartServices. The click path uses parent, so the form must be built with the
 * frmStart constructor.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows.Forms;


namespace CASH
{
    public class frmConfig : Form
    {
        private frmStart parent;
        private Panel panel4;
        private Label lblVer;
        private Label label6;
        private Panel panel1;
        private ComboBox ddlips;
        private Label label4;
        private Label label3;
        private Label label1;
        private Button btnRunThisPort;
        private Label label37;
        private TextBox txtPort;
        private TextBox lblipport;
        private IContainer components = null;

        public frmConfig()
        {
            InitializeComponent();
        }

        public frmConfig(frmStart parent) : this()
        {
            this.parent = parent;
        }

        /// <summary>
        /// The whole body is wrapped in a catch-all, so a failed lookup or a malformed file leaves
        /// the form partly filled with no error. BindAllIPs must run first because the
        /// saved-address loop searches ddlips.Items.
        /// </summary>
        private void frmConfig_Load(object sender, EventArgs e)
        {
            try
            {
                BindAllIPs();
                ShowRunningUrl();

                _a._LoginApi._API api = _a._LoginApi._API.Get();
                lblVer.Text = api.CASHSolutionVer.Replace("CASHSolutionVer:", "v");

                if (System.IO.File.Exists(SystemInfo.CacheDir + "app-info"))
                {
                    string ipPort = System.IO.File.ReadAllText(SystemInfo.CacheDir + "app-info");

                    txtPort.Text = ipPort.Split(':')[1];
                    string savedIp = ipPort.Split(':')[0];
                    // Items are a mix of strings and IPAddress objects, so they are compared by
                    // ToString. If nothing matches, the selection stays at index 0.
                    foreach (object n in ddlips.Items)
                    {
                        if (string.Compare(n.ToString(), savedIp, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ddlips.SelectedItem = n;
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Loopback is added first and index 0 is selected, which makes it the default. After it
        /// come only the IPv4 (InterNetwork) addresses that DNS returns for this host's name.
        /// </summary>
        private void BindAllIPs()
        {
            ddlips.Items.Add("127.0.0.1");
            var host = Dns.GetHostEntry(Dns.GetHostName());
            var ipaddresses = Array.FindAll(host.AddressList, add => add.AddressFamily == AddressFamily.InterNetwork);

            if (ipaddresses.Length > 0)
            {
                foreach (var add in ipaddresses)
                {
                    ddlips.Items.Add(add);
                }
            }

            ddlips.SelectedIndex = 0;
        }

        private void ShowRunningUrl()
        {
            try
            {
                string IPPort = SystemInfo.GetIpAndPort();
                string apiURL = "http://" + IPPort + "/";

                string ipValue = IPPort.Split(':')[0];
                string portValue = IPPort.Split(':')[1];
                if (SystemInfo.IsServerListening(ipValue, portValue))
                {
                    lblipport.Text = apiURL;
                    lblipport.ForeColor = System.Drawing.Color.Black;
                }
                else
                {
                    lblipport.Text = "Services is currently in stopped";
                    lblipport.ForeColor = System.Drawing.Color.Red;
                }
            }
            catch (Exception ex)
            {
                lblipport.Text = ex.Message;
                lblipport.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// Returns true when the current Windows identity belongs to the built-in Administrators
        /// role.
        /// </summary>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var winPrincipal = new WindowsPrincipal(identity);
            return winPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    

        /// <summary>
        /// The checks run in order and only the first failure is reported: empty text, then
        /// non-numeric by _Utility.Int, then fewer than two characters. For example, "8" fails the
        /// length check and "80" passes.
        /// </summary>
        private void btnRunThisPort_Click(object sender, EventArgs e)
        {
            if (txtPort.Text == "")
            {
                MessageBox.Show("Enter Port No.", "PKI Solution.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (!_Utility.Int(txtPort.Text))
            {
                MessageBox.Show("Port No. must be numeric", "PKI Solution.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (txtPort.Text.Length < 2)
            {
                MessageBox.Show("Port No lehgth must be minimum two digit");
            }
            else
            {
                string ip = ddlips.SelectedItem.ToString();
                string port = txtPort.Text;

                // On false the dialog stays open and no message is shown here. On success the
                // status line is refreshed before the dialog closes.
                if (parent.StartServices(ip, port))
                {
                    ShowRunningUrl();
                    MessageBox.Show("Service started on http://" + ip + ":" + txtPort.Text + "/", "CASH Solution.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Load and Click handlers are attached here, so removing those lines disconnects the
        /// load and start logic.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmConfig));
            panel4 = new Panel();
            lblVer = new Label();
            label6 = new Label();
            panel1 = new Panel();
            ddlips = new ComboBox();
            label4 = new Label();
            label3 = new Label();
            label1 = new Label();
            btnRunThisPort = new Button();
            label37 = new Label();
            txtPort = new TextBox();
            lblipport = new TextBox();
            panel4.SuspendLayout();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel4
            // 
            panel4.BackColor = System.Drawing.Color.GhostWhite;
            panel4.Controls.Add(lblVer);
            panel4.Controls.Add(label6);
            panel4.Dock = DockStyle.Bottom;
            panel4.Location = new System.Drawing.Point(0, 299);
            panel4.Name = "panel4";
            panel4.Size = new System.Drawing.Size(360, 27);
            panel4.TabIndex = 49;
            // 
            // lblVer
            // 
            lblVer.AutoSize = true;
            lblVer.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lblVer.Location = new System.Drawing.Point(301, 6);
            lblVer.Margin = new Padding(2, 0, 2, 0);
            lblVer.Name = "lblVer";
            lblVer.Size = new System.Drawing.Size(40, 15);
            lblVer.TabIndex = 46;
            lblVer.Text = "v3.0.4";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Font = new System.Drawing.Font("Calibri", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label6.Location = new System.Drawing.Point(11, 3);
            label6.Margin = new Padding(2, 0, 2, 0);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(129, 15);
            label6.TabIndex = 47;
            label6.Text = "www.vendor.example";
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            panel1.Controls.Add(lblipport);
            panel1.Controls.Add(ddlips);
            panel1.Controls.Add(label4);
            panel1.Controls.Add(label3);
            panel1.Controls.Add(label1);
            panel1.Controls.Add(btnRunThisPort);
            panel1.Controls.Add(label37);
            panel1.Controls.Add(txtPort);
            panel1.Location = new System.Drawing.Point(14, 18);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(327, 260);
            panel1.TabIndex = 50;
            // 
            // ddlips
            // 
            ddlips.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlips.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            ddlips.FormattingEnabled = true;
            ddlips.Location = new System.Drawing.Point(101, 55);
            ddlips.Name = "ddlips";
            ddlips.Size = new System.Drawing.Size(159, 24);
            ddlips.TabIndex = 21;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            label4.Location = new System.Drawing.Point(33, 60);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(62, 16);
            label4.TabIndex = 20;
            label4.Text = "IP Address";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(21, 217);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(115, 13);
            label3.TabIndex = 17;
            label3.Text = "API running on this link";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 14F);
            label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            label1.Location = new System.Drawing.Point(20, 11);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(149, 23);
            label1.TabIndex = 16;
            label1.Text = "Change IP and Port";
            // 
            // btnRunThisPort
            // 
            btnRunThisPort.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            btnRunThisPort.Location = new System.Drawing.Point(94, 141);
            btnRunThisPort.Name = "btnRunThisPort";
            btnRunThisPort.Size = new System.Drawing.Size(166, 23);
            btnRunThisPort.TabIndex = 15;
            btnRunThisPort.Text = "Change IP and Port ";
            btnRunThisPort.UseVisualStyleBackColor = true;
            btnRunThisPort.Click += new EventHandler(btnRunThisPort_Click);
            // 
            // label37
            // 
            label37.AutoSize = true;
            label37.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            label37.Location = new System.Drawing.Point(33, 89);
            label37.Name = "label37";
            label37.Size = new System.Drawing.Size(44, 16);
            label37.TabIndex = 13;
            label37.Text = "Port No";
            // 
            // txtPort
            // 
            txtPort.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            txtPort.Location = new System.Drawing.Point(101, 89);
            txtPort.Name = "txtPort";
            txtPort.Size = new System.Drawing.Size(53, 23);
            txtPort.TabIndex = 14;
            txtPort.Text = "1620";
            txtPort.TextAlign = HorizontalAlignment.Center;
            // 
            // lblipport
            // 
            lblipport.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            lblipport.BorderStyle = BorderStyle.None;
            lblipport.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            lblipport.Location = new System.Drawing.Point(142, 216);
            lblipport.Name = "lblipport";
            lblipport.ReadOnly = true;
            lblipport.Size = new System.Drawing.Size(136, 16);
            lblipport.TabIndex = 22;
            lblipport.Text = "http://127.0.0.1:1625";
            // 
            // frmConfig
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.DodgerBlue;
            ClientSize = new System.Drawing.Size(360, 326);
            Controls.Add(panel1);
            Controls.Add(panel4);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "frmConfig";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Cash Solution - Change IP & Port";
            Load += new EventHandler(frmConfig_Load);
            panel4.ResumeLayout(false);
            panel4.PerformLayout();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
