/*
 * How a driver presents itself to the host: an extension or a device, with which parts, and the
 * licence ID and bundle that establishLicense hands to the licence.
 */
namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKDeviceSettings
    {
        public bool isTesting;
        public bool hasUi;
        public string licenseKey;
        public string licenseBundle;
        public bool isExtension;
        public bool isDevice;
        public bool hasActions;
        public bool hasEvents;
        public bool hasEnableDisable;
        public bool useSaveState;
        public bool promptPolling;
    }
}
