// Stand-in for VersaNote.Interop, the interface of another SolidWorks add-in that Dim IQ hands its
// toasts to when that add-in is loaded. It shows them through the same toast stand-in.
using Notification.Wpf;

namespace VersaNote.Interop
{
    public class Addin
    {
        private readonly object _addin;
        public Addin(object addin) => _addin = addin;

        public void ShowToastNotification(string title, string message, NotificationType type, int delaySeconds)
        {
            new NotificationManager().Show(new NotificationContent { Title = title, Message = message, Type = type },
                "VersaNote", System.TimeSpan.FromSeconds(delaySeconds));
        }
    }
}
