/*
 * Holds the signed-in user's identity, permissions, firmware list, checkbox settings and branding
 * in static properties that any page can read. RestoreSession rebuilds this state at startup from
 * saved settings and replays the cached account config. LoginAsync and RegisterAsync take the user
 * basics from the login response and reset everything else. SyncConfigAsync fills the rest from
 * the account endpoint and caches that JSON, and ClearSession wipes both memory and saved
 * settings. FlasherApi.Token and the settings store are kept in step with these properties, and
 * the two ReportFlash methods send flash reports and write a console line.
 */
using System;
using SpdFlasherGui.Core;

namespace Flashing
{
    /// <summary>
    /// Статическое хранилище данных текущего пользователя.
    /// </summary>
    public static class SessionState
    {
        /// <summary>Доступна всем страницам — ссылка на MainWindow не нужна.</summary>
        public static int CurrentUserId { get; set; } = 0;
        public static string CurrentUsername { get; set; } = "";
        public static string CurrentFullName { get; set; } = "";
        public static string CurrentPhone { get; set; } = "";
        public static string CurrentAvatarUrl { get; set; } = "";

        /// <summary>
        /// Taken from the user's Role in both the login response and the account config.
        /// </summary>
        public static string CurrentUserType { get; set; } = "";

        // Permissions check
        public static System.Collections.Generic.Dictionary<string, bool> Permissions { get; private set; } = new();

        // Remote Firmware List
        public static System.Collections.Generic.List<Firmware> Firmwares { get; private set; } = new();

        /// <summary>
        /// Replaced as a whole dictionary, never merged, whenever a config carries one.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, CheckboxSetting> CheckboxSettings { get; private set; } = new();

        /// <summary>
        /// Starts true, and ClearSession sets it back to true, so it is false only when a login or
        /// config says so.
        /// </summary>
        public static bool CanFlash { get; private set; } = true;

        // ImporterName — имя дилера для отчётов и карточек клиентов
        public static string CurrentImporterName { get; set; } = "";

        // Branding
        public static string AppCustomTitle { get; set; } = "";
        public static string AppIconUrl { get; set; } = "";
        public static string AppLogoUrl { get; set; } = "";

        /// <summary>
        /// Set only when a login or register fails, and cleared when a restore, login or register
        /// starts; SyncConfigAsync returns its error instead of storing it here.
        /// </summary>
        public static string? LastError { get; private set; }

        /// <summary>Загрузить сессию из UserSettings.</summary>
        public static void RestoreSession()
        {
            var settings = SettingsStore.LoadSettings();
            FlasherApi.Token = settings.AuthToken;
            // Only a null LastUser becomes "guest"; the empty string that ClearSession saves stays
            // empty.
            CurrentUsername = settings.LastUser ?? "guest";
            LastError = null;

            if (!string.IsNullOrEmpty(settings.LastConfigJson))
            {
                // A parse failure is swallowed, so startup goes on with the default values.
                try { ApplyJsonConfig(settings.LastConfigJson); } catch { }
            }
        }

        private static void ApplyJsonConfig(string json)
        {
            // Case-insensitive matching lets property names bind whatever casing the cached text
            // uses; a JSON literal null yields null, hence the check.
            var root = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (root != null) ApplyConfig(root);
        }

        private static void ApplyConfig(AppConfig cfg)
        {
            // A missing collection keeps the previous value instead of clearing it.
            if (cfg.Permissions != null) Permissions = cfg.Permissions;
            if (cfg.Firmwares != null) Firmwares = cfg.Firmwares;
            if (cfg.CheckboxSettings != null) CheckboxSettings = cfg.CheckboxSettings;

            if (cfg.User != null)
            {
                // Unlike the branding fields below, null user fields overwrite the current values
                // with empty strings.
                CurrentUsername = cfg.User.Email ?? string.Empty;
                CurrentUserId = cfg.User.Id;
                CurrentUserType = cfg.User.Role ?? string.Empty;
                CanFlash = cfg.User.CanFlash;
                CurrentFullName = cfg.User.FullName ?? string.Empty;
                CurrentPhone = cfg.User.Phone ?? string.Empty;
                CurrentAvatarUrl = cfg.User.AvatarUrl ?? string.Empty;

                // Branding is applied afterwards, so a non-null branding name wins: with user "A"
                // and branding "B" the result is "B", and with branding null it stays "A".
                if (!string.IsNullOrEmpty(cfg.User.ImporterName))
                    CurrentImporterName = cfg.User.ImporterName;
            }

            if (cfg.Branding != null)
            {
                CurrentImporterName = cfg.Branding.ImporterName ?? CurrentImporterName;
                AppCustomTitle = cfg.Branding.CustomTitle ?? AppCustomTitle;
                AppIconUrl = cfg.Branding.AppIconUrl ?? AppIconUrl;
                AppLogoUrl = cfg.Branding.AppLogoUrl ?? AppLogoUrl;
            }
        }

        public static async System.Threading.Tasks.Task<bool> LoginAsync(string email, string password, string code)
        {
            LastError = null;
            var result = await FlasherApi.Login(email, password, code);
            return ApplyLoginResult(result);
        }

