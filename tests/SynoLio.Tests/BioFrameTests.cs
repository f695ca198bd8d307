/*
 * Tests drive SynoLio's BioFrame, User and Settings, then check what the device holds afterwards.
 * They use the bio field and the EnrollOtherUser helper inherited from DeviceTest. The expected
 * values follow QlClr's device rules in QlClr.cs and Device.cs: enrollment takes the lowest finger
 * from 1 to 10 that the user lacks. Exports carry an HMAC keyed with the password. Device
 * fingerprints are listed user by user in finger order.
 */
using System;
using System.Collections;
using System.Linq;
using Xunit;

namespace SynoLio.Tests
{
    public class BioFrameTests : DeviceTest
    {
        [Fact]
        public void EnrollAddsTheLowestMissingFingerOfTheCurrentUser()
        {
            Assert.False(bio.isUserEnrolled);
            Assert.False(bio.isAnyUserEnrolled);
            bio.EnrollUser();
            // The first EnrollUser stores finger 1, so this second call adds finger 2.
            User user = bio.EnrollUser();
            Assert.True(bio.isUserEnrolled);
            Assert.True(bio.isAnyUserEnrolled);
            Assert.Equal(new ArrayList { 1, 2 }, user.ListFingers());
        }

        [Fact]
        public void OtherUsersDoNotCountAsTheCurrentUser()
        {
            EnrollOtherUser();
            Assert.True(bio.isAnyUserEnrolled);
            Assert.False(bio.isUserEnrolled);
            // Only another user is on the device, so verifying the current user throws.
            Assert.Throws<UnauthorizedAccessException>(() => bio.VerifyUser(null));
        }

        [Fact]
        public void VerifyNeedsTheWindowsPasswordWhenOneIsGiven()
        {
            bio.EnrollUser().SetWindowsPassword("secret");
            // With null the password check is skipped, and the stored password comes back.
            Assert.Equal("secret", bio.VerifyUser(null).GetWindowsPassword());
            Assert.Equal(new ArrayList { 1 }, bio.VerifyUser("secret").ListFingers());
            Assert.Throws<UnauthorizedAccessException>(() => bio.VerifyUser("wrong"));
        }

        [Fact]
        public void ExportedUserComesBackWithItsPasswordOnly()
        {
            User user = bio.EnrollUser();
            user.AddPBAFinger(1);
            byte[] data = user.ExportUser("pw");
            bio.DeleteCurrentUser();
            Assert.False(bio.isUserEnrolled);

            // A wrong password fails the HMAC comparison before anything is read or stored.
            Assert.Throws<UnauthorizedAccessException>(() => bio.ImportUser(data, "wrong", true));
            // Without the TBX flag, the import drops the exported pre-boot finger 1 but keeps
            // enrolled finger 1.
            Assert.Equal(new ArrayList { 1 }, bio.ImportUser(data, "pw", false).ListFingers());
            Assert.True(bio.isUserEnrolled);
            Assert.Empty(bio.VerifyUser(null).ListPBAFingers());
            // The user is already enrolled again, yet this import succeeds by replacing it. This
            // time it keeps pre-boot finger 1.
            Assert.Equal(new ArrayList { 1 }, bio.ImportUser(data, "pw", true).ListPBAFingers());
        }

