/*
 * Wraps a button list whose list is an interlock list, exposing its current value and mode changes
 * and logging list creation and mode changes to the console callback.
 */
using System.Collections.Generic;


using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Constant;

using SOLNOTEC.BaseClass;
namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
 		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner,SOLNOTECListButtonsDevice device, string item, int number = 10) 
             : base(owner, device, item, number)
        {}   
		
		/// <summary>
		/// Overrides the base factory so _list holds an interlock list, which Current and setMode
		/// cast to.
		/// </summary>
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) 
		{
			onConsole?.Invoke(string.Format("{0}-{1}-{2} List added",beh().Name,item,number));
			return new CPLLCSDKExtensionUIListInterlock(eqd(),eqe().coverType,100,item,number);
		}

		public string Current
		{
			get
			{
				// Empty, not null, when _list is missing or not an interlock list.
				return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
			}			
		}

		/// <summary>
		/// Logs first, then skips the change silently if _list is not an interlock list.
		/// </summary>
		public void setMode(string mode) 
		{
			onConsole?.Invoke($"Changing {beh().Name} mode to {mode}");
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