        public static async System.Threading.Tasks.Task<bool> RegisterAsync(string email, string password, string importerCode, string fullName, string phone)
        {
            LastError = null;
            var result = await FlasherApi.Register(email, password, importerCode, fullName, phone);
            return ApplyLoginResult(result);
        }

        /// <summary>
        /// Success needs a non-empty token. The response only fills identity, role and CanFlash, so
        /// the profile, branding, permissions, checkbox settings and firmware list start empty
        /// until a config is applied.
        /// </summary>
        private static bool ApplyLoginResult(LoginResponse? result)
        {
            if (result != null && !string.IsNullOrEmpty(result.Token))
            {
                FlasherApi.Token = result.Token;
                CurrentUsername = result.User.Email;
                CurrentUserId = result.User.Id;
                CurrentUserType = result.User.Role;
                CanFlash = result.User.CanFlash;
                CurrentFullName = string.Empty;
                CurrentPhone = string.Empty;
                CurrentAvatarUrl = string.Empty;
                CurrentImporterName = string.Empty;
                AppCustomTitle = string.Empty;
                AppIconUrl = string.Empty;
                AppLogoUrl = string.Empty;
                Permissions = new();
                CheckboxSettings = new();

                var s = SettingsStore.LoadSettings();
                // The cached config is cleared so a later RestoreSession cannot replay the
                // previous account's permissions and firmwares for this user.
                s.LastConfigJson = string.Empty;
                Firmwares = new();

                s.AuthToken = result.Token;
                s.LastUser = result.User.Email;
                SettingsStore.SaveSettings(s);
                return true;
            }
            // Falls back to a fixed message when there is no response or it carries no error text.
            LastError = result?.Error ?? "Login/Register failed";
            return false;
        }

        public static void ClearSession()
        {
            FlasherApi.Token = null;
            CurrentUsername = string.Empty;
            CurrentUserId = 0;
            CurrentUserType = string.Empty;
            CurrentFullName = string.Empty;
            CurrentPhone = string.Empty;
            CurrentAvatarUrl = string.Empty;
            Permissions = new();
            Firmwares = new();
            CheckboxSettings = new();
            CanFlash = true;
            CurrentImporterName = string.Empty;
            AppCustomTitle = string.Empty;
            AppIconUrl = string.Empty;
            AppLogoUrl = string.Empty;

            // Saved state is cleared too, so the next RestoreSession starts with an empty token
            // and an empty username rather than "guest".
            var s = SettingsStore.LoadSettings();
            s.AuthToken = string.Empty;
            s.LastConfigJson = string.Empty;
            s.LastUser = string.Empty;
            SettingsStore.SaveSettings(s);
        }

        public static async System.Threading.Tasks.Task<string?> SyncConfigAsync()
        {
            var config = await FlasherApi.GetAccount();
            if (config != null)
            {
                // Returns a server-reported error without touching the current state or the cache.
                if (!string.IsNullOrEmpty(config.Error))
                    return config.Error;

                ApplyConfig(config);

                var s = SettingsStore.LoadSettings();
                // The cache holds the same object that was applied, so RestoreSession can replay
                // it through ApplyJsonConfig without a network call.
                s.LastConfigJson = System.Text.Json.JsonSerializer.Serialize(config);
                SettingsStore.SaveSettings(s);

                return null;
            }
            // A null config from the API returns this message and leaves the state unchanged.
            return "Failed to fetch config";
        }

        /// <summary>
        /// Returns the live dictionary, so the caller sees the object that the next config or login
        /// replaces.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, bool> GetPermissions() => Permissions;

        public static void ReportFlash(string action, string device, string status, string details,
            string? imei = null, string? attemptId = null, int firmwareId = 0,
            string? firmwareName = null, string? firmwareVersion = null, string? stage = null,
            int durationSeconds = 0)
        {
            // Blocks the caller until the report has been sent, then logs whether it succeeded.
            var ok = System.Threading.Tasks.Task.Run(() =>
                FlasherApi.SendFlashReport(action, device, status, details, imei, attemptId, firmwareId,
                    firmwareName, firmwareVersion, stage, durationSeconds))
                .GetAwaiter().GetResult();
            Console.WriteLine($"[WriteLog] {action} status={status} device={device} attemptId={attemptId} imei={imei} details={details} ok={ok}");
        }

        public static async System.Threading.Tasks.Task<bool> ReportFlashAsync(string action, string device, string status, string details,
            string? imei = null, string? attemptId = null, int firmwareId = 0,
            string? firmwareName = null, string? firmwareVersion = null, string? stage = null,
            int durationSeconds = 0)
        {
            // Same report and log as ReportFlash, but awaited, and the send result is passed back
            // to the caller.
            var ok = await FlasherApi.SendFlashReport(action, device, status, details, imei, attemptId, firmwareId,
                firmwareName, firmwareVersion, stage, durationSeconds);
            Console.WriteLine($"[WriteLog] {action} status={status} device={device} attemptId={attemptId} imei={imei} details={details} ok={ok}");
            return ok;
        }
    }
}
