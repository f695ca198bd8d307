// The host program's part: enroll the current user, wait for the user's identification and a few
// tutorial messages through this thread's Dispatcher, then unsubscribe and dispose.
using System;
using System.Windows.Threading;
using SynoLio;

/// <summary>
/// Waits on one DispatcherFrame until two conditions both hold: the user has been identified, and
/// TutorialMessages tutorial messages have arrived. Each handler checks the other's shared local,
/// so the event that comes last stops the frame.
/// </summary>
static class Program
{
    const int TutorialMessages = 6;

    static void Main()
    {
        using (BioFrame bio = new BioFrame())
        using (WaitForUser wait = new WaitForUser())
        using (Tutorial tutorial = new Tutorial())
        {
            User enrolled = bio.EnrollUser();
            Console.WriteLine("Enrolled fingers: " + string.Join(", ", enrolled.ListFingers().ToArray()));

            DispatcherFrame frame = new DispatcherFrame();
            bool identified = false;
            int messages = 0;
            UserReadyDelegate onUser = user =>
            {
                Console.WriteLine("Identified the user with fingers: " + string.Join(", ", user.ListFingers().ToArray()));
                identified = true;
                // If identification comes after 4 tutorial messages, Continue stays true here. It
                // becomes false only when the tutorial handler counts its sixth message.
                frame.Continue = messages < TutorialMessages;
            };
            GuiEventDelegate onTutorial = data =>
            {
                object percentage = data.GetCallbackData(CallbackDataType.CDT_PERCENTAGE);
                Console.WriteLine("Tutorial: " + (CallbackType)data.mdwMessage + " \"" + data.GetCallbackData(CallbackDataType.CDT_UI_TEXT)
                    + "\"" + (percentage != null ? " " + percentage + "%" : ""));
                messages++;
                // Before identification this stays true whatever the count. After identification
                // it turns false on the sixth message.
                frame.Continue = !identified || messages < TutorialMessages;
            };

            wait.OnUserVerified += onUser;
            tutorial.OnTutorGuiEvent += onTutorial;
            // PushFrame returns only once a handler has set Continue to false.
            Dispatcher.PushFrame(frame);
            // The handlers are removed before the using blocks dispose tutorial, wait and bio, in
            // that reverse order.
            tutorial.OnTutorGuiEvent -= onTutorial;
            wait.OnUserVerified -= onUser;
        }
    }
}
