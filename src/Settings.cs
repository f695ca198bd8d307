/*
 * Keeps a location string and a COM worker pointer. Disposing releases the worker reference once
 * and zeroes the pointer, so a second Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace SynoLio
{
	public partial class Settings : System.IDisposable
	{
		public void SetLocation(string location)
		{
			this.mLocation = location;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseWorker();
			}
		}

		private void ReleaseWorker()
		{
			if (this.mpWorker != IntPtr.Zero)
			{
				Marshal.Release(this.mpWorker);
				this.mpWorker = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		private string mLocation;

		private IntPtr mpWorker;
	}
}
