/*
 * Holds one fingerprint record copied out of the device listing: owner name and domain, finger
 * index and four flags, each set once by the constructor and exposed as public fields.
 */
using System.Security;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SynoLio        
{
    public class DeviceFingerprint
    {
        public string mUserName = null;
        public string mDomain = null;
        public uint mFingerIndex = 0;
        public bool mbPowerOn;
        public bool mbApp;
        public bool tpmL2;
        public bool mbKey;

        /// <summary>
        /// U1 on each bool fixes a one-byte boolean layout when the constructor is reached through
        /// interop.
        /// </summary>
        public DeviceFingerprint(
            string userName,
            string domain,
            uint fingerIndex,
            [MarshalAs(UnmanagedType.U1)]
            bool bPowerOn,
            [MarshalAs(UnmanagedType.U1)]
            bool bApp,
            [MarshalAs(UnmanagedType.U1)]
            bool bTpmL2,
            [MarshalAs(UnmanagedType.U1)]
            bool bKey)
        {
            mUserName = userName;
            mDomain = domain;
            mFingerIndex = fingerIndex;
            mbPowerOn = bPowerOn;
            mbApp = bApp;
            tpmL2 = bTpmL2;
            mbKey = bKey;
        }
    }
}
