// Stands in for Xam.Plugins.Settings (Plugin.Settings): settings kept as JSON in <fileName or
// "settings">.json in the app's data folder (MELDERIO_DATA).
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue, string fileName = null);
        bool AddOrUpdateValue<T>(string key, T value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    /// <summary>
    /// Unlike Xam.Plugins.Settings, which keeps values in each platform's own preference store,
    /// this stub parses and rewrites a whole JSON file on every call, under one lock.
    /// </summary>
    class FileSettings : ISettings
    {
        readonly object fileLock = new object();

        static string PathOf(string fileName)
        {
            var folder = Environment.GetEnvironmentVariable("MELDERIO_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melderio");
            return Path.Combine(folder, (fileName ?? "settings") + ".json");
        }

        static JObject Load(string path)
        {
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        public T GetValueOrDefault<T>(string key, T defaultValue, string fileName = null)
        {
            lock (fileLock)
            {
                var value = Load(PathOf(fileName))[key];
                return value == null ? defaultValue : value.ToObject<T>();
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value, string fileName = null)
        {
            lock (fileLock)
            {
                var path = PathOf(fileName);
                var settings = Load(path);
                settings[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, settings.ToString());
                return true;
            }
        }
    }
}
