// Replacement for CommunityToolkit.Maui, which is not served here: the members that the app
// calls (snackbar, toast, popup, the builder extension), and Onscreen, the one hook through
// which the phone stand-in reads what is shown and lets the user act on it.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    /// <summary>What the toolkit shows now: the open popup, the snackbar and the toast.</summary>
    public static class Onscreen
    {
        public static Popup? Popup { get; set; }
        public static Alerts.Snackbar? Snackbar { get; set; }
        public static Alerts.Toast? Toast { get; set; }
    }

    public class SnackbarOptions
    {
        public Color BackgroundColor { get; set; } = Colors.LightGray;
        public Color TextColor { get; set; } = Colors.Black;
        public Color ActionButtonTextColor { get; set; } = Colors.Black;
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Snackbar
    {
        public string Text { get; init; } = "";
        public Action? Action { get; init; }
        public string ActionButtonText { get; init; } = "";
        public TimeSpan Duration { get; init; }

        public static Snackbar Make(string message, Action? action = null, string actionButtonText = "OK", TimeSpan? duration = null, SnackbarOptions? visualOptions = null) =>
            new() { Text = message, Action = action, ActionButtonText = actionButtonText, Duration = duration ?? TimeSpan.FromSeconds(3) };

        /// <summary>Shows the snackbar until its duration ends or it is dismissed.</summary>
        public Task Show(CancellationToken token = default)
        {
            Onscreen.Snackbar = this;
            Application.Current?.Dispatcher.DispatchDelayed(Duration, () => Dismiss());
            return Task.CompletedTask;
        }

        public Task Dismiss(CancellationToken token = default)
        {
            if (Onscreen.Snackbar == this)
                Onscreen.Snackbar = null;
            return Task.CompletedTask;
        }

        /// <summary>The user taps the action button: the snackbar closes and its action runs.</summary>
        public void TapAction()
        {
            Dismiss();
            Action?.Invoke();
        }
    }

    public class Toast
    {
        public string Text { get; init; } = "";

        public static Toast Make(string message) => new() { Text = message };

        /// <summary>Shows the toast for its duration, or until the token cancels it.</summary>
        public async Task Show(CancellationToken token = default)
        {
            Onscreen.Toast = this;
            try
            {
                await Task.Delay(2000, token);
            }
            catch (OperationCanceledException)
            {
            }
            if (Onscreen.Toast == this)
                Onscreen.Toast = null;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A view shown over the page until Close gives its result.</summary>
    public class Popup : ContentView
    {
        TaskCompletionSource<object?> _result = new();

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        internal Task<object?> Open()
        {
            _result = new TaskCompletionSource<object?>();
            Onscreen.Popup = this;
            return _result.Task;
        }

        public void Close(object? result = null)
        {
            if (Onscreen.Popup == this)
                Onscreen.Popup = null;
            _result.TrySetResult(result);
        }
    }

    public static class PopupExtensions
    {
        public static Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
        {
            popup.Parent = page;
            return popup.Open();
        }
    }
}
