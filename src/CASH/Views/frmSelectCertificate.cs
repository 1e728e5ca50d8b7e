/*
 * Lists the current user's personal certificates and runs a registration step on the one the user
 * picks. On load, each certificate becomes a row showing subject, issuer, serial number and
 * validity dates, and the X509Certificate2 itself is kept in the row's Tag. The Sync and Buy Now
 * buttons pass a CertLicense.Registration method to Run, which reads the Tag back and shows the
 * string that the method returns in lblStatus.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace CASH.Views
{
    public class frmSelectCertificate : Form
    {
        private Panel panel1;
        private Label label1;
        private ListView lvCertificates;
        private ColumnHeader colName;
        private ColumnHeader colIssuer;
        private ColumnHeader colSerial;
        private ColumnHeader colValidFrom;
        private ColumnHeader colValidTo;
        private Button btnSync;
        private Button btnBuyNow;
        private Label lblStatus;
        /// <summary>
        /// InitializeComponent does not create this container, so Dispose only disposes it if
        /// something else assigns it.
        /// </summary>
        private IContainer components = null;

        public frmSelectCertificate()
        {
            InitializeComponent();
        }

        private void frmSelectCertificate_Load(object sender, EventArgs e)
        {
            // Opens the same current-user personal store that the download form searches.
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                // With false, GetNameInfo returns the subject's simple name; the next line passes
                // true to get the issuer's.
                ListViewItem item = new ListViewItem(cert.GetNameInfo(X509NameType.SimpleName, false));
                item.SubItems.Add(cert.GetNameInfo(X509NameType.SimpleName, true));
                item.SubItems.Add(cert.SerialNumber);
                item.SubItems.Add(cert.NotBefore.ToShortDateString());
                item.SubItems.Add(cert.NotAfter.ToShortDateString());
                // Run casts this Tag back to X509Certificate2, so every row must keep the
                // certificate here.
                item.Tag = cert;
                lvCertificates.Items.Add(item);
            }
            store.Close();
        }

        private void btnSync_Click(object sender, EventArgs e)
        {
            Run(CertLicense.Registration.sysn);
        }

        private void btnBuyNow_Click(object sender, EventArgs e)
        {
            Run(CertLicense.Registration.CertBuyNow);
        }

        /// <summary>Runs the step on the chosen certificate and shows the status it returns.</summary>
        private void Run(Func<X509Certificate2, string> step)
        {
            // MultiSelect is off, so at most one row is selected and index 0 below is that row.
            if (lvCertificates.SelectedItems.Count == 0)
            {
                lblStatus.Text = "Select a certificate";
                return;
            }
            Cursor = Cursors.WaitCursor;
            // The step runs synchronously on the UI thread, and its returned text replaces the
            // status label.
            lblStatus.Text = step((X509Certificate2)lvCertificates.SelectedItems[0].Tag);
            Cursor = Cursors.Default;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            panel1 = new Panel();
            label1 = new Label();
            lvCertificates = new ListView();
            colName = new ColumnHeader();
            colIssuer = new ColumnHeader();
            colSerial = new ColumnHeader();
            colValidFrom = new ColumnHeader();
            colValidTo = new ColumnHeader();
            btnSync = new Button();
            btnBuyNow = new Button();
            lblStatus = new Label();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            panel1.Controls.Add(label1);
            panel1.Controls.Add(lvCertificates);
            panel1.Controls.Add(btnSync);
            panel1.Controls.Add(btnBuyNow);
            panel1.Controls.Add(lblStatus);
            panel1.Location = new System.Drawing.Point(14, 18);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(632, 300);
            panel1.TabIndex = 0;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 14F);
            label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            label1.Location = new System.Drawing.Point(20, 11);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(200, 23);
            label1.TabIndex = 0;
            label1.Text = "Certificate Registration";
            // 
            // lvCertificates
            // 
            lvCertificates.Columns.AddRange(new ColumnHeader[] { colName, colIssuer, colSerial, colValidFrom, colValidTo });
            lvCertificates.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            lvCertificates.FullRowSelect = true;
            lvCertificates.HideSelection = false;
            lvCertificates.Location = new System.Drawing.Point(20, 45);
            lvCertificates.MultiSelect = false;
            lvCertificates.Name = "lvCertificates";
            lvCertificates.Size = new System.Drawing.Size(592, 170);
            lvCertificates.TabIndex = 1;
            lvCertificates.View = View.Details;
            colName.Text = "Name";
            colName.Width = 130;
            colIssuer.Text = "Issuer";
            colIssuer.Width = 130;
            colSerial.Text = "Serial No.";
            colSerial.Width = 160;
            colValidFrom.Text = "Valid From";
            colValidFrom.Width = 80;
            colValidTo.Text = "Valid To";
            colValidTo.Width = 80;
            // 
            // btnSync
            // 
            btnSync.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            btnSync.Location = new System.Drawing.Point(20, 225);
            btnSync.Name = "btnSync";
            btnSync.Size = new System.Drawing.Size(100, 23);
            btnSync.TabIndex = 2;
            btnSync.Text = "Sync";
            btnSync.UseVisualStyleBackColor = true;
            btnSync.Click += new EventHandler(btnSync_Click);
            // 
            // btnBuyNow
            // 
            btnBuyNow.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            btnBuyNow.Location = new System.Drawing.Point(130, 225);
            btnBuyNow.Name = "btnBuyNow";
            btnBuyNow.Size = new System.Drawing.Size(100, 23);
            btnBuyNow.TabIndex = 3;
            btnBuyNow.Text = "Buy Now";
            btnBuyNow.UseVisualStyleBackColor = true;
            btnBuyNow.Click += new EventHandler(btnBuyNow_Click);
            // 
            // lblStatus
            // 
            lblStatus.Font = new System.Drawing.Font("Bahnschrift SemiCondensed", 9.75F);
            lblStatus.Location = new System.Drawing.Point(20, 260);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(592, 30);
            lblStatus.TabIndex = 4;
            // 
            // frmSelectCertificate
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.DodgerBlue;
            ClientSize = new System.Drawing.Size(660, 336);
            Controls.Add(panel1);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            MaximizeBox = false;
            Name = "frmSelectCertificate";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Cash Solution - Registration";
            Load += new EventHandler(frmSelectCertificate_Load);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
