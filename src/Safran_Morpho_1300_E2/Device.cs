/*
 * Talks to a local HTTPS service on the loopback address, port 15000, rather than to a native
 * driver. Connect and IsConnected ask for device details and treat any serial other than "NULL" or
 * empty as a connected device, and Scan asks for a capture and fills a caller's BioData. Every
 * request goes through HttpRequest, which retries once with HttpRequestFallback on any error, and
 * the JSON reply is turned into an XElement so fields can be read by element name. Both request
 * paths install customCertificateValidation process-wide, and service return codes are mapped to
 * text by getMorphoErrMsg.
 */
using System;
using System.Text;
using System.Drawing;
using System.Net;
using System.Xml.Linq;
using System.IO;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;



namespace Safran_Morpho_1300_E2
{
    /// <summary>
    /// Result of a device call. SerialNo is filled only by a successful Connect.
    /// </summary>
    public class Message
    {
        public bool IsSuccess { get; set; }
        public string Text { get; set; }
        public string SerialNo = "";
    }

    /// <summary>
    /// Scan output. Base64Data holds the ISO template text, and NFIQ holds the quality value the
    /// service reported.
    /// </summary>
    public class BioData
    {
        public string Base64Data { get; set; }
        public Image Image { get; set; }

        public int NFIQ = 0;
    }

    public class Device
    {
        #region Read DEVICE
        public Message Connect()
        {
            try
            {
                string responseString = HttpRequest("https://127.0.0.1:15000/getDeviceDetails");
                XElement details = _Json.GetXmlFromJson(responseString);

                // A missing DeviceSerial element makes Value throw, and the catch reports that as
                // a failure carrying the exception text.
                string serialNo = details.Element("DeviceSerial").Value;

                // Both the literal text "NULL" and an empty value are treated as no scanner
                // attached.
                if (serialNo != "NULL" && serialNo != "")
                {
                    var msg = new Message() { IsSuccess = true, SerialNo = serialNo, Text = "Device Connected" };
                    return msg;
                }
                else
                {
                    var msg = new Message() { IsSuccess = false, SerialNo = "", Text = "Device not connected to PC" };
                    return msg;
                }
            }
            catch (Exception ex)
            {
                var msg = new Message() { IsSuccess = false, SerialNo = "", Text = ex.Message };
                return msg;
            }
        }

        /// <summary>
        /// Repeats Connect's request and serial check but returns only the boolean, and any
        /// exception gives false.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                string responseString = HttpRequest("https://127.0.0.1:15000/getDeviceDetails");
                XElement details = _Json.GetXmlFromJson(responseString);

                string serialNo = details.Element("DeviceSerial").Value;

