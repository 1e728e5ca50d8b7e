using System;

namespace Prilarex
{
    public class USB
    {
        public string microsoft_csp_name = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        public string watchdata_csp_name = "";
        public string watchdata_csp_name_old = "";
        public string epass_csp_name = "";
        public string epass_csp_name_old = "";
        public string downloadtype = "";
        public string orderid = "";
        public string casource = "";
        public string initval = "";
        public string usercert = "";

        public void init(string downloadtype, string orderid) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
        public string postToWeb(string postData, string domain, string action) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
        public string generateCertificate(string token, string orderid, string subject, string downloadkey, string tokenInfo, string ids) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }

        public static class _Security
        {
            public static string EncryptString(string text) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
            public static string EncryptString(string text, string key) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
            public static string DecryptString(string text) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
            public static string DecryptString(string text, string key) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
        }
    }
}
