using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Prilarex;

namespace CASH.Views
{
    public class frmDscDownload : Form
    {
        public USB _usb = new USB();
        public string mobileAuthCode = "";

        public List<AttachedCSP> listAttechedToken() { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
        public void ExportPfx(string serial, string resp, string orderid) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
    }
}