                if (serialNo != "NULL" && serialNo != "")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        public Message Scan(ref BioData biodata)
        {
            try
            {
                // Each of the four elements read below must exist, or Value throws and the catch
                // returns the exception text as a failed Message.
                string responseString = HttpRequest("https://127.0.0.1:15000/CaptureFingerprint?5$1");
                XElement details = _Json.GetXmlFromJson(responseString);
                string rc = details.Element("ReturnCode").Value;
                string iso = details.Element("Base64ISOTemplate").Value;
                string img = details.Element("Base64RAWIMage").Value;
                string nfiq = details.Element("NFIQ").Value;

                // Only return code "0" fills biodata. Other codes leave it untouched and become
                // text through getMorphoErrMsg.
                if (rc == "0")
                {
                    biodata.Base64Data = iso;
                    // The service's Base64 image text is appended to a fixed Base64 prefix, and
                    // the joined text is decoded as one image, so changing either part changes the
                    // bytes Image.FromStream must parse.
                    img = "Qk02lAEAAAAAADYEAAAoAAAAAAEAAHD+//8BAAgAAAAAAACQAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAEBATACAgIqAwMDVQQEBF0FBQU1BgYGxQcHB1cICAhWCQkJyAoKClcLCwtuDAwMGA0NDTwODg6FDw8PhhAQEFARERGaEhIS1BMTE10UFBSrFRUVuhYWFl0XFxfTGBgYpxkZGV0aGhrmGxsbPRwcHFcdHR34Hh4eNB8fH0ogICACISEhriIiIlAjIyMQJCQk1CUlJV0mJiYXJycnvCgoKF0pKSkeKioqoCsrK0osLCweLS0tMS4uLl0vLy8jMDAwoDExMUoyMjIlMzMzeDQ0NF01NTUuNjY2Szc3N104ODg6OTk5Kjo6Olc7OztLPDw8Dj09PTw+Pj5PPz8/okBAQF1BQUFiQkJCrkNDQ11ERERyRUVFkkZGRl1HR0d+SEhIY0lJSV1KSkoAS0tLAExMTABNTU3kTk5OAE9PTwJQUFAAUVFRAFJSUgBTU1MAVFRUAFVVVXdWVlYAV1dXAFhYWABZWVkAWlpaAltbWwBcXFwAXV1dAF5eXndfX18AYGBgAmFhYQBiYmJ3Y2Njo2RkZABlZWUAZmZmAGdnZwBoaGgAaWlpAmpqastra2sCbGxsCm1tbQBubm7Lb29vAnBwcABxcXEAcnJyAHNzcwB0dHQAdXV1d3Z2dgB3d3cAeHh4AHl5eQJ6enoAe3t7AHx8fOV9fX0Afn5+AH9/fwCAgIAAgYGB5YKCggCDg4MChISEAIWFhQCGhoYAh4eHAYiIiACJiYl3ioqKAIuLiwCMjIwCjY2NAo6OjgCPj4+YkJCQApGRkeWSkpIAk5OTCpSUlACVlZUAlpaWAJeXlwCYmJgCmZmZAJqamgKbm5sAnJycd52dnQCenp53n5+fo6CgoAKhoaEAoqKiAqOjowCkpKQApaWlAKampnenp6cyqKioAKmpqQCqqqoAq6urAaysrACtra2Yrq6uAK+vrwGwsLAAsbGxALKysgCzs7MCtLS0ALW1tQK2trYAt7e3Ari4uAC5ubkAurq6ALu7u/+8vLwAvb29AL6+vgK/v78AwMDAAMHBwQDCwsLlw8PDAMTExADFxcUAxsbGAMfHxwDIyMh3ycnJ1MrKyv/Ly8sAzMzMd83NzQDOzs4Az8/PANDQ0ADR0dEA0tLSANPT0wHU1NQC1dXVAtbW1gLX19cB2NjYANnZ2QDa2toA29vbANzc3Hfd3d3U3t7e/9/f3wDg4OB34eHhAOLi4gLj4+MB5OTkAOXl5QHm5ub/5+fnAOjo6Hfp6ekA6urqAOvr6wDs7OwA7e3tAO7u7gDv7+8A8PDwAPHx8RDy8vIC8/PzAPT09BD19fUA9vb2APf39wL4+PgA+fn5EPr6+hD7+/sA/Pz8AP39/QD+/v4Q////AP//" + img;

                    byte[] imageBytes = Convert.FromBase64String(img);
                    // The stream is not disposed here because Image.FromStream needs its stream to
                    // stay open for the life of the image.
                    MemoryStream ms = new MemoryStream(imageBytes);
                    biodata.Image = Image.FromStream(ms);

                    // int.Parse throws on a non-numeric NFIQ. The catch then reports failure,
                    // while the Base64Data and Image already set on biodata keep their new values.
                    biodata.NFIQ = int.Parse(nfiq);
                    return new Message() { IsSuccess = true, Text = "OK" };
                }
                else
                {
                    return new Message() { IsSuccess = false, Text = getMorphoErrMsg(rc) };
                }
            }
            catch (Exception ex)
            {
                return new Message() { IsSuccess = false, Text = ex.Message };
            }
        }

