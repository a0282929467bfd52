/*
 * Gives typed access to the app's key–value preferences. Each property reads and writes one string
 * key in MAUI Preferences and returns an empty string when unset, or "0" for PartnerId. Nothing is
 * held in the object, so every read goes to the store and all instances see the same values. The
 * partner list is stored as JSON and the worker photo as Base64, because the store holds strings.
 * Some key names are shared with other code: ApiService reads "company_id" and writes "hours"
 * directly.
 */
using System.Collections.Generic;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace Tempores.Services
{
    public class PreferencesService
    {
        public string GetString(string key, string defaultValue = "")
        {
            return Preferences.Default.Get(key, defaultValue);
        }

        public void SetString(string key, string value)
        {
            Preferences.Default.Set(key, value);
        }


        public List<Partner> GetPartners()
        {
            // A missing or empty entry gives an empty list, and so does a stored "null", since
            // that deserializes to null. Malformed JSON is not caught here.
            var partnersJson = Preferences.Default.Get("partners", string.Empty);
            if (string.IsNullOrEmpty(partnersJson))
            {
                return new List<Partner>();
            }
            return JsonConvert.DeserializeObject<List<Partner>>(partnersJson) ?? new List<Partner>();
        }

        public void SetPartners(List<Partner> partners)
        {
            // A null list serializes to "null", which GetPartners turns back into an empty list.
            var json = JsonConvert.SerializeObject(partners);
            Preferences.Default.Set("partners", json);
        }

        
        /// <summary>
        /// Key names for most properties. TodayStart, TodayEnd, TodayPause, TodayStartDate, Token
        /// and PartnerId use inline literals instead.
        /// </summary>
        private static class Keys
        {
            public const string Ime = "ime";
            public const string Prezime = "prezime";
            public const string Oib = "oib";
            public const string Adresa = "adresa";
            public const string Grad = "grad";
            public const string Drzava = "drzava";
            public const string Company = "company";
            public const string Company_id = "company_id";
            public const string CompanyName = "companyname";
            public const string Partners = "partners";
            public const string Hours = "hours";
            public const string WorkerImageKey = "worker_image";
            public const string LastSelectedProject = "last_selected_project";
            public const string SelectedProjectName = "selected_project_name";
            public const string WORK_DAY_START_KEY = "work_day_start";
        }

        public string Ime
        {
            get => Preferences.Default.Get(Keys.Ime, string.Empty);
            set => Preferences.Default.Set(Keys.Ime, value);
        }

        public string Prezime
        {
            get => Preferences.Default.Get(Keys.Prezime, string.Empty);
            set => Preferences.Default.Set(Keys.Prezime, value);
        }

        public string Oib
        {
            get => Preferences.Default.Get(Keys.Oib, string.Empty);
            set => Preferences.Default.Set(Keys.Oib, value);
        }

        public string Adresa
        {
            get => Preferences.Default.Get(Keys.Adresa, string.Empty);
            set => Preferences.Default.Set(Keys.Adresa, value);
        }

        public string Grad
        {
            get => Preferences.Default.Get(Keys.Grad, string.Empty);
            set => Preferences.Default.Set(Keys.Grad, value);
        }

        public string Drzava
        {
            get => Preferences.Default.Get(Keys.Drzava, string.Empty);
            set => Preferences.Default.Set(Keys.Drzava, value);
        }

        public string Company
        {
            get => Preferences.Default.Get(Keys.Company, string.Empty);
            set => Preferences.Default.Set(Keys.Company, value);
        }

        public string Company_Id
        {
            get => Preferences.Default.Get(Keys.Company_id, string.Empty);
            set => Preferences.Default.Set(Keys.Company_id, value);
        }

        public string CompanyName
        {
            get => Preferences.Default.Get(Keys.CompanyName, string.Empty);
            set => Preferences.Default.Set(Keys.CompanyName, value);
        }

        /// <summary>
        /// Reads and writes the same "partners" key as GetPartners and SetPartners, but as raw
        /// JSON, so a value written here must be a serialized Partner list for GetPartners to read
        /// it.
        /// </summary>
        public string PartnersJson
        {
            get => Preferences.Default.Get(Keys.Partners, string.Empty);
            set => Preferences.Default.Set(Keys.Partners, value);
        }

        public string Hours
        {
            get => Preferences.Default.Get(Keys.Hours, string.Empty);
            set => Preferences.Default.Set(Keys.Hours, value);
        }

        public string TodayStart
        {
            get => Preferences.Default.Get("todaystart", string.Empty);
            set => Preferences.Default.Set("todaystart", value);
        }

        public string TodayEnd
        {
            get => Preferences.Default.Get("todayend", string.Empty);
            set => Preferences.Default.Set("todayend", value);
        }

        public string TodayPause
        {
            get => Preferences.Default.Get("todaypause", string.Empty);
            set => Preferences.Default.Set("todaypause", value);
        }

        public string TodayStartDate
        {
            get => Preferences.Default.Get("todaystartdate", string.Empty);
            set => Preferences.Default.Set("todaystartdate", value);
        }

        public string Token
        {
            get => Preferences.Default.Get("token", string.Empty);
            set => Preferences.Default.Set("token", value);
        }

        public string PartnerId
        {
            // Defaults to "0" rather than an empty string when no partner has been stored.
            get => Preferences.Default.Get("partner_id", "0");
            set => Preferences.Default.Set("partner_id", value);
        }

        public string LastSelectedProject
        {
            // Uses the static Preferences methods, which work on the same default store as
            // Preferences.Default.
            get => Microsoft.Maui.Storage.Preferences.Get(Keys.LastSelectedProject, string.Empty);
            set => Microsoft.Maui.Storage.Preferences.Set(Keys.LastSelectedProject, value);

        }

        public string SelectedProjectName
        {
            get => Microsoft.Maui.Storage.Preferences.Get(Keys.SelectedProjectName, string.Empty);
            set => Microsoft.Maui.Storage.Preferences.Set(Keys.SelectedProjectName, value);
        }
     

        public void SetWorkerImage(byte[] imageBytes)
        {
            // Null or empty input removes the entry, so GetWorkerImage afterwards returns null.
            if (imageBytes == null || imageBytes.Length == 0)
            {
                Preferences.Default.Remove(Keys.WorkerImageKey);
                return;
            }
            // Base64 turns every 3 bytes into 4 characters, so a 30000-byte image is stored as
            // 40000 characters.
            string base64String = Convert.ToBase64String(imageBytes);
            Preferences.Default.Set(Keys.WorkerImageKey, base64String);
        }

        public byte[] GetWorkerImage()
        {
            string base64String = Preferences.Default.Get(Keys.WorkerImageKey, string.Empty);
            if (string.IsNullOrEmpty(base64String))
            {
                return null;
            }
            // A stored value that isn't valid Base64 yields null instead of throwing.
            try
            {
                return Convert.FromBase64String(base64String);
            }
            catch
            {
                return null;
            }
        }

        public string WorkDayStart
        {
            // Goes through GetString and SetString, so an unset value reads as an empty string.
            get => GetString(Keys.WORK_DAY_START_KEY);
            set => SetString(Keys.WORK_DAY_START_KEY, value);
        }
    }
}
