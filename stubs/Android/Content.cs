// Stand-in for Android.Content (Mono.Android): context, intents, component names and broadcast
// receivers, with the delivery of a broadcast to the receiver class that its intent names.
namespace Android.Content
{
    public class Context
    {
        public Context(string packageName) => PackageName = packageName;

        public string PackageName { get; }

        /// <summary>Delivers the intent to a new instance of the receiver class it names.</summary>
        public void SendBroadcast(Intent intent)
        {
            var receiver = (BroadcastReceiver)Activator.CreateInstance(Java.Lang.Class.ForName(intent.Component!.ClassName).Type)!;
            receiver.OnReceive(this, intent);
        }
    }

    public class Intent
    {
        readonly Dictionary<string, object> _extras = new();

        public Intent(string action) => Action = action;

        public Intent(Context context, Type type) => Component = new ComponentName(context, Java.Lang.Class.FromType(type));

        public string? Action { get; private set; }

        public ComponentName? Component { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent PutExtra(string name, int[] value)
        {
            _extras[name] = value;
            return this;
        }

        public int[]? GetIntArrayExtra(string name) => _extras.TryGetValue(name, out var value) ? value as int[] : null;
    }

    public record ComponentName(string PackageName, string ClassName)
    {
        public ComponentName(Context context, Java.Lang.Class cls) : this(context.PackageName, cls.Name) { }

        public ComponentName(Context context, string className) : this(context.PackageName, className) { }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);

        /// <summary>Keeps the broadcast going after OnReceive returns, until the result is finished.</summary>
        public PendingResult GoAsync() => new();

        /// <summary>
        /// A broadcast still going. On a phone the system may end an app in the background once its
        /// broadcasts are over; this stand-in's system never ends the app, so Finish has nothing to tell it.
        /// </summary>
        public sealed class PendingResult
        {
            public void Finish() { }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string? Label { get; set; }
        public bool Exported { get; set; }
    }
}

namespace Java.Lang
{
    /// <summary>Stand-in for java.lang.Class: a registered .NET type under its class name.</summary>
    public sealed class Class
    {
        static readonly Dictionary<string, Class> Registered = new();

        Class(Type type) => Type = type;

        public Type Type { get; }

        public string Name => Type.FullName!;

        public static Class FromType(Type type)
        {
            lock (Registered)
            {
                if (!Registered.TryGetValue(type.FullName!, out var cls))
                    Registered[type.FullName!] = cls = new Class(type);
                return cls;
            }
        }

        public static Class ForName(string name)
        {
            lock (Registered)
                return Registered.TryGetValue(name, out var cls) ? cls : throw new InvalidOperationException("ClassNotFoundException: " + name);
        }
    }
}
