/*
 * A Windows Forms dialog that takes an order id, download key and pincode, fetches that order and
 * passes it to XListener.DownloadDSC together with the chosen cryptographic provider. Loading the
 * form selects the first destination, which raises ddlDestination_SelectedIndexChanged; that
 * stores the destination in the shared _usb and rebinds the token list from listAttechedToken.
 * btnDownload_Click runs Download synchronously and shows the result without its prefix. It also
 * names a PFX file under the user's Personal folder if one exists for the order, the same path
 * ExportPfx writes to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Prilarex;

namespace CASH.Views
{
    public class frmDscDownload : Form
    {
        /// <summary>
        /// Shared with listAttechedToken, which reads the downloadtype set here by the destination
        /// handler.
        /// </summary>
        public USB _usb = new USB();
        /// <summary>
        /// ExportPfx uses this as the PFX password; it starts empty and nothing in this class
        /// assigns it.
        /// </summary>
        public string mobileAuthCode = "";
        private Panel panel1;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private Label label6;
        private TextBox txtOrderId;
        private TextBox txtDownloadKey;
        private TextBox txtPincode;
        private ComboBox ddlDestination;
        private ComboBox ddlToken;
        private Button btnDownload;

        public frmDscDownload()
        {
            InitializeComponent();
        }

        private void frmDscDownload_Load(object sender, EventArgs e)
        {
            // Moving from no selection to index 0 ("token") raises SelectedIndexChanged, so the
            // token list is filled before the form is shown.
            ddlDestination.SelectedIndex = 0;
        }

        private void ddlDestination_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Text is one of the two item strings, "token" or "browser", because the list is
            // DropDownList.
            _usb.downloadtype = ddlDestination.Text;
            // DisplayMember is set before binding so each item shows AttachedCSP.Text instead of
            // the type name.
            ddlToken.DisplayMember = "Text";
            // Rebinding replaces the whole list; if no provider matches, the list is empty and
            // SelectedItem becomes null, which Download reports.
            ddlToken.DataSource = listAttechedToken();
        }

        /// <summary>For "browser" the Microsoft CSP; else the installed CSPs that are USB's token CSPs.</summary>
        public List<AttachedCSP> listAttechedToken()
        {
            List<string> names = new List<string>();
            // The match is exact, so only "browser" takes this branch; "token" and any other value
            // enumerate the installed providers.
            if (_usb.downloadtype == "browser")
            {
                names.Add(_usb.microsoft_csp_name);
            }
            else
            {
                // Only providers whose names exactly equal one of these four strings are offered.
                string[] tokens = { _usb.watchdata_csp_name, _usb.watchdata_csp_name_old, _usb.epass_csp_name, _usb.epass_csp_name_old };
                unsafe
                {
                    uint type;
                    int size = 0;
                    // Each index is queried twice: this call passes no buffer and only fills size,
                    // then the second call reads the name into a buffer of that size. The loop
                    // ends at the first index where the call returns false.
                    for (uint i = 0; ClsPkcs11OldToken.CryptEnumProviders(i, null, 0, &type, IntPtr.Zero, &size); i++)
                    {
                        // The buffer is allocated for each index and freed at the end of the same
                        // pass.
                        IntPtr name = Marshal.AllocHGlobal(size);
                        if (ClsPkcs11OldToken.CryptEnumProviders(i, null, 0, &type, name, &size) && tokens.Contains(Marshal.PtrToStringAnsi(name)))
                        {
                            names.Add(Marshal.PtrToStringAnsi(name));
                        }
                        Marshal.FreeHGlobal(name);
                    }
                }
            }
            // Value joins the encrypted provider name with the destination, e.g. "<encrypted
            // name>:browser", while Text keeps the plain name for display.
            return names.Select(n => new AttachedCSP { Text = n, Value = USB._Security.EncryptString(n) + ":" + _usb.downloadtype }).ToList();
        }

        /// <summary>Saves the installed certificate with that serial and its key as a PFX protected by mobileAuthCode.</summary>
        public void ExportPfx(string serial, string resp, string orderid)
        {
            // The single-argument constructor opens the current user's personal ("My") store.
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Passing false for validOnly lets expired or untrusted certificates match too.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false);
            store.Close();
            // Only the first match is used, and only if it carries a private key; otherwise
            // nothing is written and no error is raised.
            if (found.Count > 0 && found[0].HasPrivateKey)
            {
                // WriteAllBytes replaces any existing file for the same order.
                File.WriteAllBytes(PfxPath(orderid), found[0].Export(X509ContentType.Pfx, mobileAuthCode));
            }
        }

        private static string PfxPath(string orderid)
        {
            // The file goes to the Personal (Documents) folder, e.g. order "A1" gives
            // "...\Documents\A1.pfx".
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), orderid + ".pfx");
        }

        /// <summary>Looks up the order and downloads it into the selected CSP; "success:", "failed:" or "error:" and the text.</summary>
        private string Download(string orderid, string downloadkey, string pincode, AttachedCSP token)
        {
            try
            {
                // The caller has already trimmed the id, so a value of only spaces also ends up
                // here.
                if (orderid == "")
                {
                    return "failed:Missing order Id";
                }
                if (token == null)
                {
                    // token is null when ddlToken has no items.
                    return "failed:FIPS Crypto Token not connected to your PC. Connect a device and install token driver";
                }
                string resp = Cash.GetOrderXml(orderid, downloadkey, pincode);
                if (!resp.StartsWith("success:"))
                {
                    // Failures from GetOrderXml already carry their "failed:" prefix and are
                    // passed on unchanged.
                    return resp;
                }
                // Eight characters is the length of "success:", so the remainder is the order XML.
                XElement root = XElement.Parse(resp.Substring(8));
                // A missing element yields a null and a NullReferenceException, which the catch
                // below turns into a "failed:" result.
                if (root.Element("source").Value.ToUpper() == "FREEDSC")
                {
                    return "failed:Please Use FreeDSC Application to download this DSC";
                }
                // prcXml arrives as base64 and is decoded to UTF-8 text before it is handed on.
                string prcXml = Encoding.UTF8.GetString(Convert.FromBase64String(root.Element("prcXml").Value));
                // The encrypted Value and the plain Text of the selected provider are both passed,
                // along with fields taken from the order XML.
                return new XListener("http://127.0.0.1:1/").DownloadDSC(root.Element("orderid").Value, token.Value, token.Text, prcXml, root.Element("downloadkey").Value, root.Element("casource").Value);
            }
            catch (Exception ex)
            {
                // Every exception becomes a "failed:" string, so the click handler never sees one
                // from this method.
                return "failed:" + ex.Message;
            }
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            // The download runs on the UI thread, so the form does not respond until it returns.
            Cursor = Cursors.WaitCursor;
            string orderid = txtOrderId.Text.Trim();
            string resp = Download(orderid, txtDownloadKey.Text.Trim(), txtPincode.Text.Trim(), (AttachedCSP)ddlToken.SelectedItem);
            Cursor = Cursors.Default;
            if (resp.StartsWith("success:"))
            {
                // The same trimmed order id is used to build the PFX path, so the message matches
                // the file name ExportPfx would use.
                string pfx = File.Exists(PfxPath(orderid)) ? "\nPFX (password: your download key): " + PfxPath(orderid) : "";
                MessageBox.Show(resp.Substring(8) + pfx, "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // Everything up to the first colon is dropped, e.g. "failed:Missing order Id"
                // shows "Missing order Id"; with no colon, IndexOf returns -1 and the whole text
                // is shown.
                MessageBox.Show(resp.Substring(resp.IndexOf(':') + 1), "CASH Solution", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rows are placed 30 pixels apart: row i puts its label at y = 58 + 30i and its field at y
        /// = 55 + 30i. For example, the Token row (i = 4) has its field at y = 175, above the
        /// button at y = 215.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmConfig));
            panel1 = new Panel();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            label5 = new Label();
            label6 = new Label();
            txtOrderId = new TextBox();
            txtDownloadKey = new TextBox();
            txtPincode = new TextBox();
            ddlDestination = new ComboBox();
            ddlToken = new ComboBox();
            btnDownload = new Button();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            panel1.Controls.AddRange(new Control[] { label1, label2, txtOrderId, label3, txtDownloadKey, label4, txtPincode, label5, ddlDestination, label6, ddlToken, btnDownload });
            panel1.Location = new System.Drawing.Point(14, 18);
            panel1.Size = new System.Drawing.Size(427, 260);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 14F);
            label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            label1.Location = new System.Drawing.Point(20, 11);
            label1.Text = "Download DSC";
            // 
            // labels and fields, one row each
            // 
            Label[] labels = { label2, label3, label4, label5, label6 };
            Control[] fields = { txtOrderId, txtDownloadKey, txtPincode, ddlDestination, ddlToken };
            string[] texts = { "Order Id", "Download Key", "Pincode", "Destination", "Token" };
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i].AutoSize = true;
                labels[i].Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
                labels[i].Location = new System.Drawing.Point(23, 58 + i * 30);
                labels[i].Text = texts[i];
                fields[i].Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
                fields[i].Location = new System.Drawing.Point(110, 55 + i * 30);
                fields[i].Size = new System.Drawing.Size(290, 24);
            }
            txtDownloadKey.UseSystemPasswordChar = true;
            ddlDestination.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlDestination.Items.AddRange(new object[] { "token", "browser" });
            ddlDestination.SelectedIndexChanged += new EventHandler(ddlDestination_SelectedIndexChanged);
            ddlToken.DropDownStyle = ComboBoxStyle.DropDownList;
            // 
            // btnDownload
            // 
            btnDownload.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            btnDownload.Location = new System.Drawing.Point(234, 215);
            btnDownload.Size = new System.Drawing.Size(166, 23);
            btnDownload.Text = "Download";
            btnDownload.UseVisualStyleBackColor = true;
            btnDownload.Click += new EventHandler(btnDownload_Click);
            // 
            // frmDscDownload
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.DodgerBlue;
            ClientSize = new System.Drawing.Size(455, 296);
            Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "frmDscDownload";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Cash Solution - Download DSC";
            Load += new EventHandler(frmDscDownload_Load);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
