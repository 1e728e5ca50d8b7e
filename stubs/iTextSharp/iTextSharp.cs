// Stand-in for iText 5.5 (iTextSharp), which no registry here serves: only the members CASH calls.
// PDF work is handed on to PDFsharp, crypto to BouncyCastle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using BcX509 = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.license
{
    public static class LicenseKey
    {
        /// <summary>Reads and checks the licence XML; no iText licence can be validated here, so every one is refused.</summary>
        public static void LoadLicenseFile(Stream licenseStream)
        {
            string xml = new StreamReader(licenseStream).ReadToEnd();
            if (xml.Trim() == "")
            {
                throw new Exception("iText licence refused: the licence file is empty.");
            }
            new System.Xml.XmlDocument().LoadXml(xml);
            // Every licence ends in an exception here, even well-formed XML. iText's licence
            // loader accepts a valid key and returns normally.
            throw new Exception("iText licence refused: its key cannot be validated, no licence is issued for this build.");
        }
    }
}

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly PdfSharp.Drawing.XRect Rect;

        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Rect = new PdfSharp.Drawing.XRect(llx, lly, urx - llx, ury - lly);
        }
    }
}

namespace iTextSharp.text.xml.xmp
{
    /// <summary>
    /// Empty in this stub. iText's XmpWriter has constructors and methods for writing XMP metadata,
    /// and none of them exist here.
    /// </summary>
    public class XmpWriter
    {
    }
}

namespace iTextSharp.text.pdf
{
    using iTextSharp.text.pdf.security;
    using PdfSharp.Pdf;

    public class PdfReader
    {
        internal readonly byte[] Bytes;
        internal readonly PdfDocument Document;

        public PdfReader(byte[] pdfIn)
        {
            Bytes = pdfIn;
            Document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdfIn), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// Each read of this property builds a new AcroFields here. iText's PdfReader creates one
        /// AcroFields on first use and returns that same instance afterwards.
        /// </summary>
        public AcroFields AcroFields { get { return new AcroFields(this); } }
    }

    public class AcroFields
    {
        private readonly PdfReader reader;

        internal AcroFields(PdfReader reader)
        {
            this.reader = reader;
        }

        /// <summary>Names of the signature fields that hold a signature.</summary>
        public List<string> GetSignatureNames()
        {
            List<string> names = new List<string>();
            // Only the top-level fields of the AcroForm are examined, and each one's own name is
            // returned. iText's GetSignatureNames covers every field of the form and gives fully
            // qualified names.
            for (int i = 0; reader.Document.Internals.Catalog.Elements.ContainsKey("/AcroForm") && i < reader.Document.AcroForm.Fields.Count; i++)
            {
                PdfSharp.Pdf.AcroForms.PdfAcroField f = reader.Document.AcroForm.Fields[i];
                if (f.Elements.GetName("/FT") == "/Sig" && f.Elements.GetDictionary("/V") != null)
                {
                    names.Add(f.Name);
                }
            }
            return names;
        }

        /// <summary>The signature's CMS (its /Contents) over the bytes of its /ByteRange.</summary>
        public PdfPKCS7 VerifySignature(string name)
        {
            PdfDictionary v = null;
            for (int i = 0; v == null; i++)
            {
                if (reader.Document.AcroForm.Fields[i].Name == name)
                {
                    v = reader.Document.AcroForm.Fields[i].Elements.GetDictionary("/V");
                }
            }
            PdfArray range = v.Elements.GetArray("/ByteRange");
            MemoryStream signedBytes = new MemoryStream();
            for (int i = 0; i < range.Elements.Count; i += 2)
            {
                signedBytes.Write(reader.Bytes, range.Elements.GetInteger(i), range.Elements.GetInteger(i + 1));
            }
            byte[] contents = PdfSharp.Pdf.Internal.PdfEncoders.RawEncoding.GetBytes(((PdfString)v.Elements["/Contents"]).Value);
            return new PdfPKCS7(contents, signedBytes.ToArray());
        }
    }

    public class PdfStamper
    {
        internal PdfReader Reader;
        internal Stream Os;

        /// <summary>A stamper that writes the reader's document, signed, to os (PDFsharp rewrites the file).</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
        {
            // The pdfVersion argument is ignored here. In iText it sets the PDF version of the
            // output, and '\0' keeps the input's version.
            PdfStamper stamper = new PdfStamper { Reader = reader, Os = os };
            stamper.SignatureAppearance = new PdfSignatureAppearance(stamper);
            return stamper;
        }

