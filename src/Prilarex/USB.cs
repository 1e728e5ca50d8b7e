/*
 * Holds provider names and per-order state for putting a user certificate into a cryptographic
 * provider, plus the HTTP helper that Cash also uses. init records the destination and order and
 * makes a fresh initval. generateCertificate later uses initval as the key to decrypt the provider
 * name it is given, so init must run first with that name encrypted under the same value.
 * generateCertificate then creates the key, sends a CSR to "makecert", installs the returned
 * certificate and sets usercert, which its finally block checks to decide whether the key is kept.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Prilarex
{
    public partial class USB
    {
        /// <summary>
        /// generateCertificate compares the decrypted name with this one to choose provider type 24
        /// (RSA with AES) over type 1 (RSA full).
        /// </summary>
        public string microsoft_csp_name = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        public string watchdata_csp_name = "WatchData CSP v3.0";
        public string watchdata_csp_name_old = "WatchData CSP v2.0";
        public string epass_csp_name = "ePass2003 CSP v2.0";
        public string epass_csp_name_old = "ePass2003 CSP v1.0";
        public string downloadtype = "";
        public string orderid = "";
        public string casource = "";
        /// <summary>
        /// Set by init to 32 hex digits (a GUID in "N" format).
        /// </summary>
        public string initval = "";
        /// <summary>
        /// Holds the base64 certificate from the last successful generateCertificate call and is ""
        /// otherwise.
        /// </summary>
        public string usercert = "";

        public void init(string downloadtype, string orderid)
        {
            this.downloadtype = downloadtype;
            this.orderid = orderid;
            // A new value on each init means a token encrypted under an earlier initval will no
            // longer decrypt.
            initval = Guid.NewGuid().ToString("N");
        }

        /// <summary>Posts to the action under Cash.WebUrl, which is made from the domain callers pass (_API.Get().Domain).</summary>
        public string postToWeb(string postData, string domain, string action)
        {
            // The using block disposes the client after the single request.
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // The action is appended directly to WebUrl, e.g. ".../dsc/" + "order"; HTTP
                // errors surface as exceptions that the callers catch.
                return wc.UploadString(Cash.WebUrl + action, postData);
            }
        }

        /// <summary>
        /// Makes the key pair in the CSP that token names, has the vendor issue a certificate for it ("makecert",
        /// posted as mToken.GenerateCSR posts) and installs that certificate with its key in the user's store.
        /// </summary>
        public string generateCertificate(string token, string orderid, string subject, string downloadkey, string tokenInfo, string ids)
        {
            // Stays null if setup fails before the key is created, which lets the finally block
            // skip cleanup.
            RSACryptoServiceProvider rsa = null;
            // Cleared first so the finally block judges only this call's outcome.
            usercert = "";
            try
            {
                string csp = _Security.DecryptString(token, initval);
                // A fresh container name on each call means a new 2048-bit key every time rather
                // than reusing an existing container.
                rsa = new RSACryptoServiceProvider(2048, new CspParameters(csp == microsoft_csp_name ? 24 : 1, csp, "CASH-" + Guid.NewGuid().ToString("N")));
                // The key is converted to BouncyCastle form so that BouncyCastle can build and
                // sign the PKCS#10 request.
                AsymmetricCipherKeyPair keys = DotNetUtilities.GetRsaKeyPair(rsa);
                Pkcs10CertificationRequest csr = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name(subject), keys.Public, null, keys.Private);

                // The order id encrypted under Cash.key becomes the key for the other fields and
                // is itself sent as "pong".
                string passkey = _Security.EncryptString(orderid, Cash.key);
                // The first value combines the base64 CSR and tokenInfo, joined by the
                // "[^^^^^^^^]" separator.
                string postData = HttpUtility.UrlEncode(_Security.EncryptString(Convert.ToBase64String(csr.GetEncoded()) + "[^^^^^^^^]" + tokenInfo, passkey)) +
                    "&pong=" + HttpUtility.UrlEncode(passkey) + "&pung=" + HttpUtility.UrlEncode(_Security.EncryptString(downloadkey, passkey));
                postData += "&pcd=" + _Security.EncryptString(ids, passkey);
                string response = postToWeb(postData, _a._LoginApi._API.Get().Domain, "makecert");
                // Only an "error:" prefix counts as failure; any other reply is parsed as a
                // certificate.
                if (response.StartsWith("error:"))
                {
                    return response;
                }

                // The reply may carry further fields after '^'; only the first, the base64
                // certificate, is used.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(response.Split('^')[0]));
                try
                {
                    // Linking the key ties the installed certificate to the container that holds
                    // its private key.
                    cert.PrivateKey = rsa;
                }
                catch (PlatformNotSupportedException)
                {
                    // Mono finds a stored certificate's key under the hex of the SHA-256 hash of its TBS part.
                    byte[] tbs = DotNetUtilities.FromX509Certificate(cert).GetTbsCertificate();
                    RSACryptoServiceProvider kept = new RSACryptoServiceProvider(new CspParameters(1, csp, BitConverter.ToString(SHA256.Create().ComputeHash(tbs)).Replace("-", "")));
                    // The private key is copied into a second, persistent container, and the
                    // random original is marked for deletion.
                    kept.ImportParameters(rsa.ExportParameters(true));
                    kept.PersistKeyInCsp = true;
                    rsa.PersistKeyInCsp = false;
                }
                X509Store store = new X509Store(StoreLocation.CurrentUser);
                // Adding a certificate needs write access, unlike the read-only opens elsewhere.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();
                // Set only after the store add succeeds, so the finally block keeps the key only
                // for an installed certificate.
                usercert = response.Split('^')[0];
                // UpdateStatus swallows its own errors, so a reporting failure cannot turn success
                // into error.
                Cash.UpdateStatus(orderid);
                return "success:User certificate is downloaded in " + tokenInfo;
            }
            catch (Exception ex)
            {
                // The order id is prefixed so the reported error can be tied to its order.
                Cash.PostError(orderid + ": " + ex.Message);
                return "error:" + ex.Message;
            }
            finally
            {
                if (rsa != null)
                {
                    // On any failure usercert is still "", so the key container is deleted instead
                    // of persisting.
                    if (usercert == "")
                    {
                        rsa.PersistKeyInCsp = false;
                    }
                    // Clear releases the provider handle; whether the key stays depends on
                    // PersistKeyInCsp set above.
                    rsa.Clear();
                }
            }
        }
    }
}
