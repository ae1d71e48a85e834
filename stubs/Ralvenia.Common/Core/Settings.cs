// Replacement for the maker's settings service (Ralvenia.Common.Core.Settings), written for this program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ralvenia.Common.Core.Util;

namespace Ralvenia.Common.Core.Settings
{
    public interface ISettingsService
    {
        T GetSetting<T>(string key, T defaultValue);

        void UpdateSetting(string key, string value);
    }

    /// <summary>Reads and writes the whole set of settings.</summary>
    public interface ISettingsPersister
    {
        IDictionary<string, string> Load();

        void Save(IDictionary<string, string> settings);
    }

    /// <summary>Settings held as text; every update is saved at once.</summary>
    public class SettingsService : ISettingsService
    {
        private readonly ISettingsPersister persister;
        private readonly IDictionary<string, string> settings;

        public SettingsService(ISettingsPersister persister)
        {
            this.persister = persister;
            settings = persister.Load();
        }

        /// <summary>The stored text converted to T (invariant culture), or <paramref name="defaultValue"/> for an unknown key.</summary>
        public T GetSetting<T>(string key, T defaultValue)
        {
            lock (settings)
                return settings.TryGetValue(key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        public void UpdateSetting(string key, string value)
        {
            lock (settings)
            {
                settings[key] = value;
                persister.Save(settings);
            }
        }
    }

    /// <summary>Keeps the settings in a text file, one key=value per line; a missing file holds no settings.</summary>
    public class SettingsFilePersister : ISettingsPersister
    {
        private readonly string filePath;

        public SettingsFilePersister(string filePath)
        {
            this.filePath = filePath;
        }

        public IDictionary<string, string> Load()
        {
            var settings = new Dictionary<string, string>();
            if (File.Exists(filePath))
                foreach (string line in File.ReadAllLines(filePath).Where(l => l.IndexOf('=') > 0))
                    settings[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            return settings;
        }

        public void Save(IDictionary<string, string> settings) =>
            FileUtils.WriteAllText(filePath, string.Concat(settings.Select(s => s.Key + "=" + s.Value + Environment.NewLine)));
    }
}