        /// <summary>
        /// Searches the installed GDI+ encoders one by one for a FormatID equal to the format's
        /// Guid, and returns null when none matches.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        public string HttpRequest(string serviceUrl)
        {
            string result;
            try
            {
                // SecurityProtocol and the validation callback are static ServicePointManager
                // settings, so setting them here changes them for later HttpWebRequest connections
                // across the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serviceUrl);
                request.Method = "GET";
                // Uses default credentials, with no Expect: 100-continue and no keep-alive, so the
                // connection is closed after each call.
                request.Credentials = CredentialCache.DefaultCredentials;
                request.ServicePoint.Expect100Continue = false;
                request.KeepAlive = false;
                ServicePointManager.ServerCertificateValidationCallback = customCertificateValidation;

                // The three using blocks close the reader, stream and response in reverse order
                // even if ReadToEnd throws.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream receiveStream = response.GetResponseStream())
                using (StreamReader readStream = new StreamReader(receiveStream))
                {
                    string responseString = readStream.ReadToEnd();
                    result = responseString;
                }
            }

            catch (Exception)
            {
                // Any failure triggers one retry through the fallback, including an HTTP error
                // status, which GetResponse raises as a WebException. Exceptions from the fallback
                // reach the caller.
                result = HttpRequestFallback(serviceUrl);
            }

            return result;
        }

        /// <summary>
        /// Second attempt, with a plainer request that follows redirects and reads the body by
        /// hand. It does not catch, so errors propagate to Connect, IsConnected or Scan, which turn
        /// them into failure results.
        /// </summary>
        public string HttpRequestFallback(string serviceUrl)
        {
            string result;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serviceUrl);
            request.Method = "GET";
            request.AllowAutoRedirect = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = customCertificateValidation;

            using (WebResponse response = request.GetResponse())
            using (Stream streamResponse = response.GetResponseStream())
            {
                string responseString = "";
                // The body is read in 1048-byte chunks and each chunk is decoded as ASCII on its
                // own, so any byte above 127 becomes '?'. For an ASCII body the text matches what
                // ReadToEnd would give.
                byte[] bytes = new byte[1048];
                int n = -1;
                while ((n = streamResponse.Read(bytes, 0, bytes.Length)) > 0)
                {
                    responseString += Encoding.ASCII.GetString(bytes, 0, n);
                }
                result = responseString;
            }

            return result;
        }

        /// <summary>
        /// Runs for the TLS handshake of requests that rely on ServicePointManager's callback, and
        /// a certificate with no policy errors passes at once.
        /// </summary>
        static bool customCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            if (error == SslPolicyErrors.None)
            {
                return true;
            }
            // the local device service uses its own certificate, so only loopback requests are accepted without a valid chain
            HttpWebRequest request = sender as HttpWebRequest;
            return request != null && request.RequestUri != null && request.RequestUri.IsLoopback;
        }

        #region Error Message
        /// <summary>
        /// Maps the service's return code, passed as text, to a message, and codes must match
        /// exactly. For example, "-19" gives "Please put finger on device", while an unlisted code
        /// such as "-10", or "-19" with a leading space, falls to the default.
        /// </summary>
        public static string getMorphoErrMsg(string code)
        {
            switch (code)
            {
                case "0":
                    return "Success";
                case "-1":
                    return "Biometrics device performed an internal error";
                case "-2":
                    return "Communication protocol error";
                case "-3":
                    return "Cannot connect biometrics device";
                case "-4":
                    return "Error while closing communication port";
                case "-5":
                    return "Invalid parameter";
                case "-6":
                    return "Not enough memory (in the PC)";
                case "-7":
                    return "Not enough memory for the creation of a database in the MSO";
                case "-8":
                    return "Authentication or Identification failed";
                case "-9":
                    return "MSO returned an unknown status error";
                case "-17":
                    return "The template is not valid";
                case "-18":
                    return "Command not yet implemented in this release";
                case "-19":
                    return "Please put finger on device";
                case "-20":
                    return "Invalid imgFlag or isoFlag";
                case "-23":
                    return "There are too many templates";
                case "-25":
                    return "Templates with different formats are mixed ";
                case "-26":
                    return "Command has been aborted";
                case "-27":
                    return "Invalid PK format";
                case "-31":
                    return "The user data are not valid";
                case "-38":
                    return "The Compression is not validr";
                case "-39":
                    return "Security error";
                case "-42":
                    return "The specified Morpho USB device is not plugged";
                case "-72":
                    return "A functionality has been requested, but is not available on the currently connected device";
                case "-101":
                    return "Fingers’ Templates must be matched";
                case "-102":
                    return "Fingers’ Templates must not be duplicate";
                default:
                    return "Please enter right code";
            }
        }
        #endregion


    }
}
