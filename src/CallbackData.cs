using System.Windows;
using System.Windows.Threading;
using System.Collections;
using System.Security;

namespace SynoLio
{
	public class CallbackData
	{
		public CallbackData(uint dwMessage, Parameters @params)
		{
			this.mdwMessage = dwMessage;
			this._params = @params;
		}

		/// <summary>
		/// This only raises the flag; the running operation has to poll mbCancelReq. The lock is on
		/// this CallbackData, so two instances that share one Parameters do not exclude each other.
		/// </summary>
		public void SetCancelRequest()
		{
			lock (this)
			{
				Parameters @params = this._params;
				if (@params != null)
				{
					@params.mbCancelReq = true;
				}
			}
		}

		/// <summary>
		/// Returns null when no dictionary is attached or the key is absent. Lookup uses the enum's
		/// int value, so entries keyed by the boxed enum itself are not found.
		/// </summary>
		public object GetCallbackData(CallbackDataType type)
		{
			object key = (int)type;
			IDictionary dictionary = this._callbackData;
			object result;
			if (dictionary != null
		   && dictionary.Contains(key))
			{
				result = this._callbackData[key];
			}
			else
			{
				result = null;
			}
			return result;
		}

		public uint mdwMessage;

		public System.Collections.IDictionary _callbackData;

		public Parameters _params;
	}
}
