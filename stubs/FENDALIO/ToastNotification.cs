// Stands in for FENDALIO.Notification.ToastNotification, the outside toast library: a toast is
// written to the console.
using System;

namespace FENDALIO.Notification.ToastNotification
{
    public enum ToastNotificationType
    {
        Error
    }

    public class ToastNotificationManager
    {
        private static readonly ToastNotificationManager _instance = new ToastNotificationManager();

        public static ToastNotificationManager Instance
        {
            get { return _instance; }
        }

        public void Show(string text, ToastNotificationType type)
        {
            Console.WriteLine("Toast ({0}): {1}", type, text);
        }
    }
}
