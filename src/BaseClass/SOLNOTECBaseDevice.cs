/*
 * The device a driver presents to the host: who makes it and whether it is available.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string URL { get; set; }
        public volatile bool isAvailable;
    }
}
