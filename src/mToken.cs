/*
 * Enrolls a certificate into a hardware token through a native import library. GenerateCSR has the
 * token create a key pair and CSR in a new container, sends the encrypted CSR with order and auth
 * data to a web endpoint, then imports each returned certificate from a temporary file. The first
 * certificate goes into the new container; later ones are imported as chain or root certificates
 * under fixed names when isChainAvailable does not report them present. If the CSR was made but
 * the user certificate was not imported, the new container is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Prilarex;

public class mToken
{
    public static string pkcsPath = Environment.SystemDirectory + @"\CryptoIDA_pkcs11.dll";

    /// <summary>
    /// The callers here treat a return of 0 from these native functions as success and any other
    /// value as an error code.
    /// </summary>
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDImportCert")]
    public static extern int CryptoIDImportCert(byte[] filePath, byte[] ContainerName, byte[] passWord, int algId, int cerType);
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDImportKeyPair")]
    public static extern int CryptoIDImportKeyPair(byte[] ContainerName, byte[] pbData, int bDataLen, int algId);
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDGenCSR")]
    public static extern int CryptoIDGenCSR(String ContainerName, int algId, int KeyLength, String DN, byte[] certBase64, int[] certBase64_size);
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDGetKeyInfo")]
    public static extern int CryptoIDGetKeyInfo(int[] totalMemory, int[] freeMemory);
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDEnumContainer")]
    public static extern int CryptoIDEnumContainer(byte[] szTotalContainer, int[] containerNumber);
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDDeleteContainer")]
    public static extern int CryptoIDDeleteContainer(String szContainer);
    [DllImport("CryptoIDImprot.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CryptoIDDeleteRootCertData")]
    public static extern int CryptoIDDeleteRootCertData(String szContainer, string upin);

    /// <summary>
    /// Returns either a success message or text starting with "error:", which comes from the
    /// server, a failed import or a caught exception. slog collects progress lines and is also sent
    /// to the server with the CSR.
    /// </summary>
    public static string GenerateCSR(string orderid, string mobileAuthCode, string procedure, string DN, _a._LoginApi._API api, StringBuilder slog, bool isEncryption = false)
    {
        string response = "";
        bool issuccess = false;
        bool contsuccess = false;
        // The first six characters of a new GUID make each call's container name distinct, so a
        // failed run can delete only its own container.
        string containerName = "certificate.digital" + Guid.NewGuid().ToString().Substring(0, 6);
        try
        {
            if (procedure.ToLower().Contains("encryption"))
            {
                isEncryption = true;
            }
            int algId = 1;
            if (isEncryption) { algId = 2; }
            algId = 2;
            int KeyLength = 2048;
            var buff = new byte[2048];
            var buff1 = new int[8];
            // buff1[0] goes in as the capacity of buff. After the call it is read back as the
            // CSR's length, so GetString decodes only the bytes written.
            buff1[0] = 2048;

            int res = CryptoIDGenCSR(containerName, algId, KeyLength, DN, buff, buff1);
            if (res != 0)
            {
                return "error:failed to generate CSR in token";
            }
            else
            {
                // Set once the token holds a new container, which the cleanup after the try block
                // depends on.
                contsuccess = true;
                string certBase64 = UTF8Encoding.UTF8.GetString(buff, 0, buff1[0]);

                USB usb = new USB();
                // The order id is encrypted with Cash.key to make a per-order passkey. That
                // passkey encrypts the payload and is also sent in plain form as "pong".
                string passkey = USB._Security.EncryptString(orderid, Cash.key);
                // The CSR and log are joined by the "[^^^^^^^^]" marker before encryption, and the
                // mobile auth code is sent encrypted as "pung".
                string postData = HttpUtility.UrlEncode(USB._Security.EncryptString(certBase64 + "[^^^^^^^^]" + slog, passkey)) +
                    "&pong=" + HttpUtility.UrlEncode(passkey) + "&pung=" + HttpUtility.UrlEncode(USB._Security.EncryptString(mobileAuthCode, passkey));
                postData += "&pcd=" + USB._Security.EncryptString(procedure, passkey);

                response = usb.postToWeb(postData, api.Domain, "makecert");
                slog.AppendLine("Posted to web");
                slog.AppendLine("posted response");
                string path = System.IO.Path.GetTempPath() + @"winsafe\";

                if (System.IO.Directory.Exists(path) == false) { System.IO.Directory.CreateDirectory(path); }

                if (response.StartsWith("error:") == false)
                {
                    slog.AppendLine("Found valid response");
                    int counter = 0;
                    List<string> certificatelocations = new List<string>();
                    // The response is split on '^'. counter counts every segment, including blank
                    // and "next:" ones, so a segment's position is fixed even when earlier ones
                    // are skipped. For "USER^CHAIN^ROOT" the counters are 1, 2 and 3.
                    foreach (string keycertificates in response.Split('^'))
                    {
                        counter++;
                        if (keycertificates.Trim() == "") { continue; }
                        if (keycertificates.StartsWith("next:")) { continue; }

                        // Only the first segment is the user certificate. If that segment is blank
                        // or starts with "next:", it is skipped and issuccess stays false.
                        if (counter == 1)
                        {
                            string fpath = path + DateTime.Now.ToFileTime() + ".cer";

                            System.IO.File.WriteAllText(fpath, keycertificates);
                            byte[] containerByteArray = UTF8Encoding.UTF8.GetBytes(fpath);
                            byte[] pinByteArray = UTF8Encoding.UTF8.GetBytes(containerName);
                            byte[] passwordByteArray = UTF8Encoding.UTF8.GetBytes("");
                            int cerType = 0;
                            // The certificate goes into the container that holds the key made by
                            // CryptoIDGenCSR, and cerType 0 marks it as the user certificate.
                            res = CryptoIDImportCert(containerByteArray, pinByteArray, passwordByteArray, algId, cerType);
                            if (res == 0)
                            {
                                issuccess = true;
                                // The order status is updated only after the token accepts the
                                // certificate.
                                Cash.UpdateStatus(orderid);
                                usb.usercert = keycertificates;
                                try
                                {
                                    System.IO.File.Delete(fpath);
                                }
                                catch { }

                            }
                            else
                            {
                                System.IO.File.Delete(fpath);
                                // The loop keeps processing later segments, because the split was
                                // taken before response was replaced.
                                response = "error:failed to import key in mToken. Error Code: " + res;
                            }

                        }
                        else
                        {
                            // The third segment gets "root" in place of "chain" in its name, and a
                            // "test" API selects the demo names.
                            string certificateName = "cerificate.digital-chain";
                            if (api.isBeta == "test")
                            {
                                certificateName = "cerificate.digital-chain-demo";
                            }
                            if (counter == 3)
                            {
                                certificateName = certificateName.Replace("chain", "root");
                            }
                            if (isChainAvailable(certificateName) == false)
                            {
                                try
                                {
                                    certificatelocations.Add(keycertificates);
                                    string fpath = path + DateTime.Now.ToFileTime() + "-chain.cer";
                                    System.IO.File.WriteAllText(fpath, keycertificates);
                                    byte[] containerByteArray = UTF8Encoding.UTF8.GetBytes(fpath);
                                    byte[] pinByteArray = UTF8Encoding.UTF8.GetBytes(certificateName);
                                    byte[] passwordByteArray = UTF8Encoding.UTF8.GetBytes("12345678");
                                    // Imported with cerType 1 under the chain name. The return
                                    // code does not change issuccess, and any exception here is
                                    // swallowed, so chain problems never fail the call.
                                    res = CryptoIDImportCert(containerByteArray, pinByteArray, passwordByteArray, algId, 1);

                                    try
                                    {
                                        System.IO.File.Delete(fpath);
                                    }
                                    catch { }
                                }
                                catch { }
                            }
                        }
                    }
                }
                else
                {
                    slog.AppendLine(response);
                    issuccess = false;
                }
            }

        }
        catch (Exception ex)
        {
            slog.AppendLine(ex.Message);
            response = "error:" + ex.Message;
        }
        // Deletes the container only when the CSR was generated and the user certificate was not
        // imported. This covers server errors, import failures and exceptions after CSR
        // generation.
        if ((issuccess == false) & (contsuccess))
        {
            try
            {
                mToken.CryptoIDDeleteContainer(containerName);
            }
            catch { }
        }
        if (issuccess)
        {
            // Replaces the raw server response, so callers see only this message on success.
            response = "User certificate is downloaded in mToken";
        }
        return response;
    }

    /// <summary>
    /// Looks for the name among "||"-separated entries decoded from a UTF-8 byte buffer. Any
    /// exception yields false.
    /// </summary>
    public static bool isChainAvailable(string containername)
    {
        bool response = false;
        try
        {
            var cont1 = new byte[1024];
            var buff1 = new int[8];

            var container = UTF8Encoding.UTF8.GetString(cont1);
            var tokens = container.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length - 1; i++)
            {
                if (tokens[i] == containername)
                {
                    response = true;
                }
            }
        }
        catch { }
        return response;
    }
}
