// Stand-in for QlClr, the sensor vendor's managed library: the BioFrame, users and device
// fingerprints of the in-memory device in Device.cs, with only the members SynoLio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using QlClr.Otp;

namespace QlClr
{
    public class BioFrame
    {
        /// <summary>
        /// The Windows user running the process.
        /// </summary>
        public UserId CurrentUser => new UserId(Environment.UserName, Environment.UserDomainName);

        public List<UserId> EnrolledUsers
        {
            get { lock (Device.Lock) return Device.Users.Select(u => u.UserIdentity).ToList(); }
        }

        public bool IsTBXEnabled
        {
            get { return Device.TbxEnabled; }
            set { Device.TbxEnabled = value; }
        }

        public bool IsTBXPresent => true;
        public bool IsTBXAvailable => true;
        public bool IsPoaPossible => true;
        public bool IsLedAvailable => true;
        public bool IsAreaSensor => false;
        public bool IsCalibPossible => true;
        public uint DeviceBio => Device.Bio;

        public uint FreeDeviceSlots
        {
            get { lock (Device.Lock) return Device.FreeDeviceSlots; }
        }

        public uint FreeTbxSlots
        {
            get { lock (Device.Lock) return Device.FreeTbxSlots; }
        }

        public bool ShowLicense
        {
            set { Device.LicenseShown = value; }
        }

        /// <summary>
        /// One entry per stored finger, user by user in finger order.
        /// </summary>
        public List<DeviceFingerprint> DeviceFingerprints
        {
            get
            {
                lock (Device.Lock)
                {
                    return Device.Users.SelectMany(u => u.Fingers.Select(f => new DeviceFingerprint(u, f))).ToList();
                }
            }
        }

