using System;
using System.Security.Cryptography.X509Certificates;

public class RequestXml
{
    public static string GetXml_infra(string version, X509Certificate2 encryptionCertificate) { throw new NotImplementedException("Vendor server stand-in; start-up configuration, version check, Sync and Registration"); }
    public static string GetXml_GetLicenses(string licenceKey, string appId) { throw new NotImplementedException("Vendor server stand-in; start-up configuration, version check, Sync and Registration"); }
    public static string GetXml_Registration(CertLicense.Registration registration) { throw new NotImplementedException("Vendor server stand-in; start-up configuration, version check, Sync and Registration"); }
}
