/*
 * Serves localized strings by key from the Lang resources and switches the app's culture at run
 * time, notifying bindings so string lookups are re-read.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Tempores.Resources.Strings;

namespace Tempores.Localization
{
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        static LocalizationResourceManager _instance;
        /// <summary>
        /// Created lazily on first access and reused afterwards.
        /// </summary>
        public static LocalizationResourceManager Instance => _instance ?? (_instance = new LocalizationResourceManager(Lang.ResourceManager));

        private readonly ResourceManager resourceManager;

        private LocalizationResourceManager(ResourceManager resource)
        {
            resourceManager = resource;
        }

        /// <summary>
        /// Reads the current UI culture on every lookup, so results follow SetCulture; a missing
        /// key yields null.
        /// </summary>
        public string this[string text] => resourceManager.GetString(text, CultureInfo.CurrentUICulture);

        public void SetCulture(CultureInfo culture)
        {
            CultureInfo.CurrentCulture = culture;

            CultureInfo.CurrentUICulture = culture;

            // A null property name tells listeners that all properties changed, which makes
            // bindings to the indexer refresh.
            OnPropertyChanged(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
