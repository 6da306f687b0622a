/*
 * Builds its button list as an interlock list, reads that list's current entry, and passes mode
 * changes to it, logging each step to the console callback.
 */
using Crestron.SimplSharp;
using SOLNOTEC.SDK.Model;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		// PUBLIC READONLY'S
		public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
		// PUBLIC FUNCTIONS
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base( owner,  device,  item,  number) { }
		/// <summary>
		/// Returns the interlock list type; Current and setMode act only when _list holds this
		/// type.
		/// </summary>
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"{getDevice().Name}] newList {item}:{number}");
			return new CPLLCSDKExtensionUIListInterlock(getOwner(), getDevice().coverType, 100, item, number);
		}
		/// <summary>
		/// The mode is always logged, but if _list is not an interlock list the call does nothing
		/// else.
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("mode interlock: " + getDevice().Name + " " + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
