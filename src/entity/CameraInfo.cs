/*
 * Holds the camera identity, the EEPROM calibration counts, the sizes and the temperatures that
 * Toucan fills and serializes to JSON. Temperatures are kept as formatted text.
 */
namespace ToucanApi.entity
{
    class CameraInfo
    {
        public int camSerialNo { get; set; }
        public float camADCCal0 { get; set; }
        public float camDACCal0 { get; set; }
        public float camADCCal40 { get; set; }
        public float camDACCal40 { get; set; }
        public string pcbTemperature { get; set; }
        public string ccdCurrentTemperature { get; set; }
        public string ccdTargetTemperature { get; set; }
        public int xSize { get; set; }
        public int ySize { get; set; }
        public string camBuildDate { get; set; }
        public string camBuildCode { get; set; }
        public string camFPGAVer { get; set; }
        public string camMSPVer { get; set; }
    }
}
