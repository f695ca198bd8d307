/*
 * Wraps a QlClr.BioFrame created in the constructor and exposes its enrollment, verification,
 * import and export, device fingerprint, calibration and sensor queries, mostly by passing each
 * call straight through. Users and fingerprints from the inner object come back as this library's
 * User and DeviceFingerprint types. Export, import and delete-all can first run an elevation check
 * through ModuleGlobals and return false or an empty array when elevation is refused. The TBX
 * present and enabled getters can answer from cached fields within a 5000-tick window, and Dispose
 * ends in Library.VTTerminate.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;

namespace SynoLio        
{
	public class BioFrame : IDisposable
    {
        public static object mpCallbackHolder = null;

        /// <summary>
        /// Tick count from ModuleGlobals.GetTickCount at which a cached TBX value was last served;
        /// each cache hit moves it forward.
        /// </summary>
        uint    mCachedTime = new uint();
        /// <summary>
        /// Gates the cache: while false, isTBXEnabled and isTBXPresent always query the inner
        /// object.
        /// </summary>
        bool    mCacheStatus=false;

        /// <summary>
        /// mCachedPBAPresent backs isTBXPresent and mCachedPBAEnabled backs isTBXEnabled on a cache
        /// hit.
        /// </summary>
        bool    mCachedPBAPresent = new bool();
        bool    mCachedPBAEnabled = new bool();
        bool    mCachedPBAAvailable = new bool();


        /// <summary>
        /// Inner object every operation delegates to; it is created once in the constructor and
        /// exposed unchanged through QlClrBioFrame.
        /// </summary>
        QlClr.BioFrame          mBioFrame = null;


        public BioFrame()
        {
            mBioFrame = new QlClr.BioFrame();
        }


        /// <summary>
        /// Reached from Dispose(true); any exception from VTTerminate is only written to debug
        /// output, so disposing does not throw from here.
        /// </summary>
        void DestroyManaged()
        {
            try
            {
                Library.VTTerminate();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }
        }

        public User EnrollUser()
        {
            // Enrolls the account the inner object treats as current and wraps the result in this
            // library's User type.
            return new User(mBioFrame.CurrentUser.Enroll());
        }


        public User ImportUser(
    	    byte[] pData, 
    	    string password, 
    	    [MarshalAs(UnmanagedType.U1)] 
    	    bool addToTBX)
        {
            // pData, password and addToTBX go straight to the inner import, and the final true
            // argument is passed as given.
            return new User(mBioFrame.ImportUser(pData, password, addToTBX, true));
        }


        public User VerifyUser(string password)
        {
            // A null password selects the parameterless Verify overload instead of passing null
            // through.
            if (password != null)
            {
                return new User(mBioFrame.CurrentUser.Verify(password));
            } 
            else {
    		    return new User(mBioFrame.CurrentUser.Verify());
            }
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteAllUsers([MarshalAs(UnmanagedType.U1)] bool bCheckElevated)
        {
 	        // Elevation is tried only when the caller asks for the check and ModuleGlobals reports
 	        // it is needed; if Elevate then fails, nothing is deleted and false is returned.
 	        if (bCheckElevated && ModuleGlobals.ShouldElevate() && !ModuleGlobals.Elevate())
    	        return false;
            return mBioFrame.DeleteAllUsers();
        }


        public byte[] ExportAll(string password,
    	    [MarshalAs(UnmanagedType.U1)] bool bSettings,
    	    [MarshalAs(UnmanagedType.U1)] bool bUsers,
    	    [MarshalAs(UnmanagedType.U1)] bool bCheckElevated)
        {
	        // Same elevation gate as DeleteAllUsers, but a refused elevation yields a zero-length
	        // array rather than null, so callers test Length to tell it from exported data.
	        if (bCheckElevated && ModuleGlobals.ShouldElevate() && !ModuleGlobals.Elevate())
		        return new byte[0]; // empty

            return mBioFrame.ExportAll(password, bSettings, bUsers);
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public bool ImportAll(
            byte[] pData,
            string password,
            [MarshalAs(UnmanagedType.U1)]
            bool bSettings,
            [MarshalAs(UnmanagedType.U1)]
            bool bUsers,
            [MarshalAs(UnmanagedType.U1)]
            bool bClearFirst,
            [MarshalAs(UnmanagedType.U1)]
            bool bKeepOld,
            [MarshalAs(UnmanagedType.U1)]
            bool bCheckElevated)
        {
	        // Same elevation gate; on refusal false is returned and nothing is imported.
	        if (bCheckElevated && ModuleGlobals.ShouldElevate() && !ModuleGlobals.Elevate())
		        return false;

		    return mBioFrame.ImportAll(pData, password, bSettings, bUsers, bClearFirst, bKeepOld);
        }


        public QlClr.BioFrame QlClrBioFrame
        {
            get { return mBioFrame; }
        }


        public bool isUserEnrolled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                string userName = System.Environment.UserName;
                string domainName = System.Environment.UserDomainName;
                // Matches the account of the running process by comparing both user name and
                // domain case-insensitively, e.g. an enrolled 'USER1' in 'DOMAIN' matches
                // Environment values 'user1' and 'domain'.
                foreach (QlClr.UserId userId in mBioFrame.EnrolledUsers)
                {
                    if (String.Compare(userId.UserName, userName, true) == 0 &&
                        String.Compare(userId.DomainName, domainName, true) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }


        public bool isAnyUserEnrolled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Only the count is read, so any enrolled account, not just the current one, makes
                // this true.
                if (mBioFrame.EnrolledUsers.Count > 0) { return true; }
                return false;
            }
        }


        public bool isTBXEnabled
        {
    	    [return: MarshalAs(UnmanagedType.U1)]
    	    get
            {
        	    // A hit needs mCacheStatus and a cached time under 5000 ticks old, and it
        	    // refreshes mCachedTime, so steady polling keeps the cached value alive; e.g.
        	    // cached at 10000 and read at 14000 gives 15000 > 14000, a hit, and the time
        	    // becomes 14000.
        	    if (mCacheStatus && (mCachedTime + 5000) > ModuleGlobals.GetTickCount())
        	    {
        		    mCachedTime = ModuleGlobals.GetTickCount();
        		    return mCachedPBAEnabled;
        	    }

        	    // On a miss the value comes from isTBXEnabledRaw and the cache fields are left
        	    // untouched.
        	    return (isTBXEnabledRaw);
            }
            [param: MarshalAs(UnmanagedType.U1)]
    	    set
            {
                // Any exception from the inner setter is discarded, so a failed change gives the
                // caller no signal; reading isTBXEnabledRaw shows the value actually held.
                try
                {
                    mBioFrame.IsTBXEnabled = value;
                }
                catch (Exception)
                {
                }
            }
        }


        public bool isTBXEnabledRaw
        {
    	    [return: MarshalAs(UnmanagedType.U1)]
    	    get
            {
                return mBioFrame.IsTBXEnabled;
            }
    	    
        }


        public bool isTBXPresentRaw
        {
    	    [return: MarshalAs(UnmanagedType.U1)]
    	    get
            {
                return mBioFrame.IsTBXPresent;
            }
    	    
        }


        public bool isTBXPresent
        {
    	    [return: MarshalAs(UnmanagedType.U1)]
    	    get
            {
        	    // Same sliding 5000-tick cache as isTBXEnabled, answering from mCachedPBAPresent.
        	    if (mCacheStatus && (mCachedTime + 5000) > ModuleGlobals.GetTickCount())
        	    {
        		    mCachedTime = ModuleGlobals.GetTickCount();
        		    return mCachedPBAPresent;
        	    }

        	    return (isTBXPresentRaw);
            }
        }


        public bool isTBXAvailable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (mBioFrame.IsTBXAvailable);
            }

        }


        public bool isPOAAvailable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (mBioFrame.IsPoaPossible);
            }

        }


        public bool isLEDAvailable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (mBioFrame.IsLedAvailable);
            }

        }

        public uint freeDeviceSlots
        {
            get
            {
                return (mBioFrame.FreeDeviceSlots);
            }
        }


        public uint freeTbxSlots
        {
            get
            {
                return (mBioFrame.FreeTbxSlots);
            }
        }


        public uint deviceBio
        {
            get
            {
                return (mBioFrame.DeviceBio);
            }
        }


        public bool isCalibPossible
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (mBioFrame.IsCalibPossible);
            }

        }


        public bool isAreaSensor
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (mBioFrame.IsAreaSensor);
            }

        }


        public void ShowLicense(
            [MarshalAs(UnmanagedType.U1)] 
    	    bool bShow)
        {
            // Only forwards the flag to the inner ShowLicense property.
            mBioFrame.ShowLicense = bShow;
        }


        public ArrayList ListDeviceFingerprints()
        {
            ArrayList list = new ArrayList();
            // Copies each inner record into a new DeviceFingerprint, keeping the inner enumeration
            // order.
            foreach (QlClr.DeviceFingerprint df in mBioFrame.DeviceFingerprints)
            {
                list.Add(new DeviceFingerprint(df.UserName, df.Domain,
                    df.FingerIndex, df.PowerOn, df.App, df.TpmL2, df.Key));
            }
            return list;
        }


        public void DeleteDeviceFingerprints(ArrayList indexes, 
                [MarshalAs(UnmanagedType.U1)] bool bPbaOnly)
        {
            List<uint> iList = new List<uint>();
            // Each element of indexes must be a boxed int or the foreach cast throws
            // InvalidCastException; in an unchecked context a negative index wraps in the uint
            // cast, e.g. -1 becomes 4294967295.
            foreach (int index in indexes)
            {
                iList.Add((uint)index);
            }
            mBioFrame.DeleteDeviceFingerprints(iList, bPbaOnly);
        }


        public void Calibrate(int calibType)
        {
            mBioFrame.Calibrate(calibType);
        }


        public List<QlClr.Otp.Module> OtpListModules()
        {
            // Lists modules of any type and storage kind; the two true filter flags are passed as
            // given.
            return QlClr.Otp.Module.ListModules(
                new QlClr.Otp.ModuleFilter(QlClr.Otp.ModuleType.ANY, QlClr.Otp.ModuleStorageType.ANY, true, true));
        }


        public void DeleteCurrentUser()
        {
            string userName = System.Environment.UserName;
            string domainName = System.Environment.UserDomainName;
            // Same case-insensitive user and domain match as isUserEnrolled; only the first match
            // is deleted, and no match leaves everything unchanged.
            foreach (QlClr.UserId userId in mBioFrame.EnrolledUsers)
            {
                if (String.Compare(userId.UserName, userName, true) == 0 &&
                    String.Compare(userId.DomainName, domainName, true) == 0)
                {
                    userId.Delete();
                    return;
                }
            }
        }


        /// <summary>
        /// Same guarded VTTerminate call as DestroyManaged, reached only from Dispose(false).
        /// </summary>
        void DestroyUnmanaged()
        {
            try
            {
                Library.VTTerminate();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
            }

        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches end in Library.VTTerminate; the flag only picks which helper runs.
            if (disposing)
            {
                // Free your managed resources here
                DestroyManaged();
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