        [Fact]
        public void ImportAllHonoursClearFirstAndKeepOld()
        {
            bio.EnrollUser();
            bio.isTBXEnabled = true;
            // The blob holds the TBX flag (true) and the current user with finger 1 only.
            byte[] data = bio.ExportAll("pw", true, true, true);
            bio.EnrollUser();
            bio.isTBXEnabled = false;
            EnrollOtherUser();

            // The third argument restores the TBX flag. The sixth keeps the existing user, so the
            // current user keeps fingers 1 and 2.
            Assert.True(bio.ImportAll(data, "pw", true, true, false, true, true));
            Assert.True(bio.isTBXEnabled);
            Assert.Equal(2, bio.VerifyUser(null).ListFingers().Count);
            // Without keeping old users, the exported user replaces the current one (back to
            // finger 1). The other user stays, so two users remain.
            Assert.True(bio.ImportAll(data, "pw", false, true, false, false, true));
            Assert.Single(bio.VerifyUser(null).ListFingers());
            Assert.Equal(2, bio.QlClrBioFrame.EnrolledUsers.Count);
            // Clearing first removes the other user too, leaving only the exported one.
            Assert.True(bio.ImportAll(data, "pw", false, true, true, true, true));
            Assert.Single(bio.QlClrBioFrame.EnrolledUsers);
            Assert.Throws<UnauthorizedAccessException>(() => bio.ImportAll(data, "wrong", true, true, true, false, true));
        }

        [Fact]
        public void DeleteCurrentUserLeavesTheOthersAndDeleteAllClears()
        {
            bio.EnrollUser();
            EnrollOtherUser();
            bio.DeleteCurrentUser();
            Assert.False(bio.isUserEnrolled);
            Assert.True(bio.isAnyUserEnrolled);
            Assert.True(bio.DeleteAllUsers(true));
            Assert.False(bio.isAnyUserEnrolled);
        }

        [Fact]
        public void TbxFlagAndSlotCountsFollowTheDevice()
        {
            bio.isTBXEnabled = true;
            Assert.True(bio.isTBXEnabled && bio.isTBXEnabledRaw);
            Assert.True(bio.isTBXPresent && bio.isTBXPresentRaw && bio.isTBXAvailable && bio.isPOAAvailable
                && bio.isLEDAvailable && bio.isCalibPossible);
            // On an empty device these start at 21 and 5. Enrolling one finger and putting it in
            // the TBX takes one of each.
            uint deviceSlots = bio.freeDeviceSlots;
            uint tbxSlots = bio.freeTbxSlots;
            bio.EnrollUser().AddPBAFinger(1);
            Assert.Equal(deviceSlots - 1, bio.freeDeviceSlots);
            Assert.Equal(tbxSlots - 1, bio.freeTbxSlots);
        }

        [Fact]
        public void DeviceFingerprintsAreDeletedByIndexFromPbaOrWhole()
        {
            User user = bio.EnrollUser();
            bio.EnrollUser();
            user.AddPBAFinger(2);
            ArrayList fingerprints = bio.ListDeviceFingerprints();
            // Index 1 is the current user's finger 2, the one just put in pre-boot storage, so
            // PowerOn is true.
            DeviceFingerprint second = (DeviceFingerprint)fingerprints[1];
            Assert.Equal(2, fingerprints.Count);
            Assert.Equal(Environment.UserName, second.mUserName);
            Assert.True(second.mFingerIndex == 2 && second.mbPowerOn);

            // Deleting index 1 from pre-boot storage only leaves both fingers enrolled.
            bio.DeleteDeviceFingerprints(new ArrayList { 1 }, true);
            Assert.Empty(user.ListPBAFingers());
            Assert.Equal(2, bio.ListDeviceFingerprints().Count);
            // Indexes refer to the current list, so index 0 is finger 1, and removing it whole
            // leaves finger 2.
            bio.DeleteDeviceFingerprints(new ArrayList { 0 }, false);
            Assert.Equal(new ArrayList { 2 }, user.ListFingers());
        }

        [Fact]
        public void CalibrateTakesOnlyCalibrationTypes()
        {
            bio.Calibrate((int)CalibrationType.CT_TURBOMODE_CALIBRATION);
            Assert.Throws<ArgumentException>(() => bio.Calibrate(7));
        }

        [Fact]
        public void AsRootNeitherElevationNorASettingsWorkerIsNeeded()
        {
            Assert.True(SystemTools.AssureElevated());
            Settings settings = new Settings();
            settings.SetLocation("here");
            settings.Dispose();
            // A second Dispose is expected to do nothing and not throw.
            settings.Dispose();
        }
    }
}
