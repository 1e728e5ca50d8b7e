// Stand-in for the Morpho (Safran MSO 1300 E2) device service: HTTPS on 127.0.0.1:15000 with its own self-signed
// certificate. The device is "connected" while its image setting (argument, else env MORPHO_IMAGE, read on each
// request) names a binary PGM finger image; getDeviceDetails and CaptureFingerprint answer from that file.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Morpho
{
    public static class Program
    {
        /// <summary>Usage: Morpho.exe [IMAGE.pgm]. Runs until the process ends.</summary>
        public static void Main(string[] args)
        {
            Start(15000, args.Length > 0 ? args[0] : null);
            Console.WriteLine("Morpho device service on https://127.0.0.1:15000/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves on 127.0.0.1:port; imagePath null reads env MORPHO_IMAGE per request. Stop() the listener to end.</summary>
        public static TcpListener Start(int port, string imagePath)
        {
            X509Certificate2 cert = MakeCertificate();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    Task.Run(() => Answer(client, cert, imagePath ?? Environment.GetEnvironmentVariable("MORPHO_IMAGE")));
                }
            }, TaskCreationOptions.LongRunning);
            return listener;
        }

        static void Answer(TcpClient client, X509Certificate2 cert, string image)
        {
            try
            {
                using (client)
                using (SslStream ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    StreamReader r = new StreamReader(ssl);
                    string path = r.ReadLine().Split(' ')[1], line;
                    while (!string.IsNullOrEmpty(line = r.ReadLine())) { }
                    object answer = null;
                    bool connected = File.Exists(image);
                    if (path.StartsWith("/getDeviceDetails"))
                    {
                        answer = new { DeviceSerial = connected ? Path.GetFileNameWithoutExtension(image) : "NULL" };
                    }
                    else if (path.StartsWith("/CaptureFingerprint") && !connected)
                    {
                        answer = new { ReturnCode = -42, Base64ISOTemplate = "", Base64RAWIMage = "", NFIQ = 0 };
                    }
                    else if (path.StartsWith("/CaptureFingerprint"))
                    {
                        FingerImage f = new FingerImage(image);
                        byte[] raw = new byte[256 * 400];
                        for (int i = 0; i < raw.Length; i++) raw[i] = f.Pixels[i / 256 * f.Height / 400 * f.Width + i % 256 * f.Width / 256];
                        answer = new { ReturnCode = 0, Base64ISOTemplate = Convert.ToBase64String(f.Iso), Base64RAWIMage = Convert.ToBase64String(raw), NFIQ = 5 - f.Quality / 25 };
                    }
                    byte[] body = Encoding.UTF8.GetBytes(answer == null ? "" : new JavaScriptSerializer().Serialize(answer));
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (answer == null ? "404 Not Found" : "200 OK") + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head);
                    ssl.Write(body);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        static X509Certificate2 MakeCertificate()
        {
            RsaKeyPairGenerator g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = g.GenerateKeyPair();
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=127.0.0.1");
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(keys.Public);
            Org.BouncyCastle.X509.X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("morpho", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            MemoryStream pfx = new MemoryStream();
            store.Save(pfx, "morpho".ToCharArray(), new SecureRandom());
            return new X509Certificate2(pfx.ToArray(), "morpho");
        }
    }
}
