/*
 * Drives a home screen widget that shows one line of text and refreshes when tapped. OnUpdate
 * paints each widget with a stored "hours" value, and UpdateAppWidget builds the view along with a
 * click broadcast that carries the custom action back to this receiver. OnReceive answers that
 * action by showing a waiting text on every widget, then fetching fresh hours through ApiService
 * on a background task and painting the result. GoAsync holds the broadcast open until that is
 * done. UpdateHomeScreenWidget lets other code push text to all instances directly.
 */
using Android.App;
using Android.Appwidget;
using Android.Content;
using Android.Widget;
using System;
using System.Threading.Tasks;
using Tempores.Services;

namespace Tempores.Android;

[BroadcastReceiver(
    Label = "TemporesWidget",
    Exported = true)]  // Required on Android 12+
[IntentFilter(new[] {
    AppWidgetManager.ActionAppwidgetUpdate,          // Standard update
    "com.myapp.UPDATE_WIDGET"       // Custom update
})]
[MetaData(
    "android.appwidget.provider",
    Resource = "@xml/widget_info")]
public class MyWidgetProvider : AppWidgetProvider
{
    // Must match the custom entry in the IntentFilter above, because OnReceive compares against it
    // to tell tap refreshes apart from standard updates.
    private static readonly string ACTION_UPDATE_WIDGET = "com.myapp.UPDATE_WIDGET";

    // Used only by FetchWidgetHoursAsync, with the preferences service supplying the oib sent to
    // the API.
    private readonly ApiService _apiService = new();
    private readonly PreferencesService _preferencesService = new();

    public override void OnUpdate(
        Context context,
        AppWidgetManager appWidgetManager,
        int[] appWidgetIds)
    {
        // The same stored value is read for each widget, so all instances show identical text; if
        // "hours" was never saved, the dash default is shown.
        foreach (var widgetId in appWidgetIds)
        {
            // Get data from SharedPreferences
            string lastUpdate = Preferences.Default.Get("hours", "—");

            UpdateAppWidget(context, appWidgetManager, widgetId, lastUpdate);
        }
    }
    // Rebuilds the whole view from the layout on each call, so the text and the click handler are
    // always set together; it is static and needs no provider instance.
    public static void UpdateAppWidget(
    Context context,
    AppWidgetManager appWidgetManager,
    int widgetId,
    string text)
{
    var views = new RemoteViews(
        context.PackageName,
        Resource.Layout.widget_layout);

    // Set text
    views.SetTextViewText(
        Resource.Id.widgetText,
        text);

    // Create intent
    var intent = new Intent(
        context,
        typeof(MyWidgetProvider));

    intent.SetAction(ACTION_UPDATE_WIDGET);

    // The key matches the standard update broadcast's widget id extra and holds only the tapped
    // widget, but OnReceive does not read it and refreshes every instance.
    intent.PutExtra(
        "appWidgetIds",
        new[] { widgetId });

    // Using the widget id as request code gives each widget its own PendingIntent; with a single
    // shared code, UpdateCurrent would overwrite one widget's extras with another's. Newer Android
    // targets require a mutability flag, hence Immutable.
    var pendingIntent = PendingIntent.GetBroadcast(
        context,
        widgetId,
        intent,
        PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

    // Attach click listener
    views.SetOnClickPendingIntent(
        Resource.Id.widgetContainer,
        pendingIntent);

    appWidgetManager.UpdateAppWidget(
        widgetId,
        views);
}
    // Errors are not passed to the caller: the exception message becomes the text shown on the
    // widget.
    private async Task<string> FetchWidgetHoursAsync()
    {
        try
        {
            return await _apiService.GetWidgetHoursAsync(_preferencesService.Oib);
        }
        catch (Exception ex)
        {
            // fallback text
            return ex.Message;
        }
    }

    public override void OnReceive(Context context, Intent intent)
    {
        // Calling the base first lets standard update broadcasts still reach OnUpdate; the custom
        // action is handled afterwards.
        base.OnReceive(context, intent);

        if (ACTION_UPDATE_WIDGET.Equals(intent.Action))
        {
            // Handle widget update requests here
            // Update all instances of the widget
            var appWidgetManager = AppWidgetManager.GetInstance(context);
            var thisAppWidget = new ComponentName(
                context,
                Java.Lang.Class.FromType(typeof(MyWidgetProvider)));

            // Collected once before the fetch, so a widget added while the request runs is not
            // repainted by this refresh.
            int[] allWidgetIds = appWidgetManager.GetAppWidgetIds(thisAppWidget);

            // Update widget immediately (UI only, no waiting)
            foreach (var widgetId in allWidgetIds)
            {
                UpdateAppWidget(context, appWidgetManager, widgetId, "⏳ ...");
            }

            // Fetch data asynchronously in background; GoAsync keeps the broadcast, and so
            // the process, alive until Finish.
            var pendingResult = GoAsync();
            // The fetch runs off the main thread, and Finish is called only after every widget has
            // been painted with the new text.
            System.Threading.Tasks.Task.Run(async () =>
            {
                string newText = await FetchWidgetHoursAsync();

                foreach (var widgetId in allWidgetIds)
                {
                    UpdateAppWidget(context, appWidgetManager, widgetId, newText);
                }
                pendingResult.Finish();
            });
        }
    }
    public void UpdateHomeScreenWidget(string newText)
    {
        var context = global::Android.App.Application.Context;
        var appWidgetManager = AppWidgetManager.GetInstance(context);
        // Built from the class name string and the application context, so it works outside a
        // broadcast, from any caller holding an instance.
        var thisAppWidget = new ComponentName(
            context,
    Java.Lang.Class.FromType(typeof(MyWidgetProvider)).Name);
        int[] appWidgetIds = appWidgetManager.GetAppWidgetIds(thisAppWidget);

        // Update each instance of your home screen widget
        foreach (int widgetId in appWidgetIds)
        {
            UpdateAppWidget(
        context,
        appWidgetManager,
        widgetId,
        newText);
        }
    }
}
