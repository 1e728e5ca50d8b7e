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
        public class X509Name
        {
            public string GetField(string name) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        }
        public static X509Name GetSubjectFields(BcX509 cert) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public static X509Name GetIssuerFields(BcX509 cert) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
    }

    public static class CertificateUtil
    {
        public static string GetCRLURL(BcX509 certificate) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public static string GetOCSPURL(BcX509 certificate) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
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
