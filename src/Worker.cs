/*
 * Keeps one worker's personal record as thirteen private strings behind lowercase properties, plus
 * static state that the whole app shares: button-enable flags, the locally stored hours list and
 * today's start, end and pause. worker_pause posts the worker's oib as JSON to the server, stores
 * a pause message in Preferences under "todaypause" and sets enabled_btnPause from the reply.
 * GetHoursJson loads hours.json from the app data directory into the static hours collection, then
 * copies today's non-empty start, end and pause values into todayhours. When the file does not
 * exist it creates an empty one and runs itself again.
 */
using ClosedXML.Excel;
using CommunityToolkit.Maui.Alerts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;

namespace Tempores
{
    public class Worker
    {
        private string Oib;
        private string Ime;
        private string Prezime;
        private string Adresa;
        private string Grad;
        private string Drzava;
        private string Dokument;
        private string Telefon;
        private string Email;
        private string Slika;
        private string Grupa;
        private string Ziroracun;
        private string Client;

        /// <summary>
        /// Static, so these flags are shared by every Worker and read wherever the buttons are set
        /// up; start and end default to false, pause to true, and only worker_pause changes
        /// enabled_btnPause here.
        /// </summary>
        public static bool enabled_btnStart;
        public static bool enabled_btnPause = true;
        public static bool enabled_btnEnd;

        /// <summary>
        /// GetHoursJson replaces hours wholesale but only ever overwrites fields of todayhours, so
        /// values from an earlier load remain unless a later entry for today supplies a non-empty
        /// one.
        /// </summary>
        public static ObservableCollection<Hours> hours = new ObservableCollection<Hours>();
        public static Hours todayhours = new Hours();

        public string oib
        {
            get => Oib;
            set => Oib = value;
        }

        public string ime
        {
            get => Ime;
            set => Ime = value;
        }

        public string prezime
        {
            get => Prezime;
            set => Prezime = value;
        }

        public string adresa
        {
            get => Adresa;
            set => Adresa = value;
        }

        public string grad
        {
            get => Grad;
            set => Grad = value;
        }

        public string drzava
        {
            get => Drzava;
            set => Drzava = value;
        }

        public string dokument
        {
            get => Dokument;
            set => Dokument = value;
        }

        public string telefon
        {
            get => Telefon;
            set => Telefon = value;
        }

        public string email
        {
            get => Email;
            set => Email = value;
        }

        public string slika
        {
            get => Slika;
            set => Slika = value;
        }

        public string grupa
        {
            get => Grupa;
            set => Grupa = value;
        }

        public string ziroracun
        {
            get => Ziroracun;
            set => Ziroracun = value;
        }

        public string client
        {
            get => Client;
            set => Client = value;
        }

        /// <summary>
        /// Leaves every field null until the properties are set.
        /// </summary>
        public Worker() { }

        /// <summary>
        /// The parameters share the field names and shadow them, which is why each assignment below
        /// needs the this. qualifier.
        /// </summary>
        public Worker(
            string Oib,
            string Ime,
            string Prezime,
            string Adresa,
            string Grad,
            string Drzava,
            string Dokument,
            string Telefon,
            string Email,
            string Slika,
            string Grupa,
            string Ziroracun,
            string Client)
        {
            this.Oib = Oib;
            this.Ime = Ime;
            this.Prezime = Prezime;
            this.Adresa = Adresa;
            this.Grad = Grad;
            this.Drzava = Drzava;
            this.Dokument = Dokument;
            this.Telefon = Telefon;
            this.Email = Email;
            this.Slika = Slika;
            this.Grupa = Grupa;
            this.Ziroracun = Ziroracun;
            this.Client = Client;
        }

        /// <summary>
        /// Being async void, a caller cannot await it, so enabled_btnPause and the "todaypause"
        /// preference change only once the request finishes, after the call has already returned.
        /// </summary>
        public static async void worker_pause(string oib)
        {
            try
            {
                string url = "https://worktime.example/registration/worktime/php/pause_get.php";

                using HttpClient httpClient = new HttpClient();
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);

                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("Cache-Control", "no-cache");

                var payload = new
                {
                    oib = oib,
                };

                string serializedJson = JsonConvert.SerializeObject(payload);

                request.Content = new StringContent(
                    serializedJson,
                    Encoding.UTF8,
                    "application/json");

                using var response = await httpClient.SendAsync(request);
                string strResponseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // Wraps the reply in brackets so a single JSON object parses as a one-element
                    // array, e.g. {"time":"10:15"} becomes [{"time":"10:15"}].
                    JArray jArrayObj = JArray.Parse("[" + strResponseContent + "]");

                    foreach (JObject root in jArrayObj.Children<JObject>())
                    {
                        // Every property is checked in turn, so with several properties the last
                        // one decides enabled_btnPause, and the stored message holds the last
                        // non-empty value.
                        foreach (JProperty prop in root.Properties())
                        {
                            string propName = prop.Name;
                            string propValue = prop.Value.ToString();

                            // A non-empty value means the server recorded the pause, so the
                            // message is saved and the pause button is turned off.
                            if (!string.IsNullOrEmpty(propValue))
                            {
                                Preferences.Default.Set(
                                    "todaypause",
                                    "Pauza uspješno prijavljena: " + propValue);

                                enabled_btnPause = false;
                            }
                            else
                            {
                                enabled_btnPause = true;
                            }
                        }
                    }
                }
                else
                {
                    // Any non-success status clears the saved message and turns the pause button
                    // back on.
                    Preferences.Default.Set("todaypause", "");
                    enabled_btnPause = true;
                }
            }
            catch (Exception ex)
            {
                // Network and JSON parse failures both end here; the full exception text shows as
                // a toast for up to five seconds and the flags keep their previous values.
                var toast = Toast.Make("Pause_Get Error: " + ex.ToString());

                var cancellationTokenSource = new CancellationTokenSource(
                    TimeSpan.FromSeconds(5));

                await toast.Show(cancellationTokenSource.Token);
            }
        }

        public static async Task GetHoursJson()
        {
            try
            {
                string filePath = Path.Combine(
                    FileSystem.Current.AppDataDirectory,
                    "hours.json");

                if (File.Exists(filePath))
                {
                    string jsonData = File.ReadAllText(filePath);

                    if (!string.IsNullOrEmpty(jsonData))
                    {
                        // An empty file skips this line, so the hours collection already in memory
                        // stays as it was.
                        hours = JsonConvert.DeserializeObject<ObservableCollection<Hours>>(jsonData);
                    }

                    if (hours.Count > 0)
                    {
                        // Loops over a snapshot taken with ToList.
                        foreach (Hours hour in hours.ToList())
                        {
                            // Dates are compared as strings against today's short date in the
                            // current culture, so entries saved under another format never match;
                            // when several entries match, later non-empty values win.
                            if (hour.date == DateTime.Now.ToShortDateString())
                            {
                                if (!string.IsNullOrEmpty(hour.start))
                                {
                                    todayhours.start = hour.start;
                                }

                                if (!string.IsNullOrEmpty(hour.end))
                                {
                                    todayhours.end = hour.end;
                                }

                                if (!string.IsNullOrEmpty(hour.pause))
                                {
                                    todayhours.pause = hour.pause;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The handle is closed so the recursive call can read the new file; that call
                    // finds it empty, skips deserialization and goes on to scan whatever is
                    // already in hours.
                    FileStream fileStream = File.Create(filePath);
                    fileStream.Close();

                    await GetHoursJson();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
