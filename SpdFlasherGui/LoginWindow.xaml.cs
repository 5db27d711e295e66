/*
 * Runs the login and registration window. On construction it may read a four-character code from
 * importer.conf next to the executable into DefaultValues.ImporterCode, then fills the language
 * list and decides whether the code field is shown. Picking a language swaps the merged string
 * dictionary, saves the choice through SettingsStore and refreshes the mode texts, while a
 * four-character code fetches branding (subtitle and logo) from FlasherApi. Action_Click validates
 * the fields, calls SessionState to log in or register, and on success opens MainWindow and closes
 * this window; on failure it shows a translated error and plays ErrorShake.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SpdFlasherGui.Core;
using Flashing;

namespace SpdFlasherGui
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Chooses between login and registration; ToggleMode_Click flips it, and UpdateModeText
        /// and Action_Click read it to pick texts, visible fields and which SessionState call to
        /// make.
        /// </summary>
        private bool _isRegisterMode = false;

        public LoginWindow()
        {
            InitializeComponent();
            
            this.Loaded += (s, e) =>
            {
                this.Activate();
                // Setting Topmost on and then straight off lifts the window above other windows
                // without leaving it pinned there.
                this.Topmost = true;
                this.Topmost = false;
                this.Focus();
            };
            
            // Try to load the hardcoded code if it exists in the same folder as the EXE
            try
            {
                // The path is built from the application's base directory, not the current working
                // directory, so the file must sit beside the executable.
                string confPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "importer.conf");
                if (File.Exists(confPath))
                {
                    // Read failures are swallowed, leaving DefaultValues.ImporterCode unchanged so the
                    // code field stays available.
                    string loadedCode = File.ReadAllText(confPath).Trim();
                    // Strict validation: exactly 4 chars
                    if (!string.IsNullOrEmpty(loadedCode) && loadedCode.Length == 4)
                    {
                        // Example: a file holding " AB12" plus a newline trims to "AB12", length
                        // 4, and is accepted; "ABC" or "ABCDE" is ignored.
                        DefaultValues.ImporterCode = loadedCode;
                    }
                }
            }
            catch { }

            // The title is set once, before InitializeLanguages runs; ApplyLanguage never resets
            // it, so it keeps the text from whatever dictionary was merged at this point.
            this.Title = Application.Current.TryFindResource("Str_AppName") as string ?? "Flasher";
            InitializeLanguages();
        }

        private void InitializeLanguages()
        {
            // Clearing first keeps a repeated call from adding the languages twice;
            // DisplayMemberPath shows each anonymous item's Name.
            LangCombo.Items.Clear();
            LangCombo.DisplayMemberPath = "Name";
            
            // The order of this array fixes the combo indices, and TranslateError treats index 1
            // as English; the items are anonymous, so LangCombo_SelectionChanged reads them
            // through dynamic.
            var languages = new[]
            {
                new { Name = "עברית", Code = "he", Direction = FlowDirection.RightToLeft },
                new { Name = "English", Code = "en", Direction = FlowDirection.LeftToRight },
                new { Name = "יידיש", Code = "yi", Direction = FlowDirection.RightToLeft }
            };
            foreach (var lang in languages)
            {
                LangCombo.Items.Add(lang);
            }
            
            var settings = SettingsStore.LoadSettings();
            string lastLang = settings.LastLanguage ?? "he";
            
            int defaultIndex = Array.FindIndex(languages, l => l.Code == lastLang);
            // Example: a saved "yi" gives index 2, while an unknown saved code makes FindIndex
            // return -1 and selects index 0, Hebrew.
            LangCombo.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;
            
            // See if a code was provided in the EXE or settings
            if (!string.IsNullOrEmpty(DefaultValues.ImporterCode))
            {
                // Hardcoded Build or previously loaded: Hide input and use what we have
                ImporterCodeBox.Text = DefaultValues.ImporterCode;
                // With a built-in code the subtitle starts at DefaultValues.DefaultSubtitle, and
                // this method starts no branding fetch of its own.
                ImporterCodePanel.Visibility = Visibility.Collapsed;
                SubtitleText.Text = DefaultValues.DefaultSubtitle;
            }
            else
            {
                // Action_Click saves the typed code before it authenticates, so a code from an
                // earlier attempt appears here even if that attempt failed.
                ImporterCodeBox.Text = settings.ImporterCode ?? "";
                ImporterCodePanel.Visibility = Visibility.Visible;
                
                // If we have a saved code, try to fetch branding immediately
                if (!string.IsNullOrEmpty(ImporterCodeBox.Text))
                {
                    // The task is discarded so window setup does not wait; the branding is applied
                    // whenever the request finishes.
                    _ = FetchAndApplyBranding(ImporterCodeBox.Text);
                }
            }
        }

        /// <summary>
        /// Only a text of exactly four characters starts a fetch; shorter or longer text leaves the
        /// current branding as it is.
        /// </summary>
        private async void ImporterCodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // If we typed a 4-char code, fetch its branding preview
            if (ImporterCodeBox.Text.Length == 4)
            {
                await FetchAndApplyBranding(ImporterCodeBox.Text);
            }
        }

        private async Task FetchAndApplyBranding(string code)
        {
            var branding = await FlasherApi.GetBranding(code);
            // A null response or null Branding changes nothing; a null CustomTitle falls back to
            // the default subtitle, and an empty logo URL keeps the current logo.
            if (branding?.Branding != null)
            {
                SubtitleText.Text = branding.Branding.CustomTitle ?? DefaultValues.DefaultSubtitle;
                
                if (!string.IsNullOrEmpty(branding.Branding.AppLogoUrl))
                {
                    await LoadLogoAsync(branding.Branding.AppLogoUrl);
                }
            }
        }

        private async Task LoadLogoAsync(string url)
        {
            try
            {
                // The whole image is downloaded into memory before decoding.
                using var client = new HttpClient();
                var imageBytes = await client.GetByteArrayAsync(url);
                using var ms = new MemoryStream(imageBytes);
                
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = ms;
                // OnLoad makes the bitmap read the stream fully during EndInit, so it stays usable
                // after the using disposes the MemoryStream when the method ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                
                // Any network or decoding failure lands in the catch and leaves the previous logo
                // shown.
                LogoImage.Source = bitmap;
            }
            catch { }
        }

        private void LangCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (LangCombo.SelectedItem is not null)
            {
                dynamic selected = LangCombo.SelectedItem;
                string code = selected.Code;
                // Hebrew and Yiddish set the whole window right-to-left; English sets it
                // left-to-right.
                this.FlowDirection = selected.Direction;
                
                ApplyLanguage(code);
                
                // Loading before saving keeps every other stored setting and changes only
                // LastLanguage.
                var settings = SettingsStore.LoadSettings();
                settings.LastLanguage = code;
                SettingsStore.SaveSettings(settings);
                
                // Called after ApplyLanguage so the mode texts are looked up in the newly merged
                // dictionary.
                UpdateModeText();
            }
        }

        private void ApplyLanguage(string lang)
        {
            try
            {
                var dict = new ResourceDictionary();
                // Assigning Source loads the dictionary at once, so a missing file throws here,
                // before any removal, and the current language stays in place.
                dict.Source = new Uri($"Resources/Strings.{lang}.xaml", UriKind.Relative);
                var mergedDicts = Application.Current.Resources.MergedDictionaries;
                // Walking backwards lets RemoveAt drop entries without skipping the next one;
                // every earlier Strings.* dictionary goes, so lookups cannot hit a stale language.
                // Example: [Styles, Strings.he] with "en" becomes [Styles, Strings.en].
                for (int i = mergedDicts.Count - 1; i >= 0; i--)
                {
                    if (mergedDicts[i].Source != null && mergedDicts[i].Source.OriginalString.Contains("Resources/Strings."))
                    {
                        mergedDicts.RemoveAt(i);
                    }
                }
                mergedDicts.Add(dict);
            }
            catch { }
        }

        /// <summary>
        /// Each text falls back to its English literal when the key is missing from the merged
        /// resources.
        /// </summary>
        private void UpdateModeText()
        {
            if (_isRegisterMode)
            {
                TitleText.Text = Application.Current.TryFindResource("Str_RegisterTitle") as string ?? "NEW ACCOUNT";
                ActionButton.Content = Application.Current.TryFindResource("Str_RegisterBtn") as string ?? "REGISTER";
                ToggleModeBtn.Content = Application.Current.TryFindResource("Str_HasAccount") as string ?? "Already have an account? Login";
                RegisterFieldsPanel.Visibility = Visibility.Visible;
            }
            else
            {
                TitleText.Text = Application.Current.TryFindResource("Str_LoginTitle") as string ?? "SPD FLASHER";
                ActionButton.Content = Application.Current.TryFindResource("Str_LoginBtn") as string ?? "LOGIN";
                ToggleModeBtn.Content = Application.Current.TryFindResource("Str_NoAccount") as string ?? "Don't have an account? Register";
                RegisterFieldsPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailBox.Text;
            string password = PasswordBox.Password;
            string code = ImporterCodeBox.Text;
            string fullName = FullNameBox.Text;
            string phone = PhoneBox.Text;

            ErrorText.Text = string.Empty;
            ErrorText.Foreground = Brushes.White;

            // The code is required in both modes; the two message keys differ, but their fallback
            // text is the same.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(code))
            {
                ErrorText.Text = _isRegisterMode 
                    ? (Application.Current.TryFindResource("Str_PleaseFillCode") as string ?? "Please enter email, password and code.")
                    : (Application.Current.TryFindResource("Str_PleaseFill") as string ?? "Please enter email, password and code.");
                ErrorText.Foreground = Brushes.Red;
                ErrorControl.Visibility = Visibility.Visible;
                return;
            }

            if (_isRegisterMode)
            {
                // Name and phone also reject whitespace-only input, while email, password and code
                // are only checked for empty.
                if (string.IsNullOrWhiteSpace(fullName) || string.IsNullOrWhiteSpace(phone))
                {
                    ErrorText.Text = Application.Current.TryFindResource("Str_PleaseFillNamePhone") as string ?? "Please enter your full name and phone number.";
                    ErrorText.Foreground = Brushes.Red;
                    ErrorControl.Visibility = Visibility.Visible;
                    return;
                }
            }

            // The typed code is stored only when no built-in code exists, and it is saved whatever
            // the outcome of the request.
            if (string.IsNullOrEmpty(DefaultValues.ImporterCode))
            {
                var settings = SettingsStore.LoadSettings();
                settings.ImporterCode = code;
                SettingsStore.SaveSettings(settings);
            }

            ErrorText.Text = _isRegisterMode 
                ? (Application.Current.TryFindResource("Str_Registering") as string ?? "Registering...")
                : (Application.Current.TryFindResource("Str_Authenticating") as string ?? "Authenticating...");
            ErrorText.Foreground = Brushes.White;
            ErrorControl.Visibility = Visibility.Visible;
            
            // The button stays disabled while the request runs, so a second click cannot start
            // another login.
            ActionButton.IsEnabled = false;
            bool success;
            if (_isRegisterMode)
            {
                success = await SessionState.RegisterAsync(email, password, code, fullName, phone);
            }
            else
            {
                success = await SessionState.LoginAsync(email, password, code);
            }
            // Re-enabled after either result so the user can retry.
            ActionButton.IsEnabled = true;
            
            if (success)
            {
                // The new main window is shown before this one closes.
                var mainWindow = new MainWindow();
                mainWindow.Show();
                this.Close();
            }
            else
            {
                // TranslateError returns null or empty for an empty LastError, which selects the
                // mode-specific generic message below.
                string errorMsg = TranslateError(SessionState.LastError);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    ErrorText.Text = errorMsg;
                }
                else
                {
                    ErrorText.Text = _isRegisterMode
                        ? (Application.Current.TryFindResource("Str_RegisterFail") as string ?? "Registration failed. Code invalid or User exists.")
                        : (Application.Current.TryFindResource("Str_LoginFail") as string ?? "Login failed. Check your credentials.");
                }
                ErrorText.Foreground = Brushes.Red;
                ErrorControl.Visibility = Visibility.Visible;

                var sb = this.FindResource("ErrorShake") as Storyboard;
                // The null-conditional call skips the animation when the resource is not a
                // Storyboard.
                sb?.Begin();
            }
        }

        private void ToggleMode_Click(object sender, RoutedEventArgs e)
        {
            // Hidden in both modes whenever DefaultValues.ImporterCode is set.
            _isRegisterMode = !_isRegisterMode;
            // Refreshes the title, button texts and the visibility of the registration fields for
            // the new mode.
            UpdateModeText();
            
            // Only show the code if it wasn't hardcoded in the EXE
            if (!string.IsNullOrEmpty(DefaultValues.ImporterCode))
            {
                ImporterCodePanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                ImporterCodePanel.Visibility = Visibility.Visible;
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private string TranslateError(string error)
        {
            // An empty error is handed back unchanged so Action_Click falls back to its generic
            // message.
            if (string.IsNullOrEmpty(error)) return error;

            // Hebrew (index 0) and Yiddish (index 2) are translated; English (index 1) keeps the
            // server's own text.
            if (LangCombo.SelectedIndex == 1) return error;

            // Matching is by lowercase substring, and the first match in this order wins. Example:
            // "Error: Invalid Credentials" lowercases to contain "invalid credentials" and returns
            // Str_InvalidCredentials.
            string lowerErr = error.ToLower();
            if (lowerErr.Contains("invalid credentials")) return Application.Current.TryFindResource("Str_InvalidCredentials") as string ?? "Invalid Credentials";
            if (lowerErr.Contains("user already exists")) return Application.Current.TryFindResource("Str_UserExists") as string ?? "User Already Exists";
            if (lowerErr.Contains("missing fields")) return Application.Current.TryFindResource("Str_MissingFields") as string ?? "Missing Fields";
            if (lowerErr.Contains("invalid importer code")) return Application.Current.TryFindResource("Str_InvalidImporterCode") as string ?? "Invalid Importer Code";
            if (lowerErr.Contains("server response invalid")) return Application.Current.TryFindResource("Str_InvalidServerResponse") as string ?? "Invalid Server Response";
            if (lowerErr.Contains("unknown error")) return Application.Current.TryFindResource("Str_UnknownError") as string ?? "Unknown Error";

            // Messages matching none of the phrases are shown exactly as the server sent them.
            return error;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Pressing the left button anywhere that a child control does not handle drags the
            // whole window.
            this.DragMove();
        }
    }
}
