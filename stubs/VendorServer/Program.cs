// Stand-in for the vendor's web services (version check, encryption certificate, postxml, DSC orders):
// a small server on 127.0.0.1 that answers from its own data folder. The program's ServiceUrl setting
// points every vendor call here.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace VendorServer
{
    public static class Program
    {
        /// <summary>Usage: VendorServer.exe PORT [DATA_DIR]. Runs until the process ends.</summary>
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Start(port, args.Length > 1 ? args[1] : "vendor-data");
            Console.WriteLine("Vendor server on http://127.0.0.1:" + port + "/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>Starts serving on 127.0.0.1:port with its data in dataDir; Stop() the listener to end.</summary>
        public static HttpListener Start(int port, string dataDir)
        {
            Data.Open(dataDir, port);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Factory.StartNew(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        Task.Run(() => Answer(context));
                    }
                    catch (Exception) { }
                }
            }, TaskCreationOptions.LongRunning);
            return listener;
        }

        static void Answer(HttpListenerContext context)
        {
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = context.Request.Url.AbsolutePath.ToLowerInvariant();
                string answer;
                if (path.StartsWith("/dsc/"))
                {
                    answer = Orders.Handle(path.Substring(5), context.Request, body);
                }
                else
                {
                    answer = Services.Handle(path, context.Request, body);
                }
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                    answer = "Not Found";
                }
                byte[] bytes = path == "/ca.crl" ? Services.Crl() : Encoding.UTF8.GetBytes(answer);
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }
}
