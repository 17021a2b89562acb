// Stand-in for MAUI's MessagingCenter, which MAUI 10 no longer makes public: the two members the
// app calls, keeping real subscriptions. Compiled into the app.
namespace Microsoft.Maui.Controls;

public static class MessagingCenter
{
    private static readonly List<(WeakReference Subscriber, Type SenderType, string Message, Delegate Callback)> Subscriptions = new();

    public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class
    {
        lock (Subscriptions)
        {
            Subscriptions.Add((new WeakReference(subscriber), typeof(TSender), message, callback));
        }
    }

    public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
    {
        lock (Subscriptions)
        {
            Subscriptions.RemoveAll(s => !s.Subscriber.IsAlive
                || (ReferenceEquals(s.Subscriber.Target, subscriber) && s.SenderType == typeof(TSender) && s.Message == message));
        }
    }
}
