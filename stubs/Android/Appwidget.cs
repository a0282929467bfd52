// Stand-in for Android.Appwidget and Android.Widget (Mono.Android): the widget manager keeps the
// views of each placed widget, so a launcher stand-in can read them and send their click intents.
using Android.App;
using Android.Content;

namespace Android.Appwidget
{
    public class AppWidgetManager
    {
        public const string ActionAppwidgetUpdate = "android.appwidget.action.APPWIDGET_UPDATE";
        public const string ExtraAppwidgetIds = "appWidgetIds";

        static readonly AppWidgetManager Instance = new();
        readonly Dictionary<int, ComponentName> _providers = new();
        readonly Dictionary<int, Widget.RemoteViews> _views = new();

        public static AppWidgetManager GetInstance(Context context) => Instance;

        /// <summary>The launcher's side: places a widget of the provider and gives its id.</summary>
        public int AllocateAppWidgetId(ComponentName provider)
        {
            lock (_providers)
            {
                int id = _providers.Count + 1;
                _providers[id] = provider;
                return id;
            }
        }

        public int[] GetAppWidgetIds(ComponentName provider)
        {
            lock (_providers)
                return _providers.Where(p => p.Value == provider).Select(p => p.Key).ToArray();
        }

        public void UpdateAppWidget(int appWidgetId, Widget.RemoteViews views)
        {
            lock (_providers)
                _views[appWidgetId] = views;
        }

        /// <summary>The launcher's side: the views the widget shows now.</summary>
        public Widget.RemoteViews? GetAppWidgetViews(int appWidgetId)
        {
            lock (_providers)
                return _views.GetValueOrDefault(appWidgetId);
        }
    }

    public abstract class AppWidgetProvider : BroadcastReceiver
    {
        public virtual void OnUpdate(Context context, AppWidgetManager appWidgetManager, int[] appWidgetIds) { }

        /// <summary>Routes the system's widget update broadcast to OnUpdate.</summary>
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == AppWidgetManager.ActionAppwidgetUpdate && intent.GetIntArrayExtra(AppWidgetManager.ExtraAppwidgetIds) is { Length: > 0 } ids)
                OnUpdate(context, AppWidgetManager.GetInstance(context), ids);
        }
    }
}

namespace Android.Widget
{
    public class RemoteViews
    {
        public RemoteViews(string packageName, int layoutId) { }

        public Dictionary<int, string> Texts { get; } = new();
        public Dictionary<int, PendingIntent> ClickIntents { get; } = new();

        public void SetTextViewText(int viewId, string text) => Texts[viewId] = text;

        public void SetOnClickPendingIntent(int viewId, PendingIntent pendingIntent) => ClickIntents[viewId] = pendingIntent;
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The ids of src/Platforms/Android/Resources, as aapt numbers them.</summary>
    public class ResourceConstant
    {
        public class Id
        {
            public const int widgetContainer = 0x7f080000;
            public const int widgetText = 0x7f080001;
        }

        public class Layout
        {
            public const int widget_layout = 0x7f0b0000;
        }
    }
}
