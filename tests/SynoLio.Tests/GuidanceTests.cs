/*
 * Runs identification and the tutorial against the device and checks the events they raise, which
 * reach the test thread through its WPF Dispatcher. Pump drives that Dispatcher until a condition
 * holds or a time limit passes, so each assertion on collected events comes after a Pump call.
 * Tests that expect silence pump for a further stretch after the last expected event and then
 * compare counts, because an event can only be delivered while the Dispatcher is pumped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Xunit;

namespace SynoLio.Tests
{
    /// <summary>
    /// Identification and the tutorial on the native stand-in; events arrive through this
    /// thread's Dispatcher, which the tests pump.
    /// </summary>
    public class GuidanceTests : DeviceTest
    {
        /// <summary>
        /// The unchecked cast keeps the bits of a value above int.MaxValue, which gives the
        /// negative int that COMException.ErrorCode reports.
        /// </summary>
        const int Cancelled = unchecked((int)0x80040202);

        /// <summary>
        /// Returns once done() is true or the deadline passes, without failing on timeout, so the
        /// assertions that follow must catch a missed condition.
        /// </summary>
        static void Pump(Func<bool> done, int milliseconds = 10000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!done() && DateTime.UtcNow < deadline)
            {
                DispatcherFrame frame = new DispatcherFrame();
                // A Background item runs only after the higher-priority items already queued, so
                // each frame first delivers the pending events and then ends.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void EnrolledCurrentUserIsIdentifiedAfterItsGuidance()
        {
            bio.EnrollUser();
            User verified = null;
            List<string> texts = new List<string>();
            UserReadyDelegate handler = user => verified = user;
            using (WaitForUser wait = new WaitForUser())
            {
                wait.OnGuiEvent += data => texts.Add((string)data.GetCallbackData(CallbackDataType.CDT_UI_TEXT));
                wait.OnUserVerified += handler;
                Pump(() => verified != null);
                wait.OnUserVerified -= handler;
                Assert.NotNull(wait.mpLastVerifyError);
            }
            // A single EnrollUser gives the user finger 1 only. The guidance before verification
            // must have produced exactly three UI texts, none of them null.
            Assert.Equal(new ArrayList { 1 }, verified.ListFingers());
            Assert.Equal(3, texts.Count);
            Assert.DoesNotContain(null, texts);
        }

        [Fact]
        public void UserWhoIsNotEnrolledRaisesNoEventAndKeepsTheError()
        {
            bool verified = false;
            using (WaitForUser wait = new WaitForUser())
            {
                wait.OnUserVerified += user => verified = true;
                Pump(() => wait.mpLastVerifyError != null);
                // Keeps pumping 200 ms after the error appears, so a late OnUserVerified would
                // still reach the handler before verified is checked.
                Pump(() => false, 200);
                Assert.IsType<UnauthorizedAccessException>(wait.mpLastVerifyError);
            }
            Assert.False(verified);
        }

        [Fact]
        public void TutorialStepsCarryTheirPercentageUntilStopped()
        {
            List<uint> messages = new List<uint>();
            List<object> percentages = new List<object>();
            List<object> images = new List<object>();
            GuiEventDelegate handler = data =>
            {
                messages.Add(data.mdwMessage);
                percentages.Add(data.GetCallbackData(CallbackDataType.CDT_PERCENTAGE));
                images.Add(data.GetCallbackData(CallbackDataType.CDT_IMAGE));
            };
            Tutorial tutorial = new Tutorial();
            tutorial.OnTutorGuiEvent += handler;
            Pump(() => messages.Contains((uint)CallbackType.VTLO_GUIMSG_TUTOR_MATCH));
            tutorial.OnTutorGuiEvent -= handler;
            // The first step carries no percentage. The next ones go 25, 50, 75 and 100, and 100
            // repeats on the step after that.
            Assert.Equal(new object[] { null, 25u, 50u, 75u, 100u, 100u }, percentages.Take(6));
            Assert.All(images, Assert.Null);

            Thread.Sleep(300);
            Pump(() => false, 100);
            int count = messages.Count;
            Pump(() => false, 1000);
            Assert.Equal(count, messages.Count);
            Assert.Null(tutorial.mpLastTutorError);
        }

        [Fact]
        public void DisposingARunningTutorialStopsItsMessages()
        {
            int count = 0;
            using (Tutorial tutorial = new Tutorial())
            {
                tutorial.OnTutorGuiEvent += data => count++;
                Pump(() => count >= 2);
            }
            // Waiting and then draining first delivers events queued before disposal. The handler
            // stays subscribed, so any increase during the following second would come from the
            // disposed tutorial.
            Thread.Sleep(300);
            Pump(() => false, 100);
            int stopped = count;
            Pump(() => false, 1000);
            Assert.Equal(stopped, count);
        }

        [Fact]
        public void CancelRequestEndsTheNativeOperation()
        {
            // Asks for cancellation on every GUI event. The tutorial then ends with a COMException
            // that carries the Cancelled code.
            GuiEventDelegate handler = data => data.SetCancelRequest();
            Tutorial tutorial = new Tutorial();
            tutorial.OnTutorGuiEvent += handler;
            Pump(() => tutorial.mpLastTutorError != null);
            tutorial.OnTutorGuiEvent -= handler;
            Assert.Equal(Cancelled, Assert.IsType<COMException>(tutorial.mpLastTutorError).ErrorCode);
        }
    }
}
