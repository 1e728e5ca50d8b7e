/*
 * Probes fingerprint scanners from three device libraries and captures one fingerprint, returning
 * the results as JSON. GetList connects to each model in a fixed order and lists the ones that
 * answer, with the serial number each reports. CaptureBio takes one of those names, connects,
 * scans and turns the reported quality into a numeric score plus a label from Levels. On failure
 * CaptureBio returns the device's message text instead of JSON.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PKISigning
{
    public class BioDevices
    {
        /// <summary>
        /// Ordered from best to worst; both quality mappings below index into it, so 0 is the best
        /// grade and 4 the worst.
        /// </summary>
        static readonly string[] Levels = { "Excellent", "Very Good", "Good", "Fair", "Poor" };

        public string GetList(string data)
        {
            List<Devices> list = new List<Devices>();
            Mantra_MFS_100.Device mantra = new Mantra_MFS_100.Device();
            // The serial number comes from the Connect result, so listing a device does not
            // require a scan.
            Mantra_MFS_100.Message m = mantra.Connect();
            if (m.IsSuccess)
            {
                list.Add(new Devices { name = "Mantra_MFS_100", sn = m.SerialNo });
            }
            // The connection is closed whether or not Connect succeeded.
            mantra.Disconnect();
            Safran_Morpho_1300_E2.Message s = new Safran_Morpho_1300_E2.Device().Connect();
            if (s.IsSuccess)
            {
                list.Add(new Devices { name = "Safran_Morpho_1300_E2", sn = s.SerialNo });
            }
            Startek_Eng_Inc_FM_220.Device startek = new Startek_Eng_Inc_FM_220.Device();
            Startek_Eng_Inc_FM_220.Message t = startek.Connect();
            if (t.IsSuccess)
            {
                list.Add(new Devices { name = "Startek_Eng_Inc_FM_220", sn = t.SerialNo });
            }
            startek.Disconnect();
            // With no device answering, the serialized result is an empty JSON array "[]".
            return new JavaScriptSerializer().Serialize(list);
        }

        // data: the device name as GetList lists it
        public string CaptureBio(string data)
        {
            BioDevicesData bio = new BioDevicesData();
            // Matching is exact and case-sensitive; only surrounding whitespace is ignored.
            switch (data.Trim())
            {
                case "Mantra_MFS_100":
                    Mantra_MFS_100.Device mantra = new Mantra_MFS_100.Device();
                    Mantra_MFS_100.BioData mb = new Mantra_MFS_100.BioData();
                    Mantra_MFS_100.Message m = mantra.Connect();
                    if (m.IsSuccess)
                    {
                        // m is overwritten by the scan result, so the check below covers a failed
                        // connect and a failed scan alike.
                        m = mantra.Scan(ref mb);
                    }
                    mantra.Disconnect();
                    if (!m.IsSuccess)
                    {
                        return m.Text;
                    }
                    bio.QualityScore = mb.Quality.ToString();
                    // A 0–100 quality score maps to a label by (100 − q) / 20 with integer
                    // division, e.g. 85 gives 0 (Excellent), 45 gives 2 (Good), and 0 gives 5,
                    // which is clamped to 4 (Poor).
                    bio.Quality = Levels[Math.Min(4, (100 - mb.Quality) / 20)];
                    bio.BioData = mb.Base64Data;
                    break;
                case "Safran_Morpho_1300_E2":
                    Safran_Morpho_1300_E2.Device morpho = new Safran_Morpho_1300_E2.Device();
                    Safran_Morpho_1300_E2.BioData sb = new Safran_Morpho_1300_E2.BioData();
                    Safran_Morpho_1300_E2.Message s = morpho.Connect();
                    if (s.IsSuccess)
                    {
                        s = morpho.Scan(ref sb);
                    }
                    if (!s.IsSuccess)
                    {
                        return s.Text;
                    }
                    bio.QualityScore = sb.NFIQ.ToString();
                    // NFIQ runs from 1 (best) to 5 (worst), so subtracting one gives the Levels
                    // index; any value outside 1–5 throws IndexOutOfRangeException, which nothing
                    // here catches.
                    bio.Quality = Levels[sb.NFIQ - 1];
                    bio.BioData = sb.Base64Data;
                    break;
                case "Startek_Eng_Inc_FM_220":
                    Startek_Eng_Inc_FM_220.Device startek = new Startek_Eng_Inc_FM_220.Device();
                    Startek_Eng_Inc_FM_220.BioData tb = new Startek_Eng_Inc_FM_220.BioData();
                    Startek_Eng_Inc_FM_220.Message t = startek.Connect();
                    if (t.IsSuccess)
                    {
                        t = startek.Scan(ref tb);
                    }
                    startek.Disconnect();
                    if (!t.IsSuccess)
                    {
                        return t.Text;
                    }
                    bio.QualityScore = tb.NFIQ.ToString();
                    bio.Quality = Levels[tb.NFIQ - 1];
                    bio.BioData = tb.Base64Data;
                    break;
                default:
                    // Unknown names get a plain text reply rather than JSON, just like device
                    // failures.
                    return "Unknown device: " + data;
            }
            return new JavaScriptSerializer().Serialize(bio);
        }
    }
}
