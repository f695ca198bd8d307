/*
 * Checks finger enrollment, PBA fingers, OTP module listing and OTP token import on the device
 * that DeviceTest empties before each test. Each EnrollUser call adds a finger, so the tests build
 * their finger sets by repeating it. The OTP tests look modules up by position, which relies on
 * the order that OtpModulesAreListedByType asserts.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Module = QlClr.Otp.Module;
using System.Runtime.InteropServices;
using QlClr.Otp;
using Xunit;

namespace SynoLio.Tests
{
    public class UserTests : DeviceTest
    {
        [Fact]
        public void DeletedFingerLeavesThePbaAndIsEnrolledAgainFirst()
        {
            bio.EnrollUser();
            bio.EnrollUser();
            User user = bio.EnrollUser();
            // Three EnrollUser calls give fingers 1, 2 and 3. Deleting finger 2 must also remove
            // it from the PBA list, and the next enrollment fills the gap at 2 rather than adding
            // 4.
            user.AddPBAFinger(2);
            user.DeleteFinger(2);
            Assert.Equal(new ArrayList { 1, 3 }, user.ListFingers());
            Assert.Empty(user.ListPBAFingers());
            Assert.Equal(new ArrayList { 1, 2, 3 }, bio.EnrollUser().ListFingers());
            user.DeleteUser();
            Assert.False(bio.isUserEnrolled);
        }

        [Fact]
        public void PbaFingersAreAddedListedAndDeleted()
        {
            User user = bio.EnrollUser();
            bio.EnrollUser();
            // Only fingers 1 and 2 are enrolled at this point, so finger 3 is rejected with an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => user.AddPBAFinger(3));
            user.AddPBAFinger(2);
            user.AddPBAFinger(1);
            // The fingers were added as 2 then 1, but the list comes back in ascending order.
            Assert.Equal(new ArrayList { 1, 2 }, user.ListPBAFingers());
            user.DeletePBAFinger(1);
            Assert.Equal(new ArrayList { 2 }, user.ListPBAFingers());
        }

        [Fact]
        public void OtpModulesAreListedByType()
        {
            // Indexes 0, 1 and 2 in the other tests mean RSA SecurID, OATH and VIP, in that order.
            Assert.Equal(new[] { ModuleType.RsaSecurid, ModuleType.Oath, ModuleType.Vip },
                bio.OtpListModules().Select(m => m.Type).ToArray());
        }

        [Fact]
        public void OtpTokensAreImportedForEachModuleTypeListedAndDeleted()
        {
            User user = bio.EnrollUser();
            Module[] modules = bio.OtpListModules().ToArray();
            ArrayList rsaInfo = new ArrayList
            {
                new OtpImportData((uint)VTOtpImportInfoType.IMPORT_INFO_RSA_PIN, "1234"),
                new OtpImportData((uint)VTOtpImportInfoType.IMPORT_INFO_RSA_CLIENTKEY, "client key"),
                new OtpImportData((uint)VTOtpImportInfoType.IMPORT_INFO_RSA_NEXTCODE, "next"),
                new OtpImportData((uint)VTOtpImportInfoType.IMPORT_INFO_RSA_SEED, "seed"),
            };
            ArrayList oathInfo = new ArrayList
            {
                new OtpImportData((uint)OtpImportInfoType.VTOTP_IMP_OATH_SEED, "oath seed"),
                new OtpImportData((uint)OtpImportInfoType.VTOTP_IMP_OATH_SEQUENCE, BitConverter.GetBytes(7ul)),
            };
            // For an RSA token, the Secret comes back as the client-key value, not as the seed.
            Assert.Equal("client key", user.OtpImportToken(modules[0], "rsa", rsaInfo).Secret);
            Token oath = user.OtpImportToken(modules[1], "oath", oathInfo);
            // The sequence is passed as the eight bytes of BitConverter.GetBytes(7ul) and comes
            // back as Counter 7.
            Assert.True(oath.Secret == "oath seed" && oath.Counter == 7ul);
            user.OtpImportToken(modules[2], "vip", new ArrayList());

            // A null filter lists every token in the order it was imported. The OATH-only filter
            // below narrows the list to one token.
            Assert.Equal(new[] { "rsa", "oath", "vip" }, user.OtpListTokens(null).Select(t => t.Name));
            ModuleFilter oathOnly = new ModuleFilter(ModuleType.Oath, ModuleStorageType.ANY, true, true);
            Assert.Equal(new[] { "oath" }, user.OtpListTokens(oathOnly).Select(t => t.Name));
            user.OtpDeleteToken(oath);
            Assert.Equal(new[] { "rsa", "vip" }, user.OtpListTokens(null).Select(t => t.Name));
        }

        [Fact]
        public void OtpImportRaisesMissingInfoAndUnknownModuleType()
        {
            User user = bio.EnrollUser();
            Module oath = bio.OtpListModules()[1];
            ArrayList seedOnly = new ArrayList { new OtpImportData((uint)VTOtpImportInfoType.IMPORT_INFO_HOTP_ALGO, "seed") };
            // Giving an OATH module only an HOTP algorithm entry fails with ErrorCode(14), that is
            // 0x8004020E.
            Assert.Equal(ErrorCode(14), Assert.Throws<COMException>(() => user.OtpImportToken(oath, "x", seedOnly)).ErrorCode);

            // The non-public constructor builds a module of type 4, a type that OtpListModules
            // does not list. Importing into it fails with ErrorCode(19), that is 0x80040213.
            Module other = (Module)Activator.CreateInstance(typeof(Module), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { (ModuleType)4, ModuleStorageType.Software }, null);
            Assert.Equal(ErrorCode(19), Assert.Throws<COMException>(() => user.OtpImportToken(other, "x", new ArrayList())).ErrorCode);
            // Neither failed import leaves a token behind.
            Assert.Empty(user.OtpListTokens(null));
        }

        static int ErrorCode(uint code)
        {
            // The sum is formed as a uint and then reinterpreted as an int to match
            // COMException.ErrorCode. For example, 14 gives 0x8004020E, which is a negative int.
            return unchecked((int)(0x80040200u + code));
        }
    }
}