        /// <summary>
        /// Indexes count in DeviceFingerprints; with pbaOnly the fingers leave only the pre-boot
        /// storage.
        /// </summary>
        public void DeleteDeviceFingerprints(List<uint> indexes, bool pbaOnly)
        {
            lock (Device.Lock)
            {
                List<DeviceFingerprint> all = DeviceFingerprints;
                if (indexes.Any(i => i >= all.Count))
                {
                    throw new ArgumentOutOfRangeException(nameof(indexes));
                }
                foreach (DeviceFingerprint fingerprint in indexes.Select(i => all[(int)i]))
                {
                    fingerprint.Owner.PbaFingers.Remove(fingerprint.FingerIndex);
                    if (!pbaOnly)
                    {
                        fingerprint.Owner.Fingers.Remove(fingerprint.FingerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Type 0 is the turbo mode calibration, the only one this sensor has.
        /// </summary>
        public void Calibrate(int calibType)
        {
            if (calibType != 0)
            {
                throw new ArgumentException("Unknown calibration type " + calibType + ".", nameof(calibType));
            }
        }

        public bool DeleteAllUsers()
        {
            lock (Device.Lock) Device.Users.Clear();
            return true;
        }

        public User ImportUser(byte[] data, string password, bool addToTBX, bool replace)
        {
            lock (Device.Lock)
            {
                User user = Device.Import(data, password, out _).Single();
                if (!replace && Device.Find(user.UserIdentity.UserName, user.UserIdentity.DomainName) != null)
                {
                    throw new InvalidOperationException("The user is enrolled already.");
                }
                Device.Store(user, addToTBX);
                return user;
            }
        }

        public byte[] ExportAll(string password, bool settings, bool users)
        {
            lock (Device.Lock) return Device.Export(password, settings, users ? Device.Users : Enumerable.Empty<User>());
        }

        /// <summary>
        /// With clearFirst every user is deleted before the import; with keepOld a user already on
        /// the device stays as it is instead of being replaced.
        /// </summary>
        public bool ImportAll(byte[] data, string password, bool settings, bool users, bool clearFirst, bool keepOld)
        {
            lock (Device.Lock)
            {
                List<User> imported = Device.Import(data, password, out bool? tbxEnabled);
                if (settings && tbxEnabled.HasValue)
                {
                    Device.TbxEnabled = tbxEnabled.Value;
                }
                if (!users)
                {
                    return true;
                }
                if (clearFirst)
                {
                    Device.Users.Clear();
                }
                foreach (User user in imported)
                {
                    if (!keepOld || Device.Find(user.UserIdentity.UserName, user.UserIdentity.DomainName) == null)
                    {
                        Device.Store(user, true);
                    }
                }
                return true;
            }
        }
    }

    public class UserId
    {
        public UserId(string userName, string domainName)
        {
            UserName = userName;
            DomainName = domainName;
        }

        public string UserName { get; }

        public string DomainName { get; }

        internal bool Is(string userName, string domainName)
        {
            return string.Equals(UserName, userName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(DomainName, domainName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers the user when absent and enrolls the lowest finger index from 1 to 10 that
        /// the user lacks.
        /// </summary>
        public User Enroll()
        {
            lock (Device.Lock)
            {
                User user = Device.Find(UserName, DomainName) ?? new User(this);
                uint finger = Enumerable.Range(1, 10).Select(i => (uint)i).FirstOrDefault(i => !user.Fingers.Contains(i));
                if (finger == 0 || Device.FreeDeviceSlots == 0)
                {
                    throw new InvalidOperationException("No finger can be enrolled.");
                }
                user.Fingers.Add(finger);
                if (!Device.Users.Contains(user))
                {
                    Device.Users.Add(user);
                }
                return user;
            }
        }

        /// <summary>
        /// The sensor matches one of the user's enrolled fingers.
        /// </summary>
        public User Verify()
        {
            lock (Device.Lock)
            {
                User user = Device.Find(UserName, DomainName);
                if (user == null || user.Fingers.Count == 0)
                {
                    throw new UnauthorizedAccessException(DomainName + "\\" + UserName + " is not enrolled.");
                }
                return user;
            }
        }

        /// <summary>
        /// A finger match and the user's Windows password.
        /// </summary>
        public User Verify(string password)
        {
            User user = Verify();
            if (user.WindowsPassword != password)
            {
                throw new UnauthorizedAccessException("Wrong password.");
            }
            return user;
        }

        public void Delete()
        {
            lock (Device.Lock) Device.Users.RemoveAll(u => u.UserIdentity.Is(UserName, DomainName));
        }
    }

    public class User
    {
        internal readonly SortedSet<uint> Fingers = new SortedSet<uint>();
        internal readonly SortedSet<uint> PbaFingers = new SortedSet<uint>();

        internal User(UserId identity)
        {
            UserIdentity = identity;
        }

        public UserId UserIdentity { get; }

        public string WindowsPassword { get; set; }

        public List<Token> OtpTokens { get; } = new List<Token>();

        public List<uint> EnrolledFingers
        {
            get { lock (Device.Lock) return Fingers.ToList(); }
        }

        public List<uint> EnrolledPBAFingers
        {
            get { lock (Device.Lock) return PbaFingers.ToList(); }
        }

        /// <summary>
        /// Removes the finger from the device and from the pre-boot storage.
        /// </summary>
        public void DeleteFinger(uint index)
        {
            lock (Device.Lock)
            {
                if (!Fingers.Remove(index))
                {
                    throw new ArgumentException("Finger " + index + " is not enrolled.", nameof(index));
                }
                PbaFingers.Remove(index);
            }
        }

        public void AddPBAFinger(uint index)
        {
            lock (Device.Lock)
            {
                if (!Fingers.Contains(index))
                {
                    throw new ArgumentException("Finger " + index + " is not enrolled.", nameof(index));
                }
                if (!PbaFingers.Contains(index) && Device.FreeTbxSlots == 0)
                {
                    throw new InvalidOperationException("No free TBX slot.");
                }
                PbaFingers.Add(index);
            }
        }

        public void DeletePBAFinger(uint index)
        {
            lock (Device.Lock)
            {
                if (!PbaFingers.Remove(index))
                {
                    throw new ArgumentException("Finger " + index + " is not in the TBX.", nameof(index));
                }
            }
        }

        public byte[] ExportUser(string password)
        {
            lock (Device.Lock) return Device.Export(password, false, new[] { this });
        }

        /// <summary>
        /// The verified identity that the OTP token creator works for.
        /// </summary>
        public UserId GetPassport()
        {
            return UserIdentity;
        }

        public void AddOtpToken(Token token)
        {
            OtpTokens.Add(token ?? throw new ArgumentNullException(nameof(token)));
        }

        public void DeleteOtpToken(Token token)
        {
            if (!OtpTokens.Remove(token))
            {
                throw new ArgumentException("The token is not the user's.", nameof(token));
            }
        }
    }

    public class DeviceFingerprint
    {
        internal readonly User Owner;

        internal DeviceFingerprint(User owner, uint fingerIndex)
        {
            Owner = owner;
            FingerIndex = fingerIndex;
            PowerOn = owner.PbaFingers.Contains(fingerIndex);
        }

        public string UserName => Owner.UserIdentity.UserName;
        public string Domain => Owner.UserIdentity.DomainName;
        public uint FingerIndex { get; }

        /// <summary>
        /// The finger opens the pre-boot authentication.
        /// </summary>
        public bool PowerOn { get; }

        /// <summary>
        /// Every stored finger serves the applications; none is bound to a TPM or a key.
        /// </summary>
        public bool App => true;
        public bool TpmL2 => false;
        public bool Key => false;
    }
}
