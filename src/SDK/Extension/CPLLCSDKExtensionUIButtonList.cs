/*
 * A UI list of buttons that the owner makes reachable by the host under its item name, and the
 * interlock list, of whose entries one at a time is the current one.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
            owner.addEntity(item, this);
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>
        /// The current entry, empty until one is set.
        /// </summary>
        public string Current { get; private set; } = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number) { }

        public void setMode(string mode) { Current = mode; }
    }
}
