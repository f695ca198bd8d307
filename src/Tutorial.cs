/*
 * Runs the native tutorial on a worker thread while OnTutorGuiEvent has a subscriber. Subscribing
 * calls Start, which registers GUI callback parameters with ModuleGlobals, starts RunTutorial and
 * blocks until that thread holds a native handle or has failed. Removing a handler calls Stop,
 * which zeroes mTutorHandle and hands both the stop call and the join of the worker to a separate
 * thread, so the caller does not wait. Errors from either thread end up in mpLastTutorError
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace SynoLio        
{
	public partial class Tutorial : IDisposable
    {
        public Exception mpLastTutorError = null;

    	public GuiEventDelegate     mpGuiDelegate = null;
        public event GuiEventDelegate OnTutorGuiEvent
        {
            add
            {
                // Each add also calls Start, which returns at once while mTutorHandle is nonzero,
                // so later subscribers share the running tutorial.
                mpGuiDelegate = (GuiEventDelegate)GuiEventDelegate.Combine(mpGuiDelegate, value);

                Start();
            }
            remove
            {
                // Any removal stops the tutorial, even when other handlers stay subscribed.
                Stop();

                mpGuiDelegate = (GuiEventDelegate)GuiEventDelegate.Remove(mpGuiDelegate, value);
            }
        }

        public void raise_OnTutorGuiEvent(CallbackData pCallbackData)
        {
            if (mpGuiDelegate != null)
            {
                mpGuiDelegate(pCallbackData);
            }
        }


        Thread                      mThread = null;
        static Thread               mStopThread = null;
        uint                        mTutorHandle = 0;
        AutoResetEvent              mStartSyncEvent;

        public Tutorial()
        {
            mpLastTutorError = null;
            mTutorHandle = 0;
            mStartSyncEvent = new AutoResetEvent(false);
        }

        void DestroyManaged()
        {
            Terminate();
        }

        unsafe public static void StopRunning(object obj)
        {
            // Runs on mStopThread; parameters._object carries the Tutorial whose worker must be
            // joined.
            Parameters parameters = (Parameters)obj;
            GCHandle gch = GCHandle.Alloc(parameters);

            Tutorial pThis = (Tutorial)parameters._object;
            // The stop call comes before Join because the worker is blocked in VTLoTutorialWait on
            // this same handle.
            Library.VTLoStopTutorial((uint)parameters.mOperationHandle);
            pThis.mThread.Join();
            mStopThread = null;
            gch.Free();
        }


        /// <summary>
        /// Starts the tutorial unless it runs already, and returns once its thread holds the native
        /// handle or has failed to get one; errors are kept in mpLastTutorError.
        /// </summary>
        void Start()
        {
            if (mTutorHandle != 0)
            {
                return;
            }
            Parameters parameters = new Parameters();
            // Captures the dispatcher of the subscribing thread for the callback parameters.
            parameters._dispatch = Dispatcher.CurrentDispatcher;
            parameters._delegate = new GuiEventDelegate(raise_OnTutorGuiEvent);
            parameters._object = this;
            mpLastTutorError = null;
            GCHandle gch;
            try
            {
                // If registration fails no thread is started and mTutorHandle stays 0, so a later
                // subscription tries again.
                gch = ModuleGlobals.RegisterGuiCallback(parameters);
            }
            catch (Exception e)
            {
                mpLastTutorError = e;
                return;
            }
            mThread = new Thread(() => RunTutorial(parameters, gch));
            mThread.Start();
            // RunTutorial sets this event on its success path and, if starting fails, in its
            // finally block, so this wait ends either way.
            mStartSyncEvent.WaitOne();
        }

        unsafe void RunTutorial(Parameters parameters, GCHandle gch)
        {
            bool started = false;
            try
            {
                uint TutorHandle = 0;
                uint r = Library.VTLoStartTutorial(0, &TutorHandle);
                if (r != 0)
                {
                    ModuleGlobals.RaiseErrorCode(r);
                }
                // The handle is stored before the event is set, so it is visible to Stop once
                // Start returns.
                parameters.mOperationHandle = (void*)TutorHandle;
                mTutorHandle = TutorHandle;
                started = true;
                mStartSyncEvent.Set();
                // Blocks this worker until the tutorial ends or StopRunning calls
                // VTLoStopTutorial.
                r = Library.VTLoTutorialWait(TutorHandle, 1);
                if (r != 0)
                {
                    ModuleGlobals.RaiseErrorCode(r);
                }
            }
            catch (Exception e)
            {
                mpLastTutorError = e;
            }
            finally
            {
                // started becomes true only right before the event is set on success, so the event
                // is set once per run.
                if (!started)
                {
                    mStartSyncEvent.Set();
                }
                // Frees the callback registration made in Start whether the run succeeded or
                // failed.
                gch.Free();
            }
        }

        void DestroyUnmanaged()
        {
            Terminate();
        }

        unsafe void Stop()
        {
            if (mTutorHandle != 0)
            {
                // The stop thread needs no GUI delegate; only the handle and this object are
                // passed.
                Parameters parameters = new Parameters();
                parameters._dispatch = Dispatcher.CurrentDispatcher;
                parameters._delegate = null;
                parameters._object = this;

                parameters.mOperationHandle = (void*)mTutorHandle;
                // The handle is zeroed before the stop thread starts so a second Stop call does not
                // start a second stop thread.
                mTutorHandle = 0;
                mStopThread = new Thread(new ParameterizedThreadStart(Tutorial.StopRunning));
                mStopThread.Start(parameters);
            }
        }

        void Terminate()
        {
            // mThread is kept: the stop thread joins it.
            Stop();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Free your managed resources here
                Terminate();
                // Closed right after Terminate, which only starts the stop thread and does not
                // wait for it.
                mStartSyncEvent.Close();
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