        public PdfSignatureAppearance SignatureAppearance { get; private set; }
    }

    public class PdfSignatureAppearance
    {
        internal readonly PdfStamper Stamper;
        internal Rectangle PageRect;
        internal int Page;

        internal PdfSignatureAppearance(PdfStamper stamper)
        {
            Stamper = stamper;
        }

        /// <summary>The signature's rectangle on a page (1-based); the field is named by PDFsharp, so fieldName must be null.</summary>
        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            // A non-null fieldName throws in this stub. iText uses that name for the new signature
            // field and picks a default name only when it is null.
            if (fieldName != null)
            {
                throw new NotSupportedException("Only a new signature field with its default name");
            }
            PageRect = pageRect;
            Page = page;
        }

        /// <summary>Saves the document with a /Sig field whose /Contents the signer fills over the /ByteRange.</summary>
        internal void Sign(PdfSharp.Pdf.Signatures.IDigitalSigner signer)
        {
            if (PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver == null)
            {
                PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new WpFonts();
            }
            PdfDocument doc = Stamper.Reader.Document;
            if (Page < 1 || Page > doc.PageCount)
            {
                throw new ArgumentException("Invalid page number " + Page + ", the document has " + doc.PageCount + " pages");
            }
            if (Stamper.Reader.AcroFields.GetSignatureNames().Count > 0)
            {
                throw new InvalidOperationException("The PDF is already signed: PDFsharp rewrites the file, which would break that signature");
            }
            PdfSharp.Pdf.Signatures.DigitalSignatureHandler.ForDocument(doc, signer, new PdfSharp.Pdf.Signatures.DigitalSignatureOptions { PageIndex = Page - 1, Rectangle = PageRect.Rect });
            doc.Save(Stamper.Os, false);
        }

        /// <summary>The font PDFsharp ships, for the appearance's text where the platform offers none.</summary>
        private class WpFonts : PdfSharp.Fonts.IFontResolver
        {
            public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new PdfSharp.Fonts.FontResolverInfo("SegoeWP");
            }

            public byte[] GetFont(string faceName)
            {
                return PdfSharp.WPFonts.FontDataHelper.SegoeWP;
            }
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    using System.Collections;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Cms;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Cms;
    using Org.BouncyCastle.Ocsp;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Store;
    using Time = Org.BouncyCastle.Asn1.Cms.Time;

    public enum CryptoStandard { CMS, CADES }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public interface ITSAClient { }

    public interface ICrlClient { }

    public interface IOcspClient { }

