/*
 * Keeps process-wide state and helpers for a module that mixes native and managed code: platform
 * calls into the CRT, kernel32, advapi32, ole32 and oleaut32, reference-counted handles for COM
 * interfaces and BSTR blocks, and load and unload bookkeeping. LoadNativeModule raises
 * ModuleRefCount and InitializeModule hooks OnAppDomainUnload; on unload, the decrement that
 * reaches zero runs the exit list through _app_exit_callback, and FinalizeModuleUnload then resets
 * the flags and progress states. RegisterGuiCallback gives GuiCallbackFunc to the native engine
 * with a GCHandle of a Parameters object as context. GuiCallbackFunc then throttles each engine
 * message and forwards it to the interface dispatcher. Elevate fills ElevatedWorker through the
 * COM elevation moniker, and the error helpers turn small codes into COMException HRESULTs and
 * back again.
 */
#nullable disable
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using SynoLio;

internal partial class ModuleGlobals
{   [FixedAddressValueType] internal static Progress.State CurrentProgressState;
    /// <summary>
    /// Reset to false by FinalizeModuleUnload through ClearShutdownPending.
    /// </summary>
    [FixedAddressValueType] internal static bool ShutdownPending;
    [FixedAddressValueType] internal static Progress.State WorkerProgressState;
    [FixedAddressValueType] internal static Progress.State ExitProgressState;
    /// <summary>
    /// The first OnAppDomainUnload sets this to 1 with Interlocked.Exchange, so any later unload
    /// event skips the exit work; FinalizeModuleUnload puts it back to 0.
    /// </summary>
    [FixedAddressValueType] internal static int ExitGuard;
    /// <summary>
    /// 1 while the DomainUnload handler added by InitializeModule is meant to act;
    /// OnAppDomainUnload does nothing while it is 0.
    /// </summary>
    [FixedAddressValueType] internal static int ExitHookRegistered;
    [FixedAddressValueType] internal static Progress.State ShutdownProgressState;
    /// <summary>
    /// Set to 0 by _app_exit_callback whenever it takes the list.
    /// </summary>
    [FixedAddressValueType] internal static UInt64 __exit_list_size_app_domain;
    /// <summary>
    /// This field and __onexitend_app_domain bound an array of function pointers;
    /// _app_exit_callback clears both and then calls the entries from the end back to the start,
    /// skipping null ones.
    /// </summary>
    [FixedAddressValueType] internal static unsafe delegate*<void>* __onexitbegin_app_domain;
    [FixedAddressValueType] internal static unsafe delegate*<void>* __onexitend_app_domain;
    [FixedAddressValueType] internal static OpaqueLongBlock ModuleContext;
    /// <summary>
    /// One count per LoadNativeModule. The decrement that brings it to 0, in OnAppDomainUnload or
    /// ReleaseFailedLoad, is the one that runs FinalizeModuleUnload.
    /// </summary>
    [FixedAddressValueType] internal static int ModuleRefCount;
    /// <summary>
    /// Cleared by OnNativeExit; while it is false in the default domain, IsNativeExitPending
    /// returns true.
    /// </summary>
    [FixedAddressValueType] internal static bool ExitCallbackRegistered;
    /// <summary>
    /// Set by InitializeModule and cleared by both OnNativeExit and FinalizeModuleUnload.
    /// </summary>
    [FixedAddressValueType] internal static bool ManagedModuleLoaded;
    /// <summary>
    /// While true, OnNativeExit calls _cexit and then clears it, so a second exit skips _cexit.
    /// </summary>
    [FixedAddressValueType] internal static bool CrtInitialized;
    [FixedAddressValueType] internal static __enative_startup_state __native_startup_state;
    // uint.MaxValue while no reason is known.
    [FixedAddressValueType] internal static uint __native_dllmain_reason=uint.MaxValue;
    /// <summary>
    /// Any value other than uint.MaxValue makes IsNativeRuntimeUnloading return true, whatever the
    /// DllMain reason is.
    /// </summary>
    [FixedAddressValueType] internal static uint __native_vcclrit_reason=uint.MaxValue;
    // The elevated settings worker, kept for the rest of the process once Elevate obtains it.
    [FixedAddressValueType] internal static SettingsWorkerHandle ElevatedWorker;

