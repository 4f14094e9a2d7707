// Stand-in for Notification.Wpf (toast notifications), which is not served here: each toast is
// written to the console and kept, with its click action, so it can be read and clicked.
using System;
using System.Collections.Generic;

namespace Notification.Wpf
{
    public enum NotificationType { None, Information, Success, Warning, Error, Notification }

    public class NotificationContent
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
    }

    public class ShownToast
    {
        public NotificationContent Content { get; set; }
        public string AreaName { get; set; }
        public Action OnClick { get; set; }
        public void Click() => OnClick?.Invoke();
    }

    public class NotificationManager
    {
        private static readonly List<ShownToast> _shown = new List<ShownToast>();

        /// <summary>Every toast shown so far, oldest first.</summary>
        public static List<ShownToast> Shown { get { lock (_shown) return new List<ShownToast>(_shown); } }

        public static void ClearShown() { lock (_shown) _shown.Clear(); }

        public void Show(object content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null)
        {
            var toast = new ShownToast { Content = (NotificationContent)content, AreaName = areaName, OnClick = onClick };
            lock (_shown) _shown.Add(toast);
            Console.WriteLine($"[toast {toast.Content.Type}] {toast.Content.Title}: {toast.Content.Message}");
        }
    }
}
