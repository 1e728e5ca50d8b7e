/*
 * Builds the XML request bodies as strings with LINQ to XML: an infra element with version and
 * thumbprint attributes, a licenses element with key and appid, and a registration element with
 * five child elements copied from a CertLicense.Registration.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

public class RequestXml
{
    /// <summary>The client's infra version ("" when it has none) and the thumbprint of the encryption certificate it holds.</summary>
    public static string GetXml_infra(string version, X509Certificate2 encryptionCertificate)
    {
        // XAttribute throws ArgumentNullException on a null value, so the version must be passed
        // as "" rather than null.
        return new XElement("infra", new XAttribute("version", version), new XAttribute("certificate", encryptionCertificate.Thumbprint)).ToString();
    }

    public static string GetXml_GetLicenses(string licenceKey, string appId)
    {
        return new XElement("licenses", new XAttribute("key", licenceKey), new XAttribute("appid", appId)).ToString();
    }

    public static string GetXml_Registration(CertLicense.Registration registration)
    {
        // XElement ignores null content, so a missing registration field gives an empty element
        // such as <CertName /> rather than an error.
        return new XElement("registration",
            new XElement("CertName", registration.CertName),
            new XElement("Certissuername", registration.Certissuername),
            new XElement("Certissuedate", registration.Certissuedate),
            new XElement("Certexpirydate", registration.Certexpirydate),
            new XElement("data", registration.data)).ToString();
    }
}
