/*
 * Fetches one worker's hours from the server and presents them to a page that binds to Hours,
 * TotalHours and IsLoading. WorkerHoursService sends a GET with the oib in the query string and
 * turns the JSON reply into a list of Hours. WorkerHoursViewModel keeps the full list in
 * _allHours, and each filter builds a fresh Hours collection from it and recomputes the total.
 * LoadWorkerHours has to finish first, because the filters read _allHours, which is null before
 * any load.
 */
using Microsoft.Maui.Devices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Net.Http;

namespace Tempores
{
    public class WorkerHoursService
    {
        /// <summary>
        /// The view model creates one service, so this client is reused for every request it makes.
        /// </summary>
        private readonly HttpClient _httpClient;

        public WorkerHoursService()
        {
            _httpClient = new HttpClient();
        }

        public async Task<List<Hours>> GetHoursByOIBAsync(string oib)
        {
            try
            {
                string url = $"https://worktime.example/api/get_hours_employee.php?oib={oib}";
                HttpResponseMessage response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<List<Hours>>(content);
                }
                else
                {
                    // LoadWorkerHours passes this on to the page, leaving Hours and TotalHours unchanged.
                    throw new HttpRequestException($"Error: {response.StatusCode}, {response.ReasonPhrase}");
                }
            }
            catch (HttpRequestException)
            {
                // Both catch blocks rethrow the exception unchanged, so every failure reaches
                // LoadWorkerHours.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    public class WorkerHoursViewModel : INotifyPropertyChanged
    {
        private readonly WorkerHoursService _workerHoursService = new WorkerHoursService();
        private ObservableCollection<Hours> _hours;
        private List<Hours> _allHours;
        private string _totalhours;
        private bool _isLoading;

        public ObservableCollection<Hours> Hours
        {
            get => _hours;
            set { _hours = value; OnPropertyChanged(nameof(Hours)); }
        }

        public string TotalHours
        {
            get => _totalhours;
            set { _totalhours = value; OnPropertyChanged(nameof(TotalHours)); }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        public async Task LoadWorkerHours(string oib)
        {
            // Loads once per instance. While _allHours has items, later calls return at once, but
            // an empty or failed load lets the next call retry. A failed load leaves an empty list
            // for the filters and passes the error on.
            if (_allHours != null && _allHours.Any()) return;

            IsLoading = true;

            try
            {
                _allHours = await _workerHoursService.GetHoursByOIBAsync(oib);

                // Normalizes each pause string before display, e.g. "1.50" becomes "1.5".
                foreach (var item in _allHours)
                {
                    item.pause = FormatDecimalString(item.pause);
                }

                this.Hours = new ObservableCollection<Hours>(_allHours);

                // The total comes from the seconds field, not from the pause or start and end
                // strings.
                double totalSeconds = _allHours.Sum(h => h.seconds);
                this.TotalHours = FormatSecondsToHHmm(totalSeconds);
            }
            catch (Exception)
            {
                _allHours ??= new List<Hours>();
                throw;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Parses with the invariant culture and any number style, then drops trailing zeros and
        /// keeps at most two decimals: "2.00" gives "2" and "0.126" gives "0.13". Null or
        /// unparsable text gives "0".
        /// </summary>
        private string FormatDecimalString(string value)
        {
            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
            {
                return result.ToString("0.##", CultureInfo.InvariantCulture);
            }
            return "0";
        }


        /// <summary>
        /// Dates must be in dd.MM.yy form, e.g. "05.03.24" is 5 March 2024; any other form throws
        /// FormatException. Both bounds are inclusive, and since parsed dates fall at midnight, a
        /// to value at midnight still includes that day.
        /// </summary>
        public void FilterByPeriod(DateTime from, DateTime to)
        {
            var filtered = _allHours
                .Where(h =>
                {
                    var date = DateTime.ParseExact(h.date, "dd.MM.yy", CultureInfo.InvariantCulture);
                    return date >= from && date <= to;
                })
                .ToList();

            this.Hours = new ObservableCollection<Hours>(filtered);
            double totalSeconds = filtered.Sum(h => h.seconds);
            this.TotalHours = FormatSecondsToHHmm(totalSeconds);
            IsLoading = false;
        }

        /// <summary>
        /// Paid is stored as the string "1" or "0", so entries holding any other value appear under
        /// neither filter.
        /// </summary>
        public void FilterPaid(bool paid)
        {
            var filtered = _allHours
                .Where(h => h.paid == (paid ? "1" : "0"))
                .ToList();

            this.Hours = new ObservableCollection<Hours>(filtered);
            double totalSeconds = filtered.Sum(h => h.seconds);
            this.TotalHours = FormatSecondsToHHmm(totalSeconds);
            IsLoading = false;
        }

        public void ShowAll()
        {
            // Restores the full loaded list and its total after a filter.
            this.Hours = new ObservableCollection<Hours>(_allHours);
            double totalSeconds = _allHours.Sum(h => h.seconds);
            this.TotalHours = FormatSecondsToHHmm(totalSeconds);
            IsLoading = false;
        }

        /// <summary>
        /// Whole hours may exceed 24 and leftover seconds are dropped, e.g. 93,780 s is 26 h 3 min
        /// 0 s and gives "26:03", while 59 s gives "00:00".
        /// </summary>
        private string FormatSecondsToHHmm(double totalSeconds)
        {
            var ts = TimeSpan.FromSeconds(totalSeconds);
            return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The property setters above pass their own names explicitly, so CallerMemberName only
        /// fills the name in when a caller leaves it out.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}
