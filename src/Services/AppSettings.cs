using System;
using System.IO;
using System.Text.Json;

namespace SoundFactory.Services
{
    // Persisted user preferences - tool paths, output folder.
    // Stored as %AppData%\SoundFactory\settings.json so it survives rebuilds and reboots.
    public class AppSettings
    {
        public string WwiseRootPath { get; set; }
        public string DefaultOutputFolder { get; set; }
        public string VgmstreamPath { get; set; }
        public string FfmpegPath { get; set; }
        public string SteamPath { get; set; }

        // Where to save isolated audio across sessions
        public string BakeFolderPath { get; set; }

        // Encoding defaults
        public int DefaultSampleRate { get; set; }
        /// <summary>
        /// With no initializer, both defaults are 0 unless a saved file sets them.
        /// </summary>
        public int DefaultChannels { get; set; }
        // Default encoder target
        public string DefaultCodec { get; set; } = "VorbisQualityHigh";

        // "Always overwrite" - skip the save-options dialog when replacing sounds
        public bool AlwaysOverwrite { get; set; } = false;

        // Last chosen target for the "Set Up Wwise Project" wizard.
        public string LegacyWwiseProjectPath { get; set; }

        // Legacy target platform for the wizard's .spf: "Windows" or "Xbox 360".
        public string LegacyWwisePlatform { get; set; } = "Windows";

        // Local speech-to-text model path.
        public string WhisperModelPath { get; set; }
        public string LlmProvider { get; set; } = "none";
        public string LlmApiKey   { get; set; }
        public string LlmModel    { get; set; }
        public string LlmEndpoint { get; set; }   // custom base URL (OpenAI-compatible)

        // Controller support
        public bool ControllerEnabled { get; set; } = true;

        // Titantron feature toggles
        public bool TitantronEnabled { get; set; } = false;
        public bool TitantronAutoCache { get; set; } = true;

        // Cache the search index so reopening a folder is fast.
        public bool IndexCacheEnabled { get; set; } = true;
    }

    // Singleton holder for app settings - load on demand, save on edit.
    public static class AppSettingsService
    {
        /// <summary>
        /// Set once in the static constructor, which creates the settings folder on the first use
        /// of this class, before any load or save.
        /// </summary>
        private static readonly string SettingsPath;
        private static AppSettings _current;

        static AppSettingsService()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory");
            Directory.CreateDirectory(dir);
            SettingsPath = Path.Combine(dir, "settings.json");
        }

        /// <summary>
        /// Loads lazily on first access, so callers never see null.
        /// </summary>
        public static AppSettings Current
        {
            get
            {
                if (_current == null) Load();
                return _current;
            }
        }

        /// <summary>
        /// A missing file, invalid JSON or a literal "null" all yield a fresh default instance, and
        /// errors are swallowed. Each call replaces the current instance.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Default options match property names case-sensitively. Properties absent
                    // from the file keep their initializers, such as LegacyWwisePlatform =
                    // "Windows".
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json);
                    if (loaded != null)
                    {
                        _current = loaded;
                        return loaded;
                    }
                }
            }
            catch { }
            _current = new AppSettings();
            return _current;
        }

        /// <summary>
        /// Does nothing if settings were never loaded. Write failures are swallowed, so changes
        /// stay in memory only.
        /// </summary>
        public static void Save()
        {
            if (_current == null) return;
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_current, opts);
                File.WriteAllText(SettingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Goes through Current, so it loads first when needed, and it writes the file on every
        /// call.
        /// </summary>
        public static void Update(Action<AppSettings> updateAction)
        {
            updateAction(Current);
            Save();
        }
    }
}
