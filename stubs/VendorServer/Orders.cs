using System.Net;

namespace VendorServer
{
    /// <summary>DSC orders: order lookup, makecert, status and error posts (paths under /dsc/).</summary>
    public static class Orders
    {
        /// <summary>The answer for the action (the path after /dsc/), or null for one it does not serve.</summary>
        public static string Handle(string action, HttpListenerRequest request, string body)
        {
            return null;
        }
    }
}
