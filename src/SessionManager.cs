namespace Tempores
{
    /// <summary>
    /// The time limit of a face-login session. The countdown runs on the dispatcher while the
    /// worker page is shown; when it runs out the session is over and the app returns to MainPage,
    /// where the worker logs in with the face again.
    /// </summary>
    public static class SessionManager
    {
        private static readonly TimeSpan SessionLength = TimeSpan.FromMinutes(5);

        private static IDispatcherTimer _timer;

        public static void Resume()
        {
            Pause();
            _timer = Application.Current.Dispatcher.CreateTimer();
            _timer.Interval = SessionLength;
            _timer.IsRepeating = false;
            _timer.Tick += (sender, e) => Application.Current.MainPage = new MainPage();
            _timer.Start();
        }

        public static void Pause()
        {
            _timer?.Stop();
            _timer = null;
        }
    }
}
