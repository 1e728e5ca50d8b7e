/*
 * Runs the biometric commands of the signing listener end to end. A class fixture starts the
 * listener on port 18740 and a second TCP server on port 15000 once, for all tests in the class.
 * Before posting an XML request, each test points one of three environment variables at a
 * generated PGM image. The variables are saved when a test object is built, cleared in its
 * constructor and restored in Dispose, so device presence never carries over between tests.
 * Dispose also deletes the temp image folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

namespace CASH.Tests
{
    public class BioServers : IDisposable
    {
        public readonly SigningSolution.XListener Listener = new SigningSolution.XListener("http://127.0.0.1:18740/");
        public readonly System.Net.Sockets.TcpListener Morpho = global::Morpho.Program.Start(15000, null);
        public BioServers() { Listener.StartListen(); }
        /// <summary>
        /// Runs once, after every test in the class, because xUnit makes a single BioServers for
        /// the class.
        /// </summary>
        public void Dispose() { Listener.StopListen(); Morpho.Stop(); }
    }

    public class BioTests : IClassFixture<BioServers>, IDisposable
    {
        /// <summary>
        /// Vars, Names and saved are index-aligned, so entry i of each describes the same device.
        /// The loop of 3 in Dispose relies on there being exactly three.
        /// </summary>
        static readonly string[] Vars = { "MFS100_IMAGE", "MORPHO_IMAGE", "FM220_IMAGE" };
        static readonly string[] Names = { "Mantra_MFS_100", "Safran_Morpho_1300_E2", "Startek_Eng_Inc_FM_220" };
        readonly string[] saved = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bio-" + Guid.NewGuid())).FullName;

        public BioTests(BioServers s)
        {
            // Clearing all three first means a device counts as connected only when the test
            // itself sets its variable.
            foreach (string v in Vars) Environment.SetEnvironmentVariable(v, null);
        }

        public void Dispose()
        {
            for (int i = 0; i < 3; i++) Environment.SetEnvironmentVariable(Vars[i], saved[i]);
            Directory.Delete(dir, true);
        }

        // A 64x80 binary PGM whose ridge pattern follows seed and whose contrast is range.
        string Image(string name, int seed, int range)
        {
            // Pixel i sits at x = i % 64 and y = i / 64, and its value is (x*seed + y*y) % 256
            // scaled by range/256 in integer arithmetic. For example, seed 3, range 255 and i = 65
            // give (3 + 1) * 255 / 256 = 3. Range 0 makes every pixel 0, which is the flat image
            // the low-quality case uses.
            byte[] px = Enumerable.Range(0, 64 * 80).Select(i => (byte)((i % 64 * seed + i / 64 * (i / 64)) % 256 * range / 256)).ToArray();
            string path = Path.Combine(dir, name + ".pgm");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("P5\n64 80\n255\n").Concat(px).ToArray());
            return path;
        }

        /// <summary>
        /// The key is what _Security.EncryptString returns for the local time formatted to the
        /// hour, shifted by hours, so hours = -3 yields a key three hours old. The data travels as
        /// base64 of its ASCII bytes.
        /// </summary>
        static string Post(string command, string data, int hours = 0)
        {
            // the program's own _Security (VendorServer links a copy of it too)
            object key = typeof(SigningSolution.XListener).Assembly.GetType("API.Utility._Security").GetMethod("EncryptString")
                .Invoke(null, new object[] { DateTime.Now.AddHours(hours).ToString("dd-MM-yyyy HH") });
            string xml = new XElement("request", new XElement("command", command), new XElement("ts", "1"), new XElement("txn", "1"),
                new XElement("key", key), new XElement("data", Convert.ToBase64String(Encoding.ASCII.GetBytes(data)))).ToString();
            return Portal.Post(18740, xml);
        }

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, true, false)]
        public void GetBioDevicesListsTheConnectedDevices(bool mantra, bool morpho, bool startek)
        {
            bool[] on = { mantra, morpho, startek };
            for (int i = 0; i < 3; i++) if (on[i]) Environment.SetEnvironmentVariable(Vars[i], Image("serial-" + i, 3, 255));
            var list = new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(Post("getbiodevices", "list"));
            // The expected order follows Vars. For (true, false, true) it is Names[0] serial-0
            // then Names[2] serial-2, so the serial number must come from the image file name.
            Assert.Equal(Enumerable.Range(0, 3).Where(i => on[i]).Select(i => Names[i] + " serial-" + i), list.Select(d => d["name"] + " " + d["sn"]));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void BioScanAnswersTemplateAndQualityFromTheImage(int device)
        {
            var json = new JavaScriptSerializer();
            Environment.SetEnvironmentVariable(Vars[device], Image("finger-a", 3, 255));
            // Two scans of the same device with different seed and contrast must differ in
            // template, score and quality, so the answers cannot be fixed values.
            var a = json.Deserialize<Dictionary<string, string>>(Post("bioscan", Names[device]));
            Environment.SetEnvironmentVariable(Vars[device], Image("finger-b", 5, 120));
            var b = json.Deserialize<Dictionary<string, string>>(Post("bioscan", Names[device]));
            byte[] iso = Convert.FromBase64String(a["BioData"]);
            // The template is checked as a binary record: an 8-byte ASCII header, width 64 and
            // height 80 as big-endian 16-bit values in bytes 14 to 17, and the record's total
            // length as a big-endian 16-bit value in bytes 10 and 11.
            Assert.Equal("FMR\0 20\0", Encoding.ASCII.GetString(iso, 0, 8));
            Assert.Equal(new byte[] { 0, 64, 0, 80 }, iso.Skip(14).Take(4));
            Assert.Equal(iso.Length, iso[10] * 256 + iso[11]);
            Assert.NotEqual(a["BioData"], b["BioData"]);
            Assert.NotEqual(a["QualityScore"], b["QualityScore"]);
            Assert.NotEqual(a["Quality"], b["Quality"]);
        }

        [Theory]
        [InlineData("Mantra_MFS_100", 0, -1, "No device connected")]
        [InlineData("Safran_Morpho_1300_E2", 0, -1, "Device not connected to PC")]
        [InlineData("Startek_Eng_Inc_FM_220", 0, -1, "Fingerprint device not connected to your PC")]
        [InlineData("Mantra_MFS_100", 0, 0, "Capture timeout: finger quality too low")]
        [InlineData("Nikon_D90", 0, -1, "Unknown device: Nikon_D90")]
        [InlineData("Mantra_MFS_100", -3, 255, "Invalid key value")]
        public void BioErrorsAnswerTheirMessages(string device, int hours, int range, string message)
        {
            // A negative range leaves the variable unset, so the device reads as absent. Range 0
            // gives the all-zero image, and the hours = -3 row makes Post send a stale key.
            if (range >= 0) Environment.SetEnvironmentVariable(Vars[0], Image("finger", 3, range));
            Assert.Contains(message, Post("bioscan", device, hours));
        }
    }
}
