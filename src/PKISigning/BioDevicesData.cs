/*
 * Plain string holders for a device's name and serial, and for captured bio data with its quality.
 */
namespace PKISigning
{
    public class Devices
    {
        public string name { get; set; }
        public string sn { get; set; }
    }

    public class BioDevicesData
    {
        public string QualityScore { get; set; }
        public string Quality { get; set; }
        public string BioData { get; set; }
    }
}
