using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoLio.Tests
{
    /// <summary>
    /// Every test starts on an emptied device with the TBX off; the device is shared by the process.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected readonly BioFrame bio = new BioFrame();

        protected DeviceTest()
        {
            bio.DeleteAllUsers(false);
            bio.isTBXEnabled = false;
        }

        /// <summary>
        /// A second user on the device, enrolled beside the current one.
        /// </summary>
        protected static void EnrollOtherUser()
        {
            new QlClr.UserId("other", "ELSEWHERE").Enroll();
        }

        public void Dispose()
        {
            bio.Dispose();
        }
    }
}
