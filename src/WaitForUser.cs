/*
 * Runs native identification on a worker thread while OnUserVerified has a subscriber, and reports
 * each identified user back on the subscriber's dispatcher. Adding a handler calls Start, which
 * registers the GUI callback parameters, opens an authentication handle and starts VerifyLoop;
 * removing one calls Stop, which stops the native wait and joins the worker. OnGuiEvent handlers
 * are only stored and never start or stop anything. Errors from starting and from the loop are
 * kept in mpLastVerifyError rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace SynoLio        
{
	public partial class WaitForUser : IDisposable
    {
        public Exception mpLastVerifyError = null;

    	public GuiEventDelegate     mpGuiDelegate = null;
        public event GuiEventDelegate OnGuiEvent
        {
            add
            {
                // Only records the handler; it is reached through the delegate that Start puts in
                // the callback parameters.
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
        public event UserReadyDelegate OnUserVerified
        {
            add
            {
                mpUserReadyDelegate = (UserReadyDelegate)UserReadyDelegate.Combine(mpUserReadyDelegate, value);

                // Later adds start nothing new while mAuthHandle is set.
                Start();
            }
            remove
            {
                // Any removal stops identification, even when other handlers remain, and Stop
                // blocks until the worker has exited.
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
        /// <summary>
        /// Non-null only while identification runs; Start and Stop both key off it.
        /// </summary>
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
        /// Starts identification unless it runs already; a failure to start is kept in
        /// mpLastVerifyError.
        /// </summary>
        unsafe void Start()
        {
            if (mAuthHandle != null)
            {
                return;
            }
            Parameters parameters = new Parameters();
            parameters._dispatch = Dispatcher.CurrentDispatcher;
            parameters._delegate = new GuiEventDelegate(raise_OnGuiEvent);
            parameters._delegateUser = new UserReadyDelegate(raise_OnUserVerified);
            parameters._object = this;
            mpLastVerifyError = null;
            try
            {
                GCHandle gch = ModuleGlobals.RegisterGuiCallback(parameters);
                void* AuthHandle = null;
                // On a nonzero status the callback handle is freed here, because VerifyLoop, which
                // frees it otherwise, is never started.
                uint r = Library.VTStartAuthentication(null, 0, &AuthHandle);
                if (r != 0)
                {
                    gch.Free();
                    ModuleGlobals.RaiseErrorCode(r);
                }
                parameters.mOperationHandle = AuthHandle;
                mThread = new Thread(() => VerifyLoop(parameters, gch));
                mThread.Start();
                // Set only after the thread starts, so a failed start leaves it null and a later
                // subscription can retry.
                mAuthHandle = AuthHandle;
            }
            catch (Exception e)
            {
                mpLastVerifyError = e;
            }
        }

        /// <summary>
        /// Raises OnUserVerified through the dispatcher for each identified user until the native
        /// wait fails or is stopped; that error is kept in mpLastVerifyError.
        /// </summary>
        unsafe void VerifyLoop(Parameters parameters, GCHandle gch)
        {
            try
            {
                while (true)
                {
                    _t_userId userId = new _t_userId();
                    uint dwHandle = 0;
                    // Each wait yields one identified user; a nonzero status goes to
                    // RaiseErrorCode, and the loop ends only through the catch.
                    uint r = Library.VTAuthenticationWait(parameters.mOperationHandle, &userId, &dwHandle);
                    if (r != 0)
                    {
                        ModuleGlobals.RaiseErrorCode(r);
                    }
                    // The extra handle from the wait is closed at once; only the name and domain
                    // are kept.
                    Library.VTCloseHandle(dwHandle);
                    QlClr.UserId identity = new QlClr.UserId(new string(userId.userName), new string(userId.domainName));
                    // Verify runs on this worker, but OnUserVerified handlers run later on the
                    // dispatcher captured in Start through BeginInvoke, so the loop does not wait
                    // for them.
                    parameters._dispatch.BeginInvoke(DispatcherPriority.Normal, parameters._delegateUser, new User(identity.Verify()));
                }
            }
            catch (Exception e)
            {
                mpLastVerifyError = e;
            }
            finally
            {
                gch.Free();
            }
        }

        unsafe void Stop()
        {
            // Copying the field first lets the null test and the stop call use the same value.
            void* AuthHandle = mAuthHandle;
            if (AuthHandle != null)
            {
                Library.VTStopAuthentication(AuthHandle);
                mAuthHandle = null;
                // Waits for VerifyLoop to exit; mThread must still be set here, which is why
                // Terminate clears it only after Stop.
                mThread.Join();
            }
        }

        void Terminate()
        {
            Stop();
            if (mThread != null)
            {
                mThread = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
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