    /// <summary>
    /// Memory from AllocateMemory (CRT malloc) is given back through delete, which is bound to CRT
    /// free.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint="malloc", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocateMemory(UInt64 p0);
    [DllImport("kernel32.dll", EntryPoint="LocalFree", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* LocalFree(void* p0);
    [DllImport("kernel32.dll", EntryPoint="GetCurrentProcessId", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern uint GetCurrentProcessId();
    [DllImport("msvcrt.dll", EntryPoint="__CxxQueryExceptionSize", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern int __CxxQueryExceptionSize();
    [DllImport("msvcrt.dll", EntryPoint="__CxxDetectRethrow", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxDetectRethrow(void* p0);
    [DllImport("kernel32.dll", EntryPoint="CloseHandle", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int CloseHandle(void* p0);
    [DllImport("msvcrt.dll", EntryPoint="wcscpy_s", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int wcscpy_s(char* p0, UInt64 p1, char* p2);
    [DllImport("msvcrt.dll", EntryPoint="_CxxThrowException", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)] [SuppressUnmanagedCodeSecurity]
    public static extern void _com_issue_error(int p0);
    [DllImport("msvcrt.dll", EntryPoint="__CxxUnregisterExceptionObject", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);
    /// <summary>
    /// Bound to CRT free, not to a C++ operator delete, so it takes malloc blocks such as those
    /// from AllocateMemory.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint="free", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* p0);
    [DllImport("msvcrt.dll", EntryPoint="__CxxExceptionFilter", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);
    [DllImport("msvcrt.dll", EntryPoint="memset", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memset(void* p0, int p1, UInt64 p2);
    [DllImport("kernel32.dll", EntryPoint="GetVersionExW", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe Int32 GetVersionExW(_OSVERSIONINFOW* p0);
    [DllImport("kernel32.dll", EntryPoint="OpenProcess", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* OpenProcess(UInt32 p0, Int32 p1, UInt32 p2);
    [DllImport("user32.dll", EntryPoint="GetDesktopWindow", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HWND__* GetDesktopWindow();
    [DllImport("msvcrt.dll", EntryPoint="__CxxRegisterExceptionObject", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);
    [DllImport("kernel32.dll", EntryPoint="GetTickCount", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern uint GetTickCount();
    [DllImport("ole32.dll", EntryPoint="CoGetObject", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe Int32 CoGetObject(char* p0, tagBIND_OPTS* p1, _GUID* p2, void** p3);
    [DllImport("advapi32.dll", EntryPoint="GetTokenInformation", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe Int32 GetTokenInformation(void* p0, _TOKEN_INFORMATION_CLASS p1, void* p2, UInt32 p3, UInt32* p4);
    [DllImport("advapi32.dll", EntryPoint="OpenProcessToken", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe Int32 OpenProcessToken(void* p0, uint p1, void** p2);
    [DllImport("msvcrt.dll", EntryPoint="memcpy", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memcpy(void* p0, void* p1, UInt64 p2);
    [DllImport("kernel32.dll", EntryPoint="Sleep", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(UInt32 p0);
    [DllImport("oleaut32.dll", EntryPoint="SysFreeString", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void SysFreeString(char* p0);
    [DllImport("kernel32.dll", EntryPoint="LocalAlloc", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* LocalAlloc(UInt32 p0, UInt64 p1);
    [DllImport("kernel32.dll", EntryPoint="lstrlenW", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int lstrlenW(char* p0);
    [DllImport("kernel32.dll", EntryPoint="FormatMessageW", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint FormatMessageW(UInt32 p0, void* p1, UInt32 p2, UInt32 p3, char* p4, UInt32 p5, sbyte** p6);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void _com_issue_errorex(Int32 p0, IUnknown* p1, _GUID* p2);
    [DllImport("oleaut32.dll", EntryPoint="SysAllocString", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* SysAllocString(char* p0);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();
    [DllImport("msvcrt.dll", EntryPoint="_amsg_exit", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)] [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();
    [DllImport("msvcrt.dll", EntryPoint="_cexit", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();
    [DllImport("msvcrt.dll", EntryPoint="terminate", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();
    [DllImport("msvcrt.dll", EntryPoint="__FrameUnwindFilter", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);
    [DllImport("msvcrt.dll", EntryPoint="_encode_pointer", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encode_pointer(void* p0);
    [DllImport("msvcrt.dll", EntryPoint="_decode_pointer", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _decode_pointer(void* p0);
    [DllImport("msvcrt.dll", EntryPoint="_encoded_null", SetLastError=true, CallingConvention=CallingConvention.Cdecl)] [MethodImpl(MethodImplOptions.Unmanaged)] [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encoded_null();

    /// <summary>
    /// Gives a _t_data block back to CRT free; a null pointer is skipped.
    /// </summary>
    internal static unsafe void DeleteTData(_t_data* pData)
    {   if (pData != null)
        {   delete(pData);
        }
    }

    /// <summary>
    /// The handle is read from the first 8 bytes of the struct, and a value of 0 means nothing to
    /// close.
    /// </summary>
    internal static unsafe void CloseAutoHandle(SimpleAutoHANDLE* p)
    {   UInt64 s=(UInt64)(*(long*)p);
        if (s != 0ul)
        {   Library.CloseHandle((void*)s);
        }
    }

    /// <summary>
    /// Called by the native engine with the context from RegisterGuiCallback. Returns 0 once for
    /// each cancel request, clearing mbCancelReq, and returns 1 in all other cases.
    /// </summary>
    internal static unsafe int GuiCallbackFunc(void* pContext, UInt32 dwMessage)
    {   Parameters p=(Parameters)GCHandle.FromIntPtr(new IntPtr(pContext)).Target;
        CallbackData callbackData=null;
        DispatcherOperation operation=null;
        Int32 elapsed=0;
        // Holding the lock on p for the rest of the call makes callbacks for the same Parameters
        // run one at a time, so the throttle fields are read and written consistently.
        using (new msclr.@lock(p))
        {   if (p.mbCancelReq)
            {   p.mbCancelReq = false;
                // No callback data is built and nothing is dispatched for the cancelled message.
                return 0;
            }
            // If CallbackData construction fails, callbackData stays null, and the interface
            // delegate is invoked with a null argument; if storing fails, it carries no data.
            try
            {   callbackData=new CallbackData(dwMessage, p);
                callbackData.StoreCallbackData(); // Store Callback Data
            }
            catch (Exception)
            {   // Ignore any exceptions that occur here; we'll just have to work without
            }
            // The throttle keeps progress messages at least 600 ms apart. Masking with
            // Int32.MaxValue keeps tick values non-negative. If the tick count wraps, elapsed goes
            // negative, the uint cast makes it huge, and no sleep happens. Example: last feedback
            // 10000, now 10250, so elapsed = 250 and the thread sleeps 350 ms.
            if ((dwMessage != (uint)CallbackType.VTLO_GUIMSG_IDLE)&&(p.mnLastFeedback != 0))
            {   elapsed = ((Environment.TickCount & Int32.MaxValue) - p.mnLastFeedback);
                // Only 0 to 599 ms since the last feedback causes a sleep; 600 ms or more, or a
                // wrapped negative value, goes straight on.
                if ((uint)elapsed <= 599u)
                {   Thread.Sleep((600 - elapsed));
                }
            }
            // BeginInvoke queues p._delegate on the dispatcher's thread and returns at once, with
            // callbackData possibly null. The operation is kept only so FINGER_ALREADY_EXISTS can
            // wait on it below.
            operation = p._dispatch.BeginInvoke(DispatcherPriority.Normal, p._delegate, callbackData);
            // VTLO_GUIMSG_PROCESSING_IMAGE returns early when no message has been recorded yet.
            // That skips both the feedback timestamp and the mdwLastMsg update, so mdwLastMsg stays 0.
            // The dispatch has already been queued by then.
            if (dwMessage == (uint)CallbackType.VTLO_GUIMSG_PROCESSING_IMAGE)
            {   if (p.mdwLastMsg == 0u)
                {   return 1;
                }
                // Timestamps are recorded for PROCESSING_IMAGE and for all messages except IDLE,
                // IMAGE_DATA, the verify, enroll and tutor start messages and TUTOR_STEP, so those
                // excluded messages never open a new 600 ms window for the message after them.
                p.mnLastFeedback = (Environment.TickCount & Int32.MaxValue);
            }
            else if (dwMessage != (uint)CallbackType.VTLO_GUIMSG_IDLE && dwMessage != (uint)CallbackType.VTLO_GUIMSG_IMAGE_DATA
                     && dwMessage != (uint)CallbackType.VTLO_GUIMSG_VERIFY_START && dwMessage != (uint)CallbackType.VTLO_GUIMSG_ENROLL_START
                     && dwMessage != (uint)CallbackType.VTLO_GUIMSG_TUTOR_START && dwMessage != (uint)CallbackType.VTLO_GUIMSG_TUTOR_STEP)
            {   p.mnLastFeedback = (Environment.TickCount & Int32.MaxValue);
            }
            // The PROCESSING_IMAGE check above reads this value on the next callback.
            p.mdwLastMsg = dwMessage;
            // VTLO_GUIMSG_FINGER_ALREADY_EXISTS blocks the engine thread until the interface has
            // handled the callback, and the lock on p is still held while it waits. The dispatched
            // delegate must therefore never lock p, or both threads deadlock.
            if (dwMessage == (uint)CallbackType.VTLO_GUIMSG_FINGER_ALREADY_EXISTS)
            {   operation.Wait();
            }
        }
        // The using block has released the lock on p by here, and also on both early returns.
        return 1;
    }

    /// <summary>
    /// Drops the COM reference but leaves the pointer in the slot, unlike DetachSettingsWorker,
    /// which also zeros it.
    /// </summary>
    internal static unsafe void ReleaseSettingsHandle(SettingsWorkerHandle* p)
    {   ReleaseInterface(p);
    }

    /// <summary>
    /// Releases any interface held, zeros the slot, then returns the slot's address typed as an
    /// interface out-pointer, so a COM call can write a new pointer into it, as Elevate does with
    /// CoGetObject.
    /// </summary>
    internal static unsafe SettingsWorkerLib.ISettingsWorker** DetachSettingsWorker(SettingsWorkerHandle* p)
    {   ReleaseInterface(p);
        *(long*)p = 0L;
        return (SettingsWorkerLib.ISettingsWorker**)p;
    }

    /// <summary>
    /// Linear search in which the first entry whose mType matches wins, so later duplicates are
    /// ignored. Each element must be an OtpImportData or the cast throws. With no match,
    /// RaiseErrorCode(14) throws a COMException with HRESULT 0x8004020E, so the final return null
    /// is not reached.
    /// </summary>
    internal static object FindInfo(ArrayList info, VTOtpImportInfoType type)
    {   IEnumerator enumerator=info.GetEnumerator();
        OtpImportData entry=null;
        try
        {   while (enumerator.MoveNext())
            {   entry=(OtpImportData)enumerator.Current;
                if (entry.mType==type)
                {   return entry.mValue;
                }
            }
        }
        finally
        {   IDisposable disposable=enumerator as IDisposable;
            if (disposable != null)
            {   disposable.Dispose();
            }
        }
        RaiseErrorCode(14u);
        return null;
    }

    /// <summary>
    /// Passes every argument straight to FormatMessageW and returns its character count.
    /// </summary>
    internal static unsafe uint FormatMessage(UInt32 dwFlags, void* lpSource, UInt32 dwMessageId, UInt32 dwLanguageId, char* lpBuffer, UInt32 nSize, sbyte** Arguments)
    {   return FormatMessageW(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
    }

    /// <summary>
    /// Allocates a 24-byte Data_t block with malloc and fills it through InitBstrData, which sets
    /// refCount to 1; the handle then owns that single reference.
    /// </summary>
    internal static unsafe BstrHandle* CreateBstr(BstrHandle* p, char* s)
    {   BstrHandle.Data_t* data;
        BstrHandle.Data_t* block=(BstrHandle.Data_t*)AllocateMemory(24ul);
        // done stays false if InitBstrData throws, and the finally then frees the block, so it is
        // not left allocated while the exception propagates.
        bool done=false;
        try
        {   if (block != null)
            {   data=InitBstrData(block, s); // Initialize data...
            }
            else
            {   data=null;
            }
            done=true;
        }
        finally
        {   if (!done)
            {   delete(block);
            }
        }
        *(BstrHandle.Data_t**)p=data;
        // data is stored into the handle before this check, so the handle is null whenever the
        // error is raised.
        if (data==null)
        {   _com_issue_error((-2147024882));
        }
        return p;
    }

    /// <summary>
    /// Drops the handle's one reference through FreeBstr.
    /// </summary>
    internal static unsafe void ReleaseBstr(BstrHandle* p)
    {   FreeBstr(p);
    }

    /// <summary>
    /// The shared block is freed only when its count reaches 0, but the handle is zeroed either
    /// way, so a second call on the same handle does nothing.
    /// </summary>
    internal static unsafe void FreeBstr(BstrHandle* p)
    {   UInt64 s=(UInt64)(*(long*)p);
        if (s != 0ul)
        {   ReleaseBstrReference(s);
            *(long*)p=0L;
        }
    }

    /// <summary>
    /// Adding 2147220992 (0x80040200) to hr cancels the base that RaiseErrorCode adds. The unsigned
    /// compare accepts only results 0 to 65023, so HRESULTs below the base wrap to large values and
    /// give 0. Examples: 0x8004020E gives 14, 0x80040000 gives 0, and 0 gives 0.
    /// </summary>
    internal static UInt16 HresultToErrorCode(int hr)
    {   int code=0;
        if (((UInt32)(hr+2147220992)<=65023u))
        {   code=(UInt16)(hr+2147220992);
        }
        else
        {   code=0;
        }
        return (UInt16)code;
    }

    /// <summary>
    /// Clears both strings, then frees the block itself only when bit 0 of s is set;
    /// ReleaseBstrReference passes 1.
    /// </summary>
    internal static unsafe void* ReleaseBstrData(BstrHandle.Data_t* p, UInt32 s)
    {   ClearBstrData(p);
        if ((s & 1u) != 0u)
        {   delete(p);
        }
        return p;
    }

    /// <summary>
    /// Stores pInterface and adds one reference, so the handle holds its own reference apart from
    /// the caller's; any pointer already in the slot is overwritten without a Release.
    /// </summary>
    internal static unsafe SettingsWorkerHandle* AttachSettingsWorker(SettingsWorkerHandle* p, SettingsWorkerLib.ISettingsWorker* pInterface)
    {   *(SettingsWorkerLib.ISettingsWorker**)p=pInterface;
        AddRefInterface(p);
        return p;
    }

    /// <summary>
    /// A null slot goes to _com_issue_error with an error HRESULT instead of being handed back as
    /// null.
    /// </summary>
    internal static unsafe SettingsWorkerLib.ISettingsWorker* GetSettingsWorker(SettingsWorkerHandle* p)
    {   if (*(SettingsWorkerLib.ISettingsWorker**)p==null)
        {   _com_issue_error((-2147467261));
        }
        return *(SettingsWorkerLib.ISettingsWorker**)p;
    }

    /// <summary>
    /// True when no DllMain reason has been recorded, when any vcclrit reason has been recorded, or
    /// when the DllMain reason is other than 0 or 1. Example: with __native_vcclrit_reason at
    /// uint.MaxValue, a reason of 0 or 1 gives false and 2 or 3 gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeRuntimeUnloading()
    {   if (__native_dllmain_reason == uint.MaxValue)
        {   return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue)
        {   return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    internal static unsafe int KeepCookieAlive(void* cookie)
    {   GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True in two cases: in the default app domain while no exit callback is registered, or once a
    /// DllMain reason is known while the managed module is not loaded and native startup is back at
    /// __uninitialized.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeExitPending()
    {   if ((IsDefaultDomain() && !ExitCallbackRegistered)||(IsNativeInitialized() && !ManagedModuleLoaded && __native_startup_state == __enative_startup_state.__uninitialized))
        {   return true;
        }
        else
        {   return false;
        }
    }

    /// <summary>
    /// This helper and the six after it restore one initial value each, and FinalizeModuleUnload
    /// calls all seven together.
    /// </summary>
    internal static void ResetExitEnabled()
    {   ExitHookRegistered=0;
    }

    internal static void ResetExitGuard()
    {   ExitGuard=0;
    }

    internal static void ClearShutdownPending()
    {   ShutdownPending=false;
    }

    internal static void ResetCurrentProgressState()
    {   CurrentProgressState=Progress.State.Uninitialized;
    }

    internal static void ResetExitProgressState()
    {   ExitProgressState=Progress.State.Uninitialized;
    }

    internal static void ResetShutdownProgressState()
    {   ShutdownProgressState=Progress.State.Uninitialized;
    }

    internal static void ResetWorkerProgressState()
    {   WorkerProgressState=Progress.State.Uninitialized;
    }

    internal static void InvokeAppExitCallback()
    {   _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit list, then calls _cexit only if CrtInitialized is set and marks native startup
    /// as __uninitialized, which, with ManagedModuleLoaded cleared, is one of the states
    /// IsNativeExitPending reports. The cookie is not read, and 0 is returned in every case.
    /// </summary>
    internal static unsafe int OnNativeExit(void* cookie)
    {   _exit_callback();
        ExitCallbackRegistered=false;
        if (CrtInitialized)
        {   _cexit();
            __native_startup_state=__enative_startup_state.__uninitialized;
            CrtInitialized=false;
        }
        ManagedModuleLoaded=false; // Managed is unloaded.
        return 0;
    }

    /// <summary>
    /// The ExitHookRegistered check ignores unload events after FinalizeModuleUnload has reset it,
    /// and the exchange on ExitGuard lets only the first caller through. The last-reference result
    /// is taken before the exit list runs, the same order ReleaseFailedLoad uses.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnAppDomainUnload(object source, EventArgs arguments)
    {   if (ExitHookRegistered != 0)
        {   if (Interlocked.Exchange(ref ExitGuard, 1) == 0)
            {   bool p=(Interlocked.Decrement(ref ModuleRefCount) == 0);
                _app_exit_callback();
                if (p)
                {   FinalizeModuleUnload();
                }
            }
        }
    }

    /// <summary>
    /// Undoes LoadNativeModule's increment after a failed load: it runs the exit list and, if this
    /// was the last reference, FinalizeModuleUnload. An exception during that cleanup is thrown
    /// together with the load failure as an AggregateException through ChainExceptions. If cleanup
    /// succeeds it returns normally, and LoadNativeModule then reports the original failure.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void ReleaseFailedLoad(LanguageSupport* p, Exception innerException)
    {   try
        {   // Check whether this was the last thing to unload BEFORE calling app_exit_callback().
            bool p2=(Interlocked.Decrement(ref ModuleRefCount) == 0);
            InvokeAppExitCallback();
            if (p2)
            {   FinalizeModuleUnload();
            }
        }
        catch (Exception e2)
        {   ChainExceptions(innerException, e2);
        }
        catch
        {   ChainExceptions(innerException, null);
        }
    }

    /// <summary>
    /// The message is stored in p's GCHandle first so the failure handlers can read it back with
    /// GetErrorMessage. Every failure ends in ReportManagedError, which throws
    /// InvalidOperationException carrying that message and the caught exception.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void LoadNativeModule(LanguageSupport* p)
    {   bool flag=false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {   SetErrorMessage((ErrorMessageHandle*)p, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally of an empty try inside a constrained region, so it
            // and the setting of flag are not split by a thread abort; flag then tells the catch
            // blocks whether there is a count to undo.
            try
            {
            }
            finally
            {   Interlocked.Increment(ref ModuleRefCount);
                flag=true;
            }
            InitializeModule(p);
        }
        catch (Exception e)
        {   if (flag)
            {   ReleaseFailedLoad(p, e);
            }
            // When ReleaseFailedLoad's cleanup itself fails, its AggregateException escapes first
            // and this line is not reached.
            ReportManagedError(GetErrorMessage((ErrorMessageHandle*)p), e);
        }
        catch
        {   if (flag)
            {   ReleaseFailedLoad(p, null);
            }
            ReportManagedError(GetErrorMessage((ErrorMessageHandle*)p), null);
        }
    }

    /// <summary>
    /// Treats the first 8 bytes of p as a GCHandle, frees it and zeros the field; on an already
    /// zeroed field the conversion to GCHandle throws.
    /// </summary>
    internal static unsafe void FreeModuleHandle(LanguageSupport* p)
    {   IntPtr intPtr=new IntPtr(*(long*)p);
        GCHandle gCHandle=(GCHandle)intPtr;
        gCHandle.Free();
        *(long*)p=0L;
    }

    /// <summary>
    /// Replaces the target of the GCHandle already stored in p; no handle is allocated here, so p
    /// must hold a live one.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe ErrorMessageHandle* SetErrorMessage(ErrorMessageHandle* p, String t)
    {   IntPtr intPtr=new IntPtr(*(long*)p);
        GCHandle gCHandle=(GCHandle)intPtr;
        gCHandle.Target=t;
        return p;
    }

    internal static unsafe String GetErrorMessage(ErrorMessageHandle* p)
    {   IntPtr intPtr=new IntPtr(*(long*)p);
        GCHandle gCHandle=(GCHandle)intPtr;
        return (String)gCHandle.Target;
    }

    /// <summary>
    /// True when the current Windows identity is not in the built-in Administrators role, which is
    /// the case in which Elevate is worth calling.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldElevate()
    {   return !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Asks the COM elevation moniker for the settings worker and keeps it in ElevatedWorker.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Elevate()
    {   tagBIND_OPTS o=new tagBIND_OPTS();
        // CoGetObject requires cbStruct to hold the struct's size. DetachSettingsWorker releases
        // any worker already held and lets CoGetObject write the new pointer into ElevatedWorker,
        // and a negative HRESULT makes the method return false.
        o.cbStruct=(UInt32)sizeof(tagBIND_OPTS);
        Guid iid=SettingsWorkerLib.SettingsWorkerIds.IID_ISettingsWorker;
        fixed (char* n="Elevation:Administrator!new:"+SettingsWorkerLib.SettingsWorkerIds.CLSID_SettingsWorker)
        fixed (SettingsWorkerHandle* w=&ElevatedWorker)
        {   return CoGetObject(n, &o, (_GUID*)&iid, (void**)DetachSettingsWorker(w)) >= 0;
        }
    }

    /// <summary>
    /// Throws a COMException whose HRESULT is 0x80040200 + code, the inverse of HresultToErrorCode.
    /// </summary>
    internal static void RaiseErrorCode(uint code)
    {   throw new COMException(null, unchecked((int)(0x80040200u+code)));
    }

    /// <summary>
    /// Same as RaiseErrorCode: it always throws.
    /// </summary>
    internal static void RaiseError(uint code)
    {   RaiseErrorCode(code);
    }

    /// <summary>
    /// Null slots are skipped, so an empty handle passes through attach, detach and release without
    /// any COM call.
    /// </summary>
    internal static unsafe void AddRefInterface(SettingsWorkerHandle* p)
    {   if (p->pInterface != null)
        {   Marshal.AddRef((IntPtr)p->pInterface);
        }
    }

    internal static unsafe void ReleaseInterface(SettingsWorkerHandle* p)
    {   if (p->pInterface != null)
        {   Marshal.Release((IntPtr)p->pInterface);
        }
    }

    /// <summary>
    /// SysAllocString copies s into a new BSTR; str starts null and refCount at 1 for the handle
    /// that created the block.
    /// </summary>
    internal static unsafe BstrHandle.Data_t* InitBstrData(BstrHandle.Data_t* p, char* s)
    {   p->wstr=SysAllocString(s);
        p->str=null;
        p->refCount=1;
        return p;
    }

    /// <summary>
    /// wstr goes back through SysFreeString and str through CRT free; both fields are then nulled,
    /// so a second call frees nothing again.
    /// </summary>
    internal static unsafe void ClearBstrData(BstrHandle.Data_t* p)
    {   SysFreeString(p->wstr);
        p->wstr=null;
        delete(p->str);
        p->str=null;
    }

    /// <summary>
    /// s is the raw block address stored in a BstrHandle. The atomic decrement lets handles on
    /// several threads share one block, and only the call that takes refCount from 1 to 0 frees it.
    /// Example: a count of 2 becomes 1 and the block stays.
    /// </summary>
    internal static unsafe void ReleaseBstrReference(UInt64 s)
    {   BstrHandle.Data_t* p=(BstrHandle.Data_t*)s;
        if (Interlocked.Decrement(ref p->refCount) == 0)
        {   ReleaseBstrData(p, 1u);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefaultDomain()
    {   return AppDomain.CurrentDomain.IsDefaultAppDomain();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeInitialized()
    {   return __native_dllmain_reason != uint.MaxValue;
    }

    /// <summary>
    /// Runs the app-domain exit list, last registered first, and empties it.
    /// </summary>
    internal static unsafe void _app_exit_callback()
    {   delegate*<void>* b=__onexitbegin_app_domain;
        delegate*<void>* e=__onexitend_app_domain;
        __onexitbegin_app_domain=null;
        __onexitend_app_domain=null;
        __exit_list_size_app_domain=0ul;
        // With b null nothing runs; otherwise --e walks from the last slot down to b. Example:
        // three entries at b, b+1 and b+2 run in the order b+2, b+1, b.
        while (b != null && --e >= b)
        {   if (*e != null)
            {   (*e)();
            }
        }
    }

    internal static void _exit_callback()
    {   _app_exit_callback();
    }

    /// <summary>
    /// Unhooks OnAppDomainUnload and puts every flag and progress state back to its initial value.
    /// Both callers here run it only after ModuleRefCount has reached 0.
    /// </summary>
    internal static void FinalizeModuleUnload()
    {   AppDomain.CurrentDomain.DomainUnload -= OnAppDomainUnload;
        ResetExitEnabled();
        ResetExitGuard();
        ClearShutdownPending();
        ResetCurrentProgressState();
        ResetExitProgressState();
        ResetShutdownProgressState();
        ResetWorkerProgressState();
        ManagedModuleLoaded=false;
    }

    /// <summary>
    /// The handler is hooked before ExitHookRegistered becomes 1, and OnAppDomainUnload ignores
    /// unload events until then; p is not read.
    /// </summary>
    internal static unsafe void InitializeModule(LanguageSupport* p)
    {   AppDomain.CurrentDomain.DomainUnload += OnAppDomainUnload;
        ExitHookRegistered=1;
        ManagedModuleLoaded=true;
    }

    /// <summary>
    /// Always throws, so callers treat it as not returning.
    /// </summary>
    internal static void ReportManagedError(String message, Exception innerException)
    {   throw new InvalidOperationException(message, innerException);
    }

    /// <summary>
    /// Throws both exceptions together; either may be null.
    /// </summary>
    internal static void ChainExceptions(Exception innerException, Exception nestedException)
    {   throw new AggregateException(Array.FindAll(new Exception[] { innerException, nestedException }, e => e != null));
    }

    /// <summary>
    /// Hands GuiCallbackFunc to vtapip.dll with a GCHandle of p as its context, for the operation
    /// started next. The caller frees the returned handle once that operation has ended; the
    /// delegate stays alive in BioFrame.mpCallbackHolder.
    /// </summary>
    internal static unsafe GCHandle RegisterGuiCallback(Parameters p)
    {   GuiCallbackDelegate d=(GuiCallbackDelegate)(BioFrame.mpCallbackHolder ??= new GuiCallbackDelegate(GuiCallbackFunc));
        // A normal GCHandle keeps p alive, and its IntPtr becomes the context that GuiCallbackFunc
        // turns back into p.
        GCHandle h=GCHandle.Alloc(p);
        _t_property t=new _t_property();
        t.type=_t_property.PROPERTY_CALLBACK;
        t.data=(void*)Marshal.GetFunctionPointerForDelegate(d);
        t.context=(void*)GCHandle.ToIntPtr(h);
        uint r;
        fixed (char* n="GuiCallback")
        {   r=Library.VTSetProperty(n, &t);
        }
        // On a nonzero result the handle is freed before the error is thrown, so the caller gets a
        // handle to free only on success. Example: r = 5 throws a COMException with HRESULT
        // 0x80040205.
        if (r != 0u)
        {   h.Free();
            RaiseErrorCode(r);
        }
        return h;
    }
}
