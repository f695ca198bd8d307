using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace SynoLio        
{
	public partial class WaitForUser : IDisposable
    {
        public Exception mpLastVerifyError = null;

    	public GuiEventDelegate     mpGuiDelegate = null;
        /// <summary>
        /// Adding or removing GUI handlers does not start or stop verification; only OnUserVerified
        /// does.
        /// </summary>
        public event GuiEventDelegate OnGuiEvent
        {
            add
            {
                mpGuiDelegate = (GuiEventDelegate)GuiEventDelegate.Combine(mpGuiDelegate, value);
            }
            remove
            {
                mpGuiDelegate = (GuiEventDelegate)GuiEventDelegate.Remove(mpGuiDelegate, value);
            }
        }

        public void raise_OnGuiEvent(CallbackData pCallbackData)
        {
            if (mpGuiDelegate != null)
            {
                mpGuiDelegate(pCallbackData);
            }
        }


        public UserReadyDelegate    mpUserReadyDelegate = null;
        /// <summary>
        /// Every add starts verification and every remove stops it before the handler is detached,
        /// so handler count drives the worker.
        /// </summary>
        public event UserReadyDelegate OnUserVerified
        {
            add
            {
                mpUserReadyDelegate = (UserReadyDelegate)UserReadyDelegate.Combine(mpUserReadyDelegate, value);

                Start();
            }
            remove
            {
                Stop();

                mpUserReadyDelegate = (UserReadyDelegate)UserReadyDelegate.Remove(mpUserReadyDelegate, value);
            }
        }

        public void raise_OnUserVerified(User pUser)
        {
            if (mpUserReadyDelegate != null)
            {
                mpUserReadyDelegate(pUser);
            }
        }


        Thread                      mThread = null;
        unsafe void*                mAuthHandle = null;


        public WaitForUser()
        {
        }

        void DestroyManaged()
        {
            Terminate();
        }

	    void DestroyUnmanaged()
        {
            Terminate();
        }

        /// <summary>
        /// The handle is cleared before Join so a repeated Stop is a no-op; Join blocks the caller
        /// until the worker returns.
        /// </summary>
        unsafe void Stop()
        {
            void* AuthHandle = mAuthHandle;
            if (AuthHandle != null)
            {
                Library.VTStopAuthentication(AuthHandle);
                mAuthHandle = null;
                mThread.Join();
            }
        }

        /// <summary>
        /// Stop runs first so the worker has been joined before the thread reference is dropped.
        /// </summary>
        void Terminate()
        {
            Stop();
            if (mThread != null)
            {
                mThread = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool p_D)
        {
            if (p_D)
            {
                // Free your managed resources here
                Terminate();
            }
            else
            {
                // Free your unmanaged resources here
                DestroyUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);    // tell the garbage collector not to call the finalizer
        }        
	}
}
