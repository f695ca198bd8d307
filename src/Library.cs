/*
 * Declares the P/Invoke entry points used by the wrapper: the vtapip.dll API for users, fingers,
 * properties, callbacks, tutorials and OTP tokens, plus Win32 calls for process tokens, privileges
 * and shutdown. Each vtapip.dll function returns a uint status, which StoreCallbackData treats as
 * success only when it is zero. Data allocated natively comes back through pointer-to-pointer out
 * parameters. Strings cross as raw char* pointers, so no CharSet marshalling applies, and the
 * caller must supply fixed, null-terminated UTF-16 buffers itself.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SynoLio
{
	/// <summary>
	/// Every member is static extern, and ForwardRef marks each one as declared here with its
	/// implementation supplied elsewhere.
	/// </summary>
	internal class Library
	{
		/// <summary>
		/// The caller supplies the key block, plus the address of a uint that the native side
		/// writes the version into.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTInitialize(_t_data* pAuthKey, uint* pdwVersion);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTTerminate();

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTDeleteUser(_t_userId* pUserId);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTDeleteAllUsers();

		/// <summary>
		/// Writes a uint handle into pdwHandle. Handles of this form are taken by VTExportUser,
		/// VTGetUserProperty, the VTLo finger calls, VTOtpListTokens and VTCloseHandle.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTVerifyUser(HWND__* hParent, _t_userId* pUserId, uint dwPasswordType, uint* pdwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTExportUser(uint dwHandle, char* szPassword, _t_data** ppData);

		/// <summary>
		/// bAddToTBX is an int rather than a bool, matching a 4-byte Win32 BOOL in which any
		/// nonzero value means true. The same convention holds for bPBAEnable, bInfinite and the
		/// shutdown flags below.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTImportUser(_t_data* pData, char* szPassword, int bAddToTBX, _t_templateSet** ppTemplates, uint* pdwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTExportAll(char* szPassword, uint dwOptions, _t_data** ppData);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTImportAll(_t_data* pData, char* szPassword, uint dwOptions);

		/// <summary>
		/// Takes a void* so that any native block type can be passed back.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static unsafe extern uint VTFreeMemory(void* pMemoryBlock);

		/// <summary>
		/// StoreCallbackData calls this once per property it received, and only after copying the
		/// property's contents into a managed string or byte[], so nothing managed points into the
		/// freed memory.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTFreeProperty(_t_property* pProperty);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTCloseHandle(uint dwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTSetPBAStatus(int bPBAEnable);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTGetPBAStatus(int* pbPBAEnabled);

		/// <summary>
		/// Unlike the uint handles elsewhere, the authentication handle is an opaque void* written
		/// through pHandle. It is then passed to VTAuthenticationWait and VTStopAuthentication.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTStartAuthentication(HWND__* hParent, uint silentLevel, void** pHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTStopAuthentication(void* authenticationHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTAuthenticationWait(void* authenticationHandle, _t_userId* pUserId, uint* pdwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTIsUserEnrolled(_t_userId* pUserId, int* pbEnrolled);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTGetUserProperty(uint dwHandle, char* pName, _t_property** ppProperty);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTSetUserProperty(uint dwHandle, char* pName, _t_property* pProperty);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTGetProperty(char* pName, _t_property** ppProperty);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTSetProperty(char* pName, _t_property* pProperty);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTGetLastErrorInfo(_t_errorInfo** ppErrorInfo);

		/// <summary>
		/// pdwCount receives how many entries the array written to ppFingerprints holds.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTListDeviceFingerprints(uint* pdwCount, _t_device_fingerprint** ppFingerprints);

		/// <summary>
		/// bPbaOnly is a managed bool, which the default marshaller sends as a 4-byte Win32 BOOL,
		/// the same width as the int flags elsewhere.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTDeleteDeviceFingerprints(uint dwCount, uint* pdwIndexes, bool bPbaOnly);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTCalibration(uint dwType);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTLoEnrollUser(_t_userId* pUserId, uint* pdwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTLoAddUserFinger(uint dwHandle, uint dwFingerIndex, _t_data** ppOutTemplate, _t_data* pInTemplate);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTLoRemoveUserFinger(uint dwHandle, uint dwFingerIndex);

		/// <summary>
		/// Both arrays are buffers the caller provides and the native side writes into. The
		/// signature carries no length, so the caller must size them for whatever is written.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTLoEnumerateUserFingers(uint dwHandle, uint* pdwFingerIndexes, uint* pdwTbxIndexes);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTLoAddFingerToPBA(uint dwHandle, uint dwFingerIndex);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTLoRemoveFingerFromPBA(uint dwHandle, uint dwFingerIndex);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTLoVerifyUsingPassword(_t_userId* pUserId, char* szPassword, uint* pdwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTLoTutorialWait(uint dwHandle, int bInfinite);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTLoStartTutorial(uint dwType, uint* pdwHandle);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTLoStopTutorial(uint dwHandle);

		/// <summary>
		/// dwIndex is a CallbackDataType value. A nonzero status or a null pointer means there is
		/// no data for that index. Otherwise the property must be released with VTFreeProperty
		/// after it is read.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTLoGetCallbackData(uint dwIndex, _t_property** ppCallbackData);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpListModules(uint dwFilter, uint* pdwCount, uint** ppModules);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpGetModuleInfo(uint dwModule, OtpModuleInfoType dwInfoType, _t_property** ppInfo);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpListTokens(uint dwHandle, uint dwFilterModule, uint* pdwCount, uint** ppTokens);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTOtpOpenToken(uint dwToken, uint dwHandle);

		/// <summary>
		/// pInfoTypes and pInfos are parallel arrays of dwInfoCount entries each, and the i-th type
		/// labels the i-th property.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpImportToken(uint dwHandle, uint dwModule, char* pName, uint dwInfoCount, VTOtpImportInfoType* pInfoTypes, _t_property* pInfos, uint* pToken);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpGetTokenInfo(uint dwToken, OtpTokenInfoType infoType, _t_property** ppInfo);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpSetTokenInfo(uint dwToken, OtpTokenInfoType infoType, _t_property* pInfo);

		/// <summary>
		/// Uses the same parallel type and property arrays as VTOtpImportToken. The code and its
		/// digit count come back through the two out pointers.
		/// </summary>
		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern uint VTOtpGenerate(uint dwToken, uint dwInfoCount, VTOtpGenerateInfoType* pInfoTypes, _t_property* pInfos, uint* pdwOtp, uint* pdwDigits);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTOtpDeleteToken(uint dwToken);

		[DllImport("vtapip.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public static extern uint VTOtpWaitForChange();

		/// <summary>
		/// Returns nonzero on success. SetLastError keeps the failure code readable through
		/// Marshal.GetLastWin32Error. Windows requires the shutdown privilege to be enabled first,
		/// which the token and privilege calls below can do.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern int InitiateSystemShutdownExW(char* lpMachineName, char* lpMessage, uint dwTimeout, int bForceAppsClosed, int bRebootAfterShutdown, uint dwReason);

		/// <summary>
		/// Returns a pseudo-handle for the calling process, which does not need closing.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern void* GetCurrentProcess();

		[DllImport("advapi32.dll", SetLastError = true)]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern int OpenProcessToken(void* ProcessHandle, uint DesiredAccess, void** TokenHandle);

		[DllImport("advapi32.dll", SetLastError = true)]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern int LookupPrivilegeValueW(char* lpSystemName, char* lpName, _LUID* lpLuid);

		/// <summary>
		/// A nonzero return does not prove that every requested privilege was granted. Win32
		/// reports that case through the last-error code, which SetLastError keeps readable.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern int AdjustTokenPrivileges(void* TokenHandle, int DisableAllPrivileges, _TOKEN_PRIVILEGES* NewState, uint BufferLength, _TOKEN_PRIVILEGES* PreviousState, uint* ReturnLength);

		/// <summary>
		/// Has no SetLastError, so a failure code from this call is not kept for
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		public unsafe static extern int CloseHandle(void* hObject);
	}
}
