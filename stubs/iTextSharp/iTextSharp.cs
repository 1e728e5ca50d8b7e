// Stand-in for iText 5.5 (iTextSharp), which no registry here serves: only the members CASH calls.
// PDF work is handed on to PDFsharp, crypto to BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto;
using BcX509 = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.license
{
    public static class LicenseKey
    {
        public static void LoadLicenseFile(Stream licenseStream) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }
}

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }
}

namespace iTextSharp.text.xml.xmp
{
    public class XmpWriter
    {
    }
}

namespace iTextSharp.text.pdf
{
    using iTextSharp.text.pdf.security;

    public class PdfReader
    {
        public PdfReader(byte[] pdfIn) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public AcroFields AcroFields { get { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); } }
    }

    public class AcroFields
    {
        public List<string> GetSignatureNames() { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public PdfPKCS7 VerifySignature(string name) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }
}

namespace iTextSharp.text.pdf.security
{
    using System.Collections;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;

    public enum CryptoStandard { CMS, CADES }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public interface ITSAClient { }

    public class X509Certificate2Signature : IExternalSignature
    {
        public X509Certificate2Signature(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string hashAlgorithm) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public string GetHashAlgorithm() { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public string GetEncryptionAlgorithm() { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public byte[] Sign(byte[] message) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }

    public class PdfPKCS7
    {
        public PdfPKCS7(ICipherParameters privKey, ICollection<BcX509> certChain, string hashAlgorithm, bool hasRSAdata) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public BcX509 SigningCertificate { get { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); } }
        public BcX509[] SignCertificateChain { get { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); } }
        public DateTime SignDate { get { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); } }
        public bool Verify() { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }

    public class CertificateInfo
    {
        /// <summary>A distinguished name's fields by their short names (CN, O, OU, E, C, ...).</summary>
        public class X509Name
        {
            private readonly Org.BouncyCastle.Asn1.X509.X509Name name;

            public X509Name(Org.BouncyCastle.Asn1.X509.X509Name name)
            {
                this.name = name;
            }

            /// <summary>The first value of the field, or null when the name has none.</summary>
            public string GetField(string field)
            {
                DerObjectIdentifier oid = field == "E" ? Org.BouncyCastle.Asn1.X509.X509Name.EmailAddress
                    : (DerObjectIdentifier)Org.BouncyCastle.Asn1.X509.X509Name.DefaultLookup[field.ToLowerInvariant()];
                IList values = name.GetValueList(oid);
                return values.Count > 0 ? (string)values[0] : null;
            }
        }

        public static X509Name GetSubjectFields(BcX509 cert)
        {
            return new X509Name(cert.SubjectDN);
        }

        public static X509Name GetIssuerFields(BcX509 cert)
        {
            return new X509Name(cert.IssuerDN);
        }
    }

    public static class CertificateUtil
    {
        /// <summary>The first URI of the certificate's CRL distribution points, or null.</summary>
        public static string GetCRLURL(BcX509 certificate)
        {
            Asn1OctetString ext = certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (ext == null)
            {
                return null;
            }
            foreach (DistributionPoint dp in CrlDistPoint.GetInstance(Asn1Object.FromByteArray(ext.GetOctets())).GetDistributionPoints())
            {
                if (dp.DistributionPointName != null && dp.DistributionPointName.PointType == DistributionPointName.FullName)
                {
                    foreach (GeneralName gn in GeneralNames.GetInstance(dp.DistributionPointName.Name).GetNames())
                    {
                        if (gn.TagNo == GeneralName.UniformResourceIdentifier)
                        {
                            return DerIA5String.GetInstance(gn.Name).GetString();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>The OCSP responder URI of the certificate's authority information access, or null.</summary>
        public static string GetOCSPURL(BcX509 certificate)
        {
            Asn1OctetString ext = certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (ext == null)
            {
                return null;
            }
            foreach (AccessDescription ad in AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(ext.GetOctets())).GetAccessDescriptions())
            {
                if (ad.AccessMethod.Equals(AccessDescription.IdADOcsp) && ad.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                {
                    return DerIA5String.GetInstance(ad.AccessLocation.Name).GetString();
                }
            }
            return null;
        }
    }

    public class CertificateStatus { }

    public class OnlineCrlSource { }

    public class CRLCertificateVerifier
    {
        public CRLCertificateVerifier(OnlineCrlSource crlSource) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public CertificateStatus Check(BcX509 cert, BcX509 issuerCert, DateTime validationDate) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }

    public interface IOcspSource { }

    public class OnlineOcspSource : IOcspSource { }

    public class OCSPCertificateVerifier
    {
        public OCSPCertificateVerifier(IOcspSource ocspSource) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public CertificateStatus Check(BcX509 cert, BcX509 issuerCert, DateTime validationDate) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }
}
