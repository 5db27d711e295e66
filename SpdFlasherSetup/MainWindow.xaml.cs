/*
 * Runs a setup wizard that takes a four-character importer code, fetches that importer's branding
 * from a web service, and installs the bundled app under a branded name. Command-line arguments
 * can prefill the code and fix the install folder. A four-character code starts the fetch at once,
 * and a successful fetch jumps to the install step and begins installing without waiting for a
 * click. _currentStep decides which panel and buttons UpdateWizardStep shows. The branding fields
 * set by LoadImporterBranding feed the folder name, the shortcut names, the icon and the welcome
 * text that ApplyLanguage restores after a language switch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SpdFlasherSetup
{
    public partial class MainWindow : System.Windows.Window
    {
        private string _importerName = "";
        private string _importerLogoUrl = "";
        private string _customTitle = "";
        /// <summary>
        /// Wizard position from 1 to 4; Next_Click and Back_Click change it, and
        /// LoadImporterBranding sets it straight to 3.
        /// </summary>
        private int _currentStep = 1;
        private string _prefilledImporterCode = "";
        /// <summary>
        /// Set only from --target-dir; when non-empty, Install_Click installs here instead of the
        /// per-brand folder under Program Files (x86).
        /// </summary>
        private string _targetInstallPath = "";

        public MainWindow()
        {
            InitializeComponent();
            // Arguments are read first so the prefilled code and target folder are known before
            // the wizard is drawn.
            LoadUpdateArguments();
            InitializeLanguage();
            UpdateWizardStep();

            // Prefill code for update/repair flows so branding can load instantly.
            if (!string.IsNullOrWhiteSpace(_prefilledImporterCode))
            {
                // This runs after the language resources are applied, because setting the text
                // raises CodeBox_TextChanged. A prefilled code always has four characters, so it
                // goes straight into the branding fetch and then the automatic install, with no
                // user input.
                CodeBox.Text = _prefilledImporterCode;
            }
        }

        private void LoadUpdateArguments()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // The loop stops one short of the end so args[i + 1] always exists; a flag given
                // as the last argument has no value and is ignored. Example: "--importer-code AB12
                // --target-dir "C:\Apps\X"" sets both fields.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (string.Equals(args[i], "--importer-code", StringComparison.OrdinalIgnoreCase))
                    {
                        string code = (args[i + 1] ?? string.Empty).Trim();
                        // A code of any length other than four after trimming is dropped, which
                        // matches the length CodeBox_TextChanged reacts to.
                        if (code.Length == 4)
                        {
                            _prefilledImporterCode = code;
                        }
                    }

                    if (string.Equals(args[i], "--target-dir", StringComparison.OrdinalIgnoreCase))
                    {
                        string dir = (args[i + 1] ?? string.Empty).Trim().Trim('"');
                        if (!string.IsNullOrWhiteSpace(dir))
                        {
                            _targetInstallPath = dir;
                        }
                    }
                }

                // When no valid code was passed, the code is taken from the importer.conf that
                // Install_Click wrote into the target folder on an earlier install.
                if (string.IsNullOrWhiteSpace(_prefilledImporterCode) && !string.IsNullOrWhiteSpace(_targetInstallPath))
                {
                    string confPath = System.IO.Path.Combine(_targetInstallPath, "importer.conf");
                    if (System.IO.File.Exists(confPath))
                    {
                        string fallbackCode = System.IO.File.ReadAllText(confPath).Trim();
                        if (!string.IsNullOrWhiteSpace(fallbackCode) && fallbackCode.Length == 4)
                        {
                            _prefilledImporterCode = fallbackCode;
                        }
                    }
                }
            }
            catch { /* Ignore argument parsing errors */ }
        }

        private void InitializeLanguage()
        {
            // Default language is always Hebrew; system settings are ignored.
            string startCulture = "he";

            // Select the item in ComboBox and apply
            foreach (var item in LangCombo.Items)
            {
                if (item is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag.ToString() == startCulture)
                {
                    LangCombo.SelectedItem = cbi;
                    break;
                }
            }
            
            // If no item carries the "he" tag, the second item is selected so the combo box is
            // never left empty.
            if (LangCombo.SelectedItem == null) LangCombo.SelectedIndex = 1;
            
            ApplyLanguage(startCulture);
        }

        private void LangCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (LangCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag != null)
            {
                ApplyLanguage(item.Tag.ToString());
            }
        }

        private void ApplyLanguage(string culture)
        {
            try
            {
                string dictFile = $"Strings.{culture}.xaml";
                // Only one language dictionary is merged at a time: the Clear below removes the
                // previous language before the new one is added.
                var dict = new ResourceDictionary { Source = new Uri($"Resources/{dictFile}", UriKind.Relative) };
                
                this.Resources.MergedDictionaries.Clear();
                this.Resources.MergedDictionaries.Add(dict);
                
                // Only "he" and "yi" switch the whole window to right-to-left layout; every other
                // culture uses left-to-right.
                this.FlowDirection = (culture == "he" || culture == "yi") 
                    ? System.Windows.FlowDirection.RightToLeft 
                    : System.Windows.FlowDirection.LeftToRight;

                // Re-trigger welcome text if it was already showing
                if (!string.IsNullOrEmpty(_importerName) || !string.IsNullOrEmpty(_customTitle))
                {
                     // Branding text comes from the server, not from the dictionary, so it is
                     // written back here; the custom title wins over the importer name, as in
                     // LoadImporterBranding.
                     WelcomeText.Text = !string.IsNullOrEmpty(_customTitle) ? _customTitle : _importerName;
                }
            }
            catch { } // Fallback to default resources if file missing
        }

        private void UpdateWizardStep()
        {
            Step1.Visibility = _currentStep == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Step2.Visibility = _currentStep == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Step3.Visibility = _currentStep == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Step4.Visibility = _currentStep == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            string desc = this.FindResource("StepDescription") as string ?? "Step {0} of 3";
            // The counter is capped at 3, so step 4 would still read as step 3; at step 4 the
            // counter is hidden anyway.
            StepCounter.Text = string.Format(desc, Math.Min(_currentStep, 3));
            StepCounter.Visibility = _currentStep < 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            BackBtn.Visibility = (_currentStep > 1 && _currentStep < 4) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            NextBtn.Visibility = _currentStep < 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            FinishBtn.Visibility = _currentStep == 4 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Set focus on entry steps without requiring manual click.
            if (_currentStep == 1)
            {
                // Focus is queued at ContextIdle so it runs after layout has made the new panel
                // visible, since a collapsed element cannot take focus.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => NextBtn.Focus()), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            if (_currentStep == 2)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => CodeBox.Focus()), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            // Final Step Handling
            if (_currentStep == 3)
            {
                NextBtn.Content = this.FindResource("InstallNow") as string;
            }
            else
            {
                NextBtn.Content = this.FindResource("NextBtn") as string;
            }

            // Gating logic
            if (_currentStep == 2 && string.IsNullOrEmpty(_importerName))
            {
                NextBtn.IsEnabled = false;
            }
            else if (_currentStep == 3 && ProgressArea.Visibility == System.Windows.Visibility.Visible)
            {
                NextBtn.IsEnabled = false;
                BackBtn.IsEnabled = false;
            }
            else
            {
                NextBtn.IsEnabled = true;
                BackBtn.IsEnabled = true;
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // On step 3 the Next button is the install button, so it starts the install instead of
            // moving forward.
            if (_currentStep == 3)
            {
                Install_Click(sender, e);
                return;
            }
            _currentStep++;
            UpdateWizardStep();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep > 1)
            {
                _currentStep--;
                UpdateWizardStep();
            }
        }

        private async void CodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Exactly four characters starts a fetch. The box is disabled meanwhile so its text
            // cannot change during the request. Any other length clears the branding names, which
            // keeps Next disabled on step 2.
            if (CodeBox.Text.Length == 4)
            {
                CodeBox.IsEnabled = false;
                await LoadImporterBranding(CodeBox.Text);
                CodeBox.IsEnabled = true;
            }
            else
            {
                _importerName = "";
                _customTitle = "";
                NextBtn.IsEnabled = false;
            }
        }

        private async Task LoadImporterBranding(string code)
        {
            BrandStatusText.Text = this.FindResource("FetchingInfo") as string;
            ProgressIndicator.Visibility = System.Windows.Visibility.Visible;
            NextBtn.IsEnabled = false;

            try
            {
                // The 10-second timeout applies to both the branding request and the logo download
                // below, since both use this client.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                string url = $"https://vendor.example/flasher/api/get-branding.php?code={code}";
                var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // A success response without a "branding" property falls through: the status
                    // keeps the fetching message and Next stays disabled. A missing property
                    // inside "branding" makes GetProperty throw, which lands in the
                    // connection-failed branch.
                    if (doc.RootElement.TryGetProperty("branding", out var brand))
                    {
                        _importerName = brand.GetProperty("importer_name").GetString();
                        _customTitle = brand.GetProperty("custom_title").GetString();
                        _importerLogoUrl = brand.GetProperty("app_logo_url").GetString();

                        string display = !string.IsNullOrEmpty(_customTitle) ? _customTitle : _importerName;
                        WelcomeText.Text = display;
                        BrandStatusText.Text = display;
                        NextBtn.IsEnabled = true;

                        if (!string.IsNullOrEmpty(_importerLogoUrl))
                        {
                            try {
                                // A failed logo download only leaves the image empty; the branding
                                // still counts as loaded.
                                var bytes = await client.GetByteArrayAsync(_importerLogoUrl);
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.StreamSource = new MemoryStream(bytes);
                                bitmap.EndInit();
                                LogoImage.Source = bitmap;
                            } catch { }
                        }

                        // Jump to install step immediately upon finding branding
                        _currentStep = 3;
                        UpdateWizardStep();
                        
                        // Auto-install for 4-digit code flow
                        Install_Click(null, null);
                        // Install_Click is async void and is not awaited, so this method returns
                        // while the install goes on.
                        return;
                    }
                }
                else
                {
                    // Only non-success HTTP statuses get the invalid-code message. Timeouts,
                    // network errors and malformed JSON go to the catch below.
                    BrandStatusText.Text = this.FindResource("InvalidCode") as string ?? "Invalid Code";
                    // Highlight/Focus again to make sure user sees it and can retry
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        CodeBox.Focus();
                        CodeBox.SelectAll();
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
            catch {
                BrandStatusText.Text = this.FindResource("ConnectionFailed") as string ?? "Connection Failed";
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    CodeBox.Focus();
                    CodeBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            finally
            {
                // The spinner is hidden on every path, including the early return after an install
                // has been started.
                ProgressIndicator.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            NextBtn.IsEnabled = false;
            BackBtn.IsEnabled = false;
            ProgressArea.Visibility = System.Windows.Visibility.Visible;
            InstallReadyText.Visibility = System.Windows.Visibility.Collapsed;
            
            StatusText.Text = this.FindResource("Preparing") as string;
            
            try
            {
                // The brand name is both the install folder name and the shortcut name, so it is
                // cleaned for file-system use. Example: "Acme: Tools." becomes "Acme_ Tools".
                string brandName = !string.IsNullOrEmpty(_customTitle) ? _customTitle : _importerName;
                if (string.IsNullOrEmpty(brandName)) brandName = "Flasher"; // Generic fallback
                brandName = ToFolderName(brandName);

                // Use the target directory given for updates, else a per-brand folder
                string installPath;
                if (!string.IsNullOrWhiteSpace(_targetInstallPath))
                {
                    installPath = _targetInstallPath;
                }
                else
                {
                    string parentDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Flasher");
                    installPath = System.IO.Path.Combine(parentDir, brandName);
                }
                
                Directory.CreateDirectory(installPath);

                // 1. Extract
                StatusText.Text = this.FindResource("Extracting") as string;
                await ExtractAppFiles(installPath);

                // 2. Save Config
                File.WriteAllText(Path.Combine(installPath, "importer.conf"), CodeBox.Text);

                // 3. Grab Icon
                string iconPath = "";
                if (!string.IsNullOrEmpty(_importerLogoUrl))
                {
                    try {
                        using var iconClient = new HttpClient();
                        // The logo is downloaded again here with its own client; if this fails,
                        // iconPath stays empty and the shortcuts use the executable's icon.
                        var iconBytes = await iconClient.GetByteArrayAsync(_importerLogoUrl);
                        iconPath = Path.Combine(installPath, "branding.ico");
                        CreateIcoFromPng(iconBytes, iconPath);
                    } catch { }
                }

                // 4. Shortcuts
                StatusText.Text = this.FindResource("SettingUp") as string;
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string startMenu = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                
                CreateShortcut(installPath, desktop, brandName, iconPath);
                CreateShortcut(installPath, startMenu, brandName, iconPath);

                // 5. Launch and Exit Setup
                string exePath = System.IO.Path.Combine(installPath, "SpdFlasherGui.exe");
                // Setup shuts down whether or not the app executable was found.
                if (File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = installPath, UseShellExecute = true });
                }
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex) {
                // On failure the progress area is hidden and the buttons are re-enabled, so step 3
                // becomes usable again and the user can retry the install.
                System.Windows.MessageBox.Show((this.FindResource("InstallFailed") as string ?? "Installation failed: ") + ex.Message);
                NextBtn.IsEnabled = true;
                BackBtn.IsEnabled = true;
                ProgressArea.Visibility = System.Windows.Visibility.Collapsed;
                InstallReadyText.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private async Task ExtractAppFiles(string dest)
        {
            // The window's resources are read on the UI thread, before the worker starts.
            string bundleNotFound = this.FindResource("BundleNotFound") as string ?? "Could not find app bundle.";
            await Task.Run(() => {
                var assembly = Assembly.GetExecutingAssembly();
                // The app bundle is a zip embedded in this assembly under a fixed resource name;
                // without it the whole install fails with the localized message.
                using var zipStream = assembly.GetManifestResourceStream("SpdFlasherSetup.Resources.app.zip");
                if (zipStream == null) throw new Exception(bundleNotFound);

                using var archive = new ZipArchive(zipStream);
                foreach (var entry in archive.Entries)
                {
                    string path = System.IO.Path.Combine(dest, entry.FullName);
                    string? dir = System.IO.Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);

                    // Directory entries have an empty Name and only get their folder created; file
                    // entries overwrite whatever is already there, which lets an update replace an
                    // existing install.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        entry.ExtractToFile(path, overwrite: true);
                    }
                }
            });
        }

        /// <summary>
        /// Wraps the PNG bytes unchanged in a single-image icon container. The header (6 bytes) and
        /// one directory entry (16 bytes) make up 22 bytes, which is why the image data offset is
        /// written as 22.
        /// </summary>
        private void CreateIcoFromPng(byte[] pngBytes, string outPath)
        {
            try {
                using (var ms = new System.IO.MemoryStream())
                using (var bw = new System.IO.BinaryWriter(ms)) {
                    bw.Write((Int16)0); bw.Write((Int16)1); bw.Write((Int16)1);
                    bw.Write((byte)128); bw.Write((byte)128); bw.Write((byte)0); bw.Write((byte)0);
                    bw.Write((Int16)1); bw.Write((Int16)32);
                    bw.Write(pngBytes.Length); bw.Write(22); bw.Write(pngBytes);
                    bw.Flush();
                    File.WriteAllBytes(outPath, ms.ToArray());
                }
            } catch { }
        }

        private void CreateShortcut(string targetDir, string folder, string shortcutName, string iconPath)
        {
            try {
                string target = System.IO.Path.Combine(targetDir, "SpdFlasherGui.exe");
                string shortcutPath = System.IO.Path.Combine(folder, shortcutName + ".lnk");
                string iconCmd = !string.IsNullOrEmpty(iconPath) ? $"$Shortcut.IconLocation = '{EscapePowerShell(iconPath)}'" : "";
                string ps = $@"
$WshShell = New-Object -ComObject WScript.Shell
$Shortcut = $WshShell.CreateShortcut('{EscapePowerShell(shortcutPath)}')
$Shortcut.TargetPath = '{EscapePowerShell(target)}'
$Shortcut.WorkingDirectory = '{EscapePowerShell(targetDir)}'
{iconCmd}
$Shortcut.Save()";
                // PowerShell's -EncodedCommand takes Base64 of UTF-16LE text, which is what
                // Encoding.Unicode gives. This avoids quoting the multi-line script on the command
                // line.
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
                // The PowerShell process is not waited on, so a failure inside the script is never
                // reported back to setup.
                Process.Start(new ProcessStartInfo("powershell", $"-NoProfile -EncodedCommand {encoded}") { CreateNoWindow = true, UseShellExecute = false }); 
            } catch { }
        }

        private static string ToFolderName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }
            // After replacement, surrounding spaces and trailing dots are removed. A name like
            // "..." reduces to an empty string and falls back to "Flasher".
            string result = new string(chars).Trim().TrimEnd('.').Trim();
            return string.IsNullOrEmpty(result) ? "Flasher" : result;
        }

        private static string EscapePowerShell(string value)
        {
            // Paths are placed inside single-quoted PowerShell strings, where a quote is escaped
            // by doubling it. PowerShell also treats the curly single-quote characters as quotes,
            // so those are doubled too. Example: "it's" becomes "it''s".
            return value
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Exits at once from any step, including while an install is in progress.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e) => System.Windows.Application.Current.Shutdown();
    }
}
