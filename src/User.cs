/*
 * Wraps a QlClr.User and forwards finger, PBA finger, password, export, delete and OTP calls to
 * it, converting int indexes to uint. GUI event handlers are kept as one combined delegate in the
 * user's Parameters, while raise_OnGuiEvent fires whatever delegate the passed CallbackData's
 * Parameters hold. OtpImportToken reads the fields each module type needs from an info list,
 * builds the token with a TokenCreator bound to the user's passport, and then adds it to the user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using QlClr.Otp;
using QlClr;

namespace SynoLio
{
	public class User : System.IDisposable
	{
		public User(QlClr.User user)
		{
			this.mUser = user;
			this.mParameters = new Parameters();
		}

		private void ReleaseManaged()
		{
		}

		public void DeleteFinger(int index)
		{
			this.mUser.DeleteFinger((uint)index);
		}

		public void AddPBAFinger(int index)
		{
			this.mUser.AddPBAFinger((uint)index);
		}

		public void DeletePBAFinger(int index)
		{
			this.mUser.DeletePBAFinger((uint)index);
		}

		public void SetWindowsPassword(string pwd)
		{
			this.mUser.WindowsPassword = pwd;
		}

		public string GetWindowsPassword()
		{
			return this.mUser.WindowsPassword;
		}

		public void DeleteUser()
		{
			this.mUser.UserIdentity.Delete();
		}

		public System.Collections.ArrayList ListFingers()
		{
			ArrayList arrayList = new ArrayList();
			IEnumerator enumerator;
			// Any exception during enumeration is swallowed, so the caller gets the fingers read
			// so far, possibly none, instead of an error.
			try
			{
				enumerator = this.mUser.EnrolledFingers.GetEnumerator();
				while (enumerator.MoveNext())
				{
					uint num = (uint)enumerator.Current;
					// The uint is cast to int unchecked, so an index above int.MaxValue would come
					// back negative.
					arrayList.Add((int)num);
				}
			}
			catch (Exception)
			{
			}
			return arrayList;
		}

		public System.Collections.ArrayList ListPBAFingers()
		{
			ArrayList arrayList = new ArrayList();
			IEnumerator enumerator;
			try
			{
				enumerator = this.mUser.EnrolledPBAFingers.GetEnumerator();
				while (enumerator.MoveNext())
				{
					uint num = (uint)enumerator.Current;
					arrayList.Add((int)num);
				}
			}
			catch (Exception)
			{
			}
			return arrayList;
		}

		public byte[] ExportUser(string password)
		{
			return this.mUser.ExportUser(password);
		}

		public event GuiEventDelegate OnGuiEvent
		{
			add
			{
				// Each add replaces the stored dispatcher with the current thread's dispatcher, so
				// the last subscriber's thread wins. Remove leaves the dispatcher unchanged.
				this.mParameters._dispatch = Dispatcher.CurrentDispatcher;
				this.mParameters._delegate = System.Delegate.Combine(this.mParameters._delegate, value);
			}

			remove
			{
				this.mParameters._delegate = System.Delegate.Remove(this.mParameters._delegate, value);
			}
		}

		public void raise_OnGuiEvent(CallbackData pCallbackData)
		{
			Parameters @params = pCallbackData._params;
			// Uses the Parameters carried by the CallbackData, not this user's own, and invokes on
			// the calling thread without the stored dispatcher. With no handlers attached, nothing
			// happens.
			if (@params != null
		  && @params._delegate != null)
			{
				((GuiEventDelegate)pCallbackData._params._delegate).Invoke(pCallbackData);
			}
		}

		public System.Collections.Generic.List<QlClr.Otp.Token> OtpListTokens(QlClr.Otp.ModuleFilter filter)
		{
			if (filter == null)
			{
				// A null filter is replaced with one built from ANY for both type fields and true
				// for both flags.
				filter = new QlClr.Otp.ModuleFilter(QlClr.Otp.ModuleType.ANY, QlClr.Otp.ModuleStorageType.ANY, true, true);
			}
			return QlClr.Otp.Token.FilterTokens(this.mUser.OtpTokens, filter);
		}

		public QlClr.Otp.Token OtpImportToken(QlClr.Otp.Module module, string name, System.Collections.ArrayList info)
		{
			TokenCreator tokenCreator = new TokenCreator(this.mUser.GetPassport());
			QlClr.Otp.Token token = null;
			if (module.Type == (QlClr.Otp.ModuleType)1)
			{
				// The PIN and seed flags come only from whether each entry is present, whatever
				// its value. The client key and next code pass through as strings and are null
				// when absent.
				bool assignPin = ModuleGlobals.FindInfo(info, VTOtpImportInfoType.IMPORT_INFO_RSA_PIN) != null;
				string clientKey = (string)ModuleGlobals.FindInfo(info, VTOtpImportInfoType.IMPORT_INFO_RSA_CLIENTKEY);
				string nextCode = (string)ModuleGlobals.FindInfo(info, VTOtpImportInfoType.IMPORT_INFO_RSA_NEXTCODE);
				bool extractKey = ModuleGlobals.FindInfo(info, VTOtpImportInfoType.IMPORT_INFO_RSA_SEED) != null;
				token = tokenCreator.ImportRsaSecurid(module, name, assignPin, clientKey, nextCode, "", extractKey);
			}
			else if (module.Type == (QlClr.Otp.ModuleType)2)
			{
				string seed = (string)ModuleGlobals.FindInfo(info, VTOtpImportInfoType.IMPORT_INFO_HOTP_ALGO);
				// The counter is read from the first eight bytes of the byte[] entry in machine
				// byte order. A missing entry, or one shorter than eight bytes, makes BitConverter
				// throw.
				ulong counter = BitConverter.ToUInt64((byte[])ModuleGlobals.FindInfo(info, VTOtpImportInfoType.IMPORT_INFO_HOTP_COUNTER), 0);
				token = tokenCreator.ImportOath(module, name, seed, counter);
			}
			else if (module.Type == (QlClr.Otp.ModuleType)3)
			{
				token = tokenCreator.ImportVip(module, name);
			}
			else
			{
				ModuleGlobals.RaiseError(19U);
			}
			this.mUser.AddOtpToken(token);
			return token;
		}

		public void OtpDeleteToken(QlClr.Otp.Token token)
		{
			this.mUser.DeleteOtpToken(token);
		}

		private void ReleaseUnmanaged()
		{
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.ReleaseManaged();
			}
			else
			{
				this.ReleaseUnmanaged();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		private Parameters mParameters;

		private QlClr.User mUser;
	}
}
