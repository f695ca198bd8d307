using System;

// Native types that ModuleGlobals and Library pass to vtapip.dll, Win32 and the C++ runtime.
// Those used only through pointers are left empty.

// vtapip.dll

internal struct _t_data
{
}

internal struct _t_templateSet
{
}

internal struct _t_errorInfo
{
}

internal struct _t_device_fingerprint
{
}

/// <summary>
/// A user and the domain the user belongs to, each a zero-terminated wide string.
/// </summary>
internal unsafe struct _t_userId
{   internal fixed char userName[257];
    internal fixed char domainName[257];
}

/// <summary>
/// One typed value: a DWORD in value, a zero-terminated wide string or size bytes at data, or a
/// callback function at data with its context.
/// </summary>
internal unsafe struct _t_property
{   internal const uint PROPERTY_DWORD = 1;
    internal const uint PROPERTY_STRING = 2;
    internal const uint PROPERTY_BINARY = 3;
    internal const uint PROPERTY_CALLBACK = 4;

    internal uint type;
    internal uint size;
    internal uint value;
    internal void* data;
    internal void* context;
}

internal enum VTOtpGenerateInfoType
{
}

/// <summary>
/// The signature of ModuleGlobals.GuiCallbackFunc as vtapip.dll calls it.
/// </summary>
internal unsafe delegate int GuiCallbackDelegate(void* pContext, UInt32 dwMessage);

// Windows SDK

internal struct HWND__
{
}

internal struct _LUID
{
}

internal struct _TOKEN_PRIVILEGES
{
}

internal struct _OSVERSIONINFOW
{
}

internal struct tagBIND_OPTS
{   internal uint cbStruct;
    internal uint grfFlags;
    internal uint grfMode;
    internal uint dwTickCountDeadline;
}

internal struct _GUID
{
}

internal enum _TOKEN_INFORMATION_CLASS
{
}

internal struct IUnknown
{
}

internal struct _EXCEPTION_POINTERS
{
}

// C++ runtime

internal struct _s__ThrowInfo
{
}

internal struct SimpleAutoHANDLE
{   internal long handle;
}

/// <summary>
/// Holds one interface pointer, as _com_ptr_t does.
/// </summary>
internal unsafe struct SettingsWorkerHandle
{   internal SettingsWorkerLib.ISettingsWorker* pInterface;
}

/// <summary>
/// Points at a reference-counted string block, as _bstr_t does.
/// </summary>
internal unsafe struct BstrHandle
{   internal Data_t* pData;

    internal struct Data_t
    {   internal char* wstr;
        internal sbyte* str;
        internal int refCount;
    }
}

internal struct LanguageSupport
{   internal long gcHandle;
}

internal struct ErrorMessageHandle
{   internal long gcHandle;
}

internal struct OpaqueLongBlock
{   internal long value;
}

internal class Progress
{   internal enum State
    {   Uninitialized,
        Started,
        Initialized
    }
}

internal enum __enative_startup_state
{   __uninitialized,
    __initializing,
    __initialized
}
