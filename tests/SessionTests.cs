/*
 * Tests the settings store, session restore and logout, a failed login, and package encryption.
 * Each test gets its own empty config folder: the constructor points XDG_CONFIG_HOME at it, and
 * Dispose puts back the earlier value and deletes the folder. xUnit makes a new instance per test.
 * Because SettingsStore and SessionState are static, the tests depend on the settings path being
 * resolved from the variable when called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Flashing;
using Xunit;

namespace SpdFlasher.Tests
{
    /// <summary>
    /// SettingsStore writes under ApplicationData, which on Linux is $XDG_CONFIG_HOME: each test
    /// points it at a temporary folder of its own, never at the real user's.
    /// </summary>
    public class SessionTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder exists by the time the
        /// variable is set to it.
        /// </summary>
        private readonly string _configHome = Directory.CreateTempSubdirectory("spdflasher-settings-").FullName;
        /// <summary>
        /// This is null when the variable was unset, and passing null back in Dispose removes the
        /// variable again.
        /// </summary>
        private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SessionTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
            Directory.Delete(_configHome, true);
        }

        [Fact]
        public void OptionsAreKeptAndDefaultWithoutAFile()
        {
            // No settings file exists yet, so these are the built-in defaults: three options on,
            // IsBypassFdl and IsForceRepartition off, and no last user or language.
            var defaults = SettingsStore.LoadSettings();
            Assert.True(defaults.IsAutoFlash && defaults.ShouldReset && defaults.ShouldKeepCharge);
            Assert.False(defaults.IsBypassFdl || defaults.IsForceRepartition);
            Assert.Null(defaults.LastUser);
            Assert.Null(defaults.LastLanguage);

            defaults.LastLanguage = "en";
            defaults.IsAutoFlash = false;
            defaults.IsForceRepartition = true;
            defaults.LastPacPath = "/tmp/a.pac";
            // Each changed field is flipped from its default, so reading it back proves it was
            // saved and not just defaulted again.
            SettingsStore.SaveSettings(defaults);

            var loaded = SettingsStore.LoadSettings();
            Assert.Equal("en", loaded.LastLanguage);
            Assert.False(loaded.IsAutoFlash);
            Assert.True(loaded.IsForceRepartition);
            Assert.Equal("/tmp/a.pac", loaded.LastPacPath);
            Assert.True(File.Exists(Path.Combine(_configHome, "SpdFlasher", "settings.json")));
        }

        [Fact]
        public void AnUnreadableSettingsFileGivesTheDefaults()
        {
            Directory.CreateDirectory(Path.Combine(_configHome, "SpdFlasher"));
            // Malformed JSON must not throw. LoadSettings falls back to the defaults, which shows
            // here as ShouldReset being true.
            File.WriteAllText(Path.Combine(_configHome, "SpdFlasher", "settings.json"), "{ not json");
            Assert.True(SettingsStore.LoadSettings().ShouldReset);
        }

        /// <summary>
        /// The cached config is written as SyncConfigAsync writes it. The token stays empty: with
        /// the StringTable stand-in FlasherApi has no authorization scheme to put a token under.
        /// </summary>
        [Fact]
        public void ASavedSessionIsRestoredAndLogoutClearsIt()
        {
            // Every field gets a non-default value so each mapping in RestoreSession is checked.
            // The user and the branding carry different importer names so the test shows which one
            // wins.
            var config = new AppConfig
            {
                Permissions = new Dictionary<string, bool> { ["flash"] = true, ["browse_pac"] = false },
                Firmwares = new List<Firmware> { new Firmware { Id = 7, Name = "X1", Version = "1.2", FileUrl = "https://host/fw?id=7", DeleteAfterFlash = 1 } },
                CheckboxSettings = new Dictionary<string, CheckboxSetting> { ["auto_flash"] = new CheckboxSetting { IsVisible = true, IsEnabled = false } },
                User = new UserInfo { Id = 3, Email = "u@x", Role = "admin", CanFlash = false, FullName = "U X", Phone = "050", AvatarUrl = "https://host/a.png", ImporterName = "Importer A" },
                Branding = new Branding { ImporterName = "Importer B", CustomTitle = "Title", AppIconUrl = "https://host/i.ico", AppLogoUrl = "https://host/l.png" }
            };
            var saved = SettingsStore.LoadSettings();
            saved.AuthToken = string.Empty;
            saved.LastUser = "u@x";
            saved.LastConfigJson = JsonSerializer.Serialize(config);
            SettingsStore.SaveSettings(saved);

            SessionState.RestoreSession();

            Assert.True(SessionState.Permissions["flash"]);
            Assert.False(SessionState.Permissions["browse_pac"]);
            var firmware = Assert.Single(SessionState.Firmwares);
            Assert.Equal((7, "X1", "1.2", "https://host/fw?id=7", 1), (firmware.Id, firmware.Name, firmware.Version, firmware.FileUrl, firmware.DeleteAfterFlash));
            Assert.True(SessionState.CheckboxSettings["auto_flash"].IsVisible);
            Assert.False(SessionState.CheckboxSettings["auto_flash"].IsEnabled);
            // CanFlash is restored as false here, and after ClearSession it returns to true.
            Assert.Equal(("u@x", 3, "admin", false), (SessionState.CurrentUsername, SessionState.CurrentUserId, SessionState.CurrentUserType, SessionState.CanFlash));
            Assert.Equal(("U X", "050", "https://host/a.png"), (SessionState.CurrentFullName, SessionState.CurrentPhone, SessionState.CurrentAvatarUrl));
            // The branding's importer name wins over the user's.
            Assert.Equal("Importer B", SessionState.CurrentImporterName);
            Assert.Equal(("Title", "https://host/i.ico", "https://host/l.png"), (SessionState.AppCustomTitle, SessionState.AppIconUrl, SessionState.AppLogoUrl));

            // A token is saved just before logout so ClearSession is shown to erase a stored
            // token, not merely keep an empty one.
            saved.AuthToken = "token-1";
            SettingsStore.SaveSettings(saved);
            SessionState.ClearSession();

            Assert.Null(FlasherApi.Token);
            Assert.Equal(string.Empty, SessionState.CurrentUsername);
            Assert.Empty(SessionState.Permissions);
            Assert.Empty(SessionState.Firmwares);
            Assert.True(SessionState.CanFlash);
            Assert.Equal(string.Empty, SessionState.CurrentImporterName);
            var cleared = SettingsStore.LoadSettings();
            // Logout leaves empty strings, not nulls, in the saved token, user and config.
            Assert.Equal((string.Empty, string.Empty, string.Empty), (cleared.AuthToken, cleared.LastUser, cleared.LastConfigJson));
        }

        [Fact]
        public async Task AFailedLoginReportsItsErrorAndSavesNoToken()
        {
            // A failed login must not write a token into the settings file, which starts empty in
            // this fresh folder.
            bool ok = await SessionState.LoginAsync("u@x", "secret", "1234");

            Assert.False(ok);
            Assert.False(string.IsNullOrEmpty(SessionState.LastError));
            Assert.True(string.IsNullOrEmpty(SettingsStore.LoadSettings().AuthToken));
        }

        [Fact]
        public void PackagesEncryptAndDecryptAndATamperedOneIsRefused()
        {
            var plain = new byte[1000];
            // Seed 1 makes the 1000 bytes the same on every run.
            new Random(1).NextBytes(plain);
            var encrypted = PackageEncryption.Encrypt(plain);
            Assert.Equal(plain, PackageEncryption.Decrypt(encrypted));

            string encPath = Path.Combine(_configHome, "fw.pac.enc");
            string plainPath = Path.Combine(_configHome, "fw.pac");
            File.WriteAllBytes(plainPath, plain);
            // IsEncryptedFile must accept the encrypted output and refuse the plain input it was
            // made from.
            PackageEncryption.EncryptFile(plainPath, encPath);
            Assert.True(PackageEncryption.IsEncryptedFile(encPath));
            Assert.False(PackageEncryption.IsEncryptedFile(plainPath));

            // Flipping the lowest bit of the last byte must make Decrypt throw. ThrowsAny also
            // accepts subclasses of CryptographicException, so the check is only that tampering is
            // refused rather than decrypted to altered bytes.
            encrypted[encrypted.Length - 1] ^= 0x01;
            Assert.ThrowsAny<CryptographicException>(() => PackageEncryption.Decrypt(encrypted));
        }
    }
}
