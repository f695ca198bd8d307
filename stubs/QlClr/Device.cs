// Stand-in for QlClr, the sensor vendor's managed library: one in-memory device shared by every
// BioFrame in the process, with only the members SynoLio calls. This file holds the device's
// state and the password-guarded blob that ExportUser and ExportAll write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QlClr
{
    internal static class Device
    {
        internal const uint DeviceCapacity = 21;
        internal const uint TbxCapacity = 5;
        internal const uint Bio = 0x0101;

        internal static readonly object Lock = new object();
        internal static readonly List<User> Users = new List<User>();
        internal static bool TbxEnabled;
        internal static bool LicenseShown;

        internal static User Find(string userName, string domainName)
        {
            return Users.FirstOrDefault(u => u.UserIdentity.Is(userName, domainName));
        }

        internal static uint FreeDeviceSlots => DeviceCapacity - (uint)Users.Sum(u => u.Fingers.Count);

        internal static uint FreeTbxSlots => TbxCapacity - (uint)Users.Sum(u => u.PbaFingers.Count);

        /// <summary>
        /// Writes the users (and, when settings is set, the TBX flag) followed by an HMAC keyed
        /// with the password.
        /// </summary>
        internal static byte[] Export(string password, bool settings, IEnumerable<User> users)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(settings);
            if (settings)
            {
                writer.Write(TbxEnabled);
            }
            List<User> list = users.ToList();
            writer.Write(list.Count);
            foreach (User user in list)
            {
                writer.Write(user.UserIdentity.UserName);
                writer.Write(user.UserIdentity.DomainName);
                writer.Write(user.WindowsPassword ?? "");
                WriteSet(writer, user.Fingers);
                WriteSet(writer, user.PbaFingers);
            }
            byte[] body = stream.ToArray();
            return body.Concat(Mac(password, body)).ToArray();
        }

        /// <summary>
        /// Checks the password against the HMAC and reads the blob back: the TBX flag, or null
        /// when the blob holds no settings, and the users, not yet on the device.
        /// </summary>
        internal static List<User> Import(byte[] data, string password, out bool? tbxEnabled)
        {
            if (data == null || data.Length < 32)
            {
                throw new InvalidDataException("Not an export of this device.");
            }
            byte[] body = data.Take(data.Length - 32).ToArray();
            if (!Mac(password, body).SequenceEqual(data.Skip(body.Length)))
            {
                throw new UnauthorizedAccessException("Wrong password for this export.");
            }
            BinaryReader reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
            tbxEnabled = reader.ReadBoolean() ? reader.ReadBoolean() : (bool?)null;
            List<User> users = new List<User>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                User user = new User(new UserId(reader.ReadString(), reader.ReadString()));
                user.WindowsPassword = reader.ReadString();
                ReadSet(reader, user.Fingers);
                ReadSet(reader, user.PbaFingers);
                users.Add(user);
            }
            return users;
        }

        /// <summary>
        /// Puts an imported user on the device in place of one with the same name, as far as the
        /// free slots allow.
        /// </summary>
        internal static void Store(User user, bool addToTbx)
        {
            User old = Find(user.UserIdentity.UserName, user.UserIdentity.DomainName);
            if (user.Fingers.Count > FreeDeviceSlots + (old?.Fingers.Count ?? 0))
            {
                throw new InvalidOperationException("No free device slots for the imported fingers.");
            }
            Users.Remove(old);
            if (!addToTbx)
            {
                user.PbaFingers.Clear();
            }
            while (user.PbaFingers.Count > FreeTbxSlots)
            {
                user.PbaFingers.Remove(user.PbaFingers.Max);
            }
            Users.Add(user);
        }

        static byte[] Mac(string password, byte[] body)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(password ?? "")))
            {
                return hmac.ComputeHash(body);
            }
        }

        static void WriteSet(BinaryWriter writer, SortedSet<uint> set)
        {
            writer.Write(set.Count);
            foreach (uint index in set)
            {
                writer.Write(index);
            }
        }

        static void ReadSet(BinaryReader reader, SortedSet<uint> set)
        {
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                set.Add(reader.ReadUInt32());
            }
        }
    }
}
