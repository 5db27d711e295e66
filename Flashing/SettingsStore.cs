using System;
using System.IO;
using System.Text.Json;

namespace Flashing
{
    /// <summary>
    /// Keeps UserSettings as JSON in the user's own application data folder.
    /// </summary>
    public static class SettingsStore
    {
        private static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpdFlasher", "settings.json");

        /// <summary>
        /// A missing or unreadable file gives the defaults, so a damaged file never stops the start.
        /// </summary>
        public static UserSettings LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) ?? new UserSettings();
            }
            catch { }
            return new UserSettings();
        }

        public static void SaveSettings(UserSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
    }
}
