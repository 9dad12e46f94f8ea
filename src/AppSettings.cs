/*
 * Persists the app's options in the application's isolated-storage settings dictionary and exposes
 * them as typed properties. Each getter reads through GetValueOrDefault, so a key that was never
 * written yields its constant default, such as true for DomainChecked or downloads for
 * DefaultDirectory. Each setter goes through AddOrUpdateValue and then Save, so every assignment
 * is written to storage at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace LANDAVEL
{
    // Simple application settings manager for WP7
    public class AppSettings
    {
        private const string chbDomainChecked = "DomainChecked";
        private const string chbDateChecked = "DateChecked";
        private const string cLastLink = "LastLink";
        private const string cDefDirectory = "DefDirectory";
        private const string chbWifiChecked = "WifiChecked";
        private const string lpUploadOverWrite = "UploadOverWrite";

        /// <summary>
        /// These defaults are returned while a key is absent: DomainChecked starts on, and the
        /// other switches start off.
        /// </summary>
        private const bool chbDomainCheckedDef = true;
        private const bool chbDateCheckedDef = false;
        private const bool chbWifiCheckedDef = false;
        private const bool lpUploadOverwriteDef = false;

        private const string LastLinkDefault = "";
        private const string DefDirectoryDefault = "downloads";

        /// <summary>
        /// Every member reads and writes this shared settings dictionary. If fetching it throws in
        /// the constructor, the field stays null.
        /// </summary>
        System.IO.IsolatedStorage.IsolatedStorageSettings isolatedStore;

        public AppSettings()
        {
            try
            {
                isolatedStore = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            }
            catch { }
        }

        /// <summary>
        /// Adds the key when it is missing. Otherwise it replaces the stored value when the two
        /// objects differ, compared by reference since both sides are typed object. Returns whether
        /// a write took place, and nothing reaches storage until Save is called.
        /// </summary>
        public bool AddOrUpdateValue(string Key, Object value)
        {
            bool valueChanged = false;

            if (isolatedStore.Contains(Key))
            {
                if (isolatedStore[Key] != value)
                {
                    isolatedStore[Key] = value;
                    valueChanged = true;
                }
            }
            else
            {
                isolatedStore.Add(Key, value);
                valueChanged = true;
            }

            return valueChanged;
        }

        /// <summary>
        /// Returns the stored value cast to the requested type, or defaultValue when the key is
        /// absent. A stored value of another type makes the cast throw InvalidCastException rather
        /// than fall back.
        /// </summary>
        public valueType GetValueOrDefault<valueType>(string Key, valueType defaultValue)
        {
            valueType value;

            if (isolatedStore.Contains(Key))
            {
                value = (valueType)isolatedStore[Key];
            }
            else
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Writes the whole dictionary to storage. The property setters call it after each single
        /// change.
        /// </summary>
        public void Save()
        {
            isolatedStore.Save();
        }

        public bool DomainChecked
        {
            get { return GetValueOrDefault<bool>(chbDomainChecked, chbDomainCheckedDef); }

            set
            {
                AddOrUpdateValue(chbDomainChecked, value);
                Save();
            }
        }

        public bool WifiChecked
        {
            get { return GetValueOrDefault<bool>(chbWifiChecked, chbWifiCheckedDef); }

            set
            {
                AddOrUpdateValue(chbWifiChecked, value);
                Save();
            }
        }

        public bool uploadOverWrite
        {
            get { return GetValueOrDefault<bool>(lpUploadOverWrite, lpUploadOverwriteDef); }

            set
            {
                AddOrUpdateValue(lpUploadOverWrite, value);
                Save();
            }
        }

        public bool DateChecked
        {
            get { return GetValueOrDefault<bool>(chbDateChecked, chbDateCheckedDef); }

            set
            {
                AddOrUpdateValue(chbDateChecked, value);
                Save();
            }
        }

        /// <summary>
        /// The Token is kept as an object in the settings dictionary. With no entry the getter
        /// returns null, so callers must check before reading token or secret.
        /// </summary>
        public Token DropBoxToken
        {
            get { return GetValueOrDefault<Token>("DropBoxToken", null); }

            set
            {
                AddOrUpdateValue("DropBoxToken", value);
                Save();
            }
        }

        public string YouTubeToken
        {
            get { return GetValueOrDefault<string>("YouTubeToken", string.Empty); }

            set
            {
                AddOrUpdateValue("YouTubeToken", value);
                Save();
            }
        }

        public string SyncServer
        {
            get { return GetValueOrDefault<string>("SyncServer", string.Empty); }

            set
            {
                AddOrUpdateValue("SyncServer", value);
                Save();
            }
        }

        public string SyncPassword
        {
            get { return GetValueOrDefault<string>("SyncPassword", string.Empty); }

            set
            {
                AddOrUpdateValue("SyncPassword", value);
                Save();
            }
        }

        /// <summary>
        /// The getter yields downloads until a folder name has been assigned once.
        /// </summary>
        public string DefaultDirectory
        {
            get { return GetValueOrDefault<string>(cDefDirectory, DefDirectoryDefault); }

            set
            {
                AddOrUpdateValue(cDefDirectory, value);
                Save();
            }
        }
    }
}
