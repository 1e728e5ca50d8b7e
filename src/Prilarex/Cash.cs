using System;

namespace Prilarex
{
    public class Cash
    {
        public static string key = "";
        public static string GetOrderXml(string orderid, string downloadkey, string pincode) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
        public static void UpdateStatus(string orderid) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
        public static void PostError(string text) { throw new NotImplementedException("Certificate (DSC) download from the tray's Download DSC dialog"); }
    }
}
