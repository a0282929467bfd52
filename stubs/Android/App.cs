// Stand-in for Android.App (Mono.Android): the application context, pending intents and the
// manifest attributes on the widget provider.
using Android.Content;

namespace Android.App
{
    public class Application
    {
        /// <summary>The application's context; the package name of src/Platforms/Android/AndroidManifest.xml.</summary>
        public static Context Context { get; } = new Context("com.companyname.tempores");
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
    }

    public sealed class PendingIntent
    {
        readonly Context _context;

        PendingIntent(Context context, Intent intent)
        {
            _context = context;
            Intent = intent;
        }

        public Intent Intent { get; }

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, intent);

        /// <summary>Performs the operation: the intent's broadcast reaches the receiver it names.</summary>
        public void Send() => _context.SendBroadcast(Intent);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name) => Name = name;

        public string Name { get; }
        public string? Resource { get; set; }
    }
}
