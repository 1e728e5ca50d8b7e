using System;
using System.Windows.Forms;

namespace CASH.Views
{
    public class frmSelectCertificate : Form
    {
        public frmSelectCertificate() { throw new NotImplementedException("Vendor server stand-in; start-up configuration, version check, Sync and Registration"); }
    }
}
