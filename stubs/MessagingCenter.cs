// Stand-in for MAUI's MessagingCenter, which MAUI 10 made internal: only the forms the app calls.
// A sent message reaches each subscriber of that message name, sender type and argument type
// until it unsubscribes.
namespace Microsoft.Maui.Controls
{
    public static class MessagingCenter
    {
        private static readonly List<(WeakReference Subscriber, string Key, Action<object, object> Callback)> Subscriptions = new();

        private static string Key<TSender>(string message, Type argsType) =>
            $"{message}|{typeof(TSender).FullName}|{argsType?.FullName}";

        private static void Add(object subscriber, string key, Action<object, object> callback)
        {
            lock (Subscriptions)
                Subscriptions.Add((new WeakReference(subscriber), key, callback));
        }

        private static void Remove(object subscriber, string key)
        {
            lock (Subscriptions)
                Subscriptions.RemoveAll(s => !s.Subscriber.IsAlive || (s.Subscriber.Target == subscriber && s.Key == key));
        }

        private static void Raise(string key, object sender, object args)
        {
            List<Action<object, object>> callbacks;
            lock (Subscriptions)
                callbacks = Subscriptions.Where(s => s.Key == key && s.Subscriber.IsAlive).Select(s => s.Callback).ToList();
            foreach (var callback in callbacks)
                callback(sender, args);
        }

        /// <summary>
        /// MAUI's Subscribe also takes an optional source that limits the callback to one sender;
        /// these overloads take none, so every sender of the type reaches the callback.
        /// </summary>
        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback) where TSender : class =>
            Add(subscriber, Key<TSender>(message, null), (sender, _) => callback((TSender)sender));

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback) where TSender : class =>
            Add(subscriber, Key<TSender>(message, typeof(TArgs)), (sender, args) => callback((TSender)sender, (TArgs)args));

        public static void Send<TSender>(TSender sender, string message) where TSender : class =>
            Raise(Key<TSender>(message, null), sender, null);

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
            Raise(Key<TSender>(message, typeof(TArgs)), sender, args);

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, Key<TSender>(message, null));

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, Key<TSender>(message, typeof(TArgs)));
    }
}
