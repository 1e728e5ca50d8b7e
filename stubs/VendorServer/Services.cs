using System.Net;

namespace VendorServer
{
    /// <summary>Version check, encryption certificate, postxml (infra, licences, registration) and the payment page.</summary>
    public static class Services
    {
        /// <summary>The answer for path, or null for a path it does not serve.</summary>
        public static string Handle(string path, HttpListenerRequest request, string body)
        {
            return null;
        }
    }
}
