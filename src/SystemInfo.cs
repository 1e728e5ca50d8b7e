/*
 * Supplies the per-user cache folder, reads the listener address stored there, and tests whether a
 * TCP server accepts connections.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

public class SystemInfo
{
    public static string CacheDir
    {
        get
        {
            // The folder under the user's documents directory is created on first access, so each
            // read of this property may touch the file system.
            var cacheDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/CASH Solution/";
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            return cacheDir;
        }
    }

    public static string GetIpAndPort()
    {
        var ipAndPort = "127.0.0.1:1625";
        try
        {
            // An app-info file in the cache folder replaces the default address; any read error
            // leaves the default in place.
            if (File.Exists(CacheDir + "app-info")) ipAndPort = File.ReadAllText(CacheDir + "app-info");
        }
        catch
        {

        }
        return ipAndPort;
    }

    public static bool IsServerListening(string hostname, string port)
    {
        using (var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
        {
            try
            {
                // Only the first resolved address is tried; a failed lookup, an empty result or a
                // non-numeric port all land in a catch and return false.
                var ipHostInfo = Dns.GetHostAddresses(hostname)[0];
                clientSocket.Connect(ipHostInfo, int.Parse(port));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                clientSocket.Close();
            }
        }
    }
}