    /// <summary>Signs with the certificate's RSA private key (the store or a PFX).</summary>
    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly X509Certificate2 certificate;
        private readonly string hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("No private key.");
            }
            this.certificate = certificate;
            this.hashAlgorithm = DigestUtilities.GetAlgorithmName(DigestUtilities.GetObjectIdentifier(hashAlgorithm));
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            // Always "RSA" here. iText's X509Certificate2Signature gives "DSA" for a DSA private
            // key.
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            return certificate.GetRSAPrivateKey().SignData(message, new HashAlgorithmName(hashAlgorithm.Replace("-", "")), RSASignaturePadding.Pkcs1);
        }
    }

    public static class MakeSignature
    {
        /// <summary>Writes the appearance's document with a detached CMS signature (adbe.pkcs7.detached).</summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<BcX509> chain, ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // crlList, ocspClient and tsaClient are ignored in this stub, so no revocation data or
            // timestamp is embedded. iText embeds CRLs, an OCSP response and a timestamp token
            // from these clients when they are given.
            sap.Sign(new Signer { Pks = externalSignature, Chain = chain, Size = estimatedSize == 0 ? 8192 : estimatedSize, Sigtype = sigtype });
        }

        private class Signer : PdfSharp.Pdf.Signatures.IDigitalSigner
        {
            internal IExternalSignature Pks;
            internal ICollection<BcX509> Chain;
            internal int Size;
            internal CryptoStandard Sigtype;

            public string CertificateName
            {
                get { return CertificateInfo.GetSubjectFields(new List<BcX509>(Chain)[0]).GetField("CN"); }
            }

            public Task<int> GetSignatureSizeAsync()
            {
                return Task.FromResult(Size);
            }

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                MemoryStream ms = new MemoryStream();
                stream.Position = 0;
                stream.CopyTo(ms, 81920);
                byte[] hash = DigestUtilities.CalculateDigest(Pks.GetHashAlgorithm(), ms.ToArray());
                PdfPKCS7 sgn = new PdfPKCS7(null, Chain, Pks.GetHashAlgorithm(), false);
                sgn.SetExternalDigest(Pks.Sign(sgn.getAuthenticatedAttributeBytes(hash, null, null, Sigtype)), null, Pks.GetEncryptionAlgorithm());
                return Task.FromResult(sgn.GetEncodedPKCS7(hash, null, null, null, Sigtype));
            }
        }
    }

    /// <summary>A detached CMS SignedData: built over a digest with an external RSA signature, or read from a PDF signature.</summary>
    public class PdfPKCS7
    {
        private readonly List<BcX509> chain = new List<BcX509>();
        private readonly DerObjectIdentifier digestOid;
        private readonly SignerInformation signer;
        private byte[] externalDigest;

        public PdfPKCS7(ICipherParameters privKey, ICollection<BcX509> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            // privKey and hasRSAdata are ignored here, so this instance can only sign through
            // SetExternalDigest. iText signs with privKey itself when one is passed.
            chain.AddRange(certChain);
            digestOid = DigestUtilities.GetObjectIdentifier(hashAlgorithm);
            SignDate = DateTime.Now;
        }

        internal PdfPKCS7(byte[] contents, byte[] signedBytes)
        {
            CmsSignedData cms = new CmsSignedData(new CmsProcessableByteArray(signedBytes), contents);
            foreach (SignerInformation s in cms.GetSignerInfos().GetSigners())
            {
                signer = s;
                break;
            }
            IX509Store certs = cms.GetCertificates("Collection");
            foreach (BcX509 c in certs.GetMatches(signer.SignerID))
            {
                chain.Add(c);
                break;
            }
            foreach (BcX509 c in certs.GetMatches(null))
            {
                if (!c.Equals(chain[0]))
                {
                    chain.Add(c);
                }
            }
            Org.BouncyCastle.Asn1.Cms.Attribute t = signer.SignedAttributes == null ? null : signer.SignedAttributes[CmsAttributes.SigningTime];
            SignDate = t == null ? DateTime.MinValue : Time.GetInstance(t.AttrValues[0]).Date;
        }

        public BcX509 SigningCertificate { get { return chain[0]; } }

        public BcX509[] SignCertificateChain { get { return chain.ToArray(); } }

        public DateTime SignDate { get; private set; }

        /// <summary>True when the message digest is that of the signed bytes and the signature over the signed attributes verifies.</summary>
        public bool Verify()
        {
            try
            {
                return signer.Verify(SigningCertificate);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>DER of the signed attributes (content type, signing time, message digest) that the external signature signs.</summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            // ocsp, crlBytes and sigtype have no effect here. iText adds the Adobe
            // revocation-information attribute when OCSP or CRL data is passed. For CADES it also
            // adds the signing-certificate-v2 attribute.
            return Attributes(secondDigest).GetEncoded(Asn1Encodable.Der);
        }

        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm)
        {
            // Only RSA is accepted in this stub. iText's SetExternalDigest also takes DSA and
            // ECDSA signatures.
            if (digestEncryptionAlgorithm != "RSA")
            {
                throw new NotSupportedException("Only RSA signatures: " + digestEncryptionAlgorithm);
            }
            externalDigest = digest;
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            // tsaClient, ocsp and crlBytes are ignored here. iText adds a timestamp as an unsigned
            // attribute, and puts the CRLs into the SignedData, when they are given.
            AlgorithmIdentifier digAlg = new AlgorithmIdentifier(digestOid, DerNull.Instance);
            Asn1EncodableVector certs = new Asn1EncodableVector();
            foreach (BcX509 c in chain)
            {
                certs.Add(X509CertificateStructure.GetInstance(c.GetEncoded()));
            }
            SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(chain[0].IssuerDN, chain[0].SerialNumber)), digAlg,
                Attributes(secondDigest), new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(externalDigest), null);
            SignedData sd = new SignedData(new DerSet(digAlg), new ContentInfo(CmsObjectIdentifiers.Data, null), new DerSet(certs), null, new DerSet(si));
            return new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetEncoded(Asn1Encodable.Der);
        }

        private DerSet Attributes(byte[] secondDigest)
        {
            return new DerSet(new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new Time(SignDate))),
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(secondDigest))));
        }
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

    /// <summary>A certificate found good by a CRL or OCSP answer that verifies against its issuer.</summary>
    public class CertificateStatus { }

    internal static class Http
    {
        /// <summary>GET (post null) or POST an OCSP request to url; the answer's bytes.</summary>
        internal static byte[] Fetch(string url, byte[] post)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000;
            req.KeepAlive = false;
            if (post != null)
            {
                req.Method = "POST";
                req.ContentType = "application/ocsp-request";
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(post, 0, post.Length);
                }
            }
            using (WebResponse resp = req.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>The CRL at the certificate's CRL distribution point, fetched over HTTP.</summary>
    public class OnlineCrlSource
    {
        internal X509Crl GetCrl(BcX509 cert)
        {
            string url = CertificateUtil.GetCRLURL(cert);
            return url == null ? null : new X509CrlParser().ReadCrl(Http.Fetch(url, null));
        }
    }

    public class CRLCertificateVerifier
    {
        private readonly OnlineCrlSource crlSource;

        public CRLCertificateVerifier(OnlineCrlSource crlSource)
        {
            this.crlSource = crlSource;
        }

        /// <summary>A status when the CRL is the issuer's, signed by it and does not list cert; else null.</summary>
        public CertificateStatus Check(BcX509 cert, BcX509 issuerCert, DateTime validationDate)
        {
            try
            {
                X509Crl crl = crlSource.GetCrl(cert);
                if (crl == null || !crl.IssuerDN.Equivalent(issuerCert.SubjectDN))
                {
                    return null;
                }
                crl.Verify(issuerCert.GetPublicKey());
                return crl.IsRevoked(cert) ? null : new CertificateStatus();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public interface IOcspSource
    {
        BasicOcspResp GetOcspResponse(BcX509 checkCert, BcX509 issuerCert);
    }

    /// <summary>Asks the OCSP responder named in the certificate's authority information access.</summary>
    public class OnlineOcspSource : IOcspSource
    {
        public BasicOcspResp GetOcspResponse(BcX509 checkCert, BcX509 issuerCert)
        {
            string url = CertificateUtil.GetOCSPURL(checkCert);
            if (url == null)
            {
                return null;
            }
            OcspReqGenerator gen = new OcspReqGenerator();
            gen.AddRequest(new CertificateID(CertificateID.HashSha1, issuerCert, checkCert.SerialNumber));
            OcspResp resp = new OcspResp(Http.Fetch(url, gen.Generate().GetEncoded()));
            return resp.Status == OcspRespStatus.Successful ? (BasicOcspResp)resp.GetResponseObject() : null;
        }
    }

    public class OCSPCertificateVerifier
    {
        private readonly IOcspSource ocspSource;

        public OCSPCertificateVerifier(IOcspSource ocspSource)
        {
            this.ocspSource = ocspSource;
        }

        /// <summary>A status when the answer is signed by the issuer (or its OCSP-signing delegate) and says good; else null.</summary>
        public CertificateStatus Check(BcX509 cert, BcX509 issuerCert, DateTime validationDate)
        {
            try
            {
                BasicOcspResp resp = ocspSource.GetOcspResponse(cert, issuerCert);
                bool signed = resp.Verify(issuerCert.GetPublicKey());
                foreach (BcX509 r in resp.GetCerts())
                {
                    try
                    {
                        r.Verify(issuerCert.GetPublicKey());
                        signed |= r.GetExtendedKeyUsage() != null && r.GetExtendedKeyUsage().Contains(KeyPurposeID.IdKPOcspSigning.Id) && resp.Verify(r.GetPublicKey());
                    }
                    catch (Exception)
                    {
                    }
                }
                CertificateID id = new CertificateID(CertificateID.HashSha1, issuerCert, cert.SerialNumber);
                foreach (SingleResp s in resp.Responses)
                {
                    if (signed && s.GetCertID().Equals(id) && s.GetCertStatus() == null)
                    {
                        return new CertificateStatus();
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
