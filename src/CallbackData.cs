/*
 * Carries one native GUI callback into managed code: the message number, the Parameters block
 * shared with the running operation, and a snapshot of callback values. StoreCallbackData copies
 * those values from the native side into a Hashtable, and GetCallbackData then reads them by
 * CallbackDataType. SetCancelRequest sets the cancel flag on the shared Parameters, where the
 * operation that owns them can see it.
 */
using System;
using System.Runtime.InteropServices;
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

		public void SetCancelRequest()
		{
			// Locks on this object. SetCancelRequest is the only member here that takes the lock,
			// and a null Parameters makes the call do nothing.
			lock (this)
			{
				Parameters @params = this._params;
				if (@params != null)
				{
					@params.mbCancelReq = true;
				}
			}
		}

		public object GetCallbackData(CallbackDataType type)
		{
			// Keys are the enum's int value, boxed, to match how StoreCallbackData stores them; a
			// boxed enum key would not be equal to them, and a missing key or a dictionary not yet
			// filled gives null.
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

		/// <summary>
		/// Fills _callbackData with what the native side holds for this message, keyed by the int
		/// value of each CallbackDataType: a string, a uint or a byte[].
		/// </summary>
		internal unsafe void StoreCallbackData()
		{
			Hashtable data = new Hashtable();
			foreach (CallbackDataType type in Enum.GetValues(typeof(CallbackDataType)))
			{
				_t_property* pProperty = null;
				if (Library.VTLoGetCallbackData((uint)type, &pProperty) != 0 || pProperty == null)
				{
					continue;
				}
				if (pProperty->type == _t_property.PROPERTY_STRING)
				{
					data[(int)type] = new string((char*)pProperty->data);
				}
				else if (pProperty->type == _t_property.PROPERTY_BINARY)
				{
					byte[] bytes = new byte[pProperty->size];
					Marshal.Copy((IntPtr)pProperty->data, bytes, 0, bytes.Length);
					data[(int)type] = bytes;
				}
				else
				{
					data[(int)type] = pProperty->value;
				}
				Library.VTFreeProperty(pProperty);
			}
			this._callbackData = data;
		}

		public uint mdwMessage;

		public System.Collections.IDictionary _callbackData;

		public Parameters _params;
	}
}
