/*
 * A device that is shown as a list of buttons, with the cover type its list is drawn with.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Model
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType;
    }
}
