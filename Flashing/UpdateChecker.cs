/*
 * Checks for a newer release and downloads its package to a temp folder while an UpdateWindow
 * shows progress. It then launches the package with arguments built from a stored importer code
 * and the application's directory. CheckForUpdateAsync is the entry point: the two private helpers
 * feed it launch arguments, and a static flag stops overlapping runs. PackageEncryption separately
 * wraps bytes and files in an AES-GCM container made of a 4-byte marker, a 12-byte nonce, a
 * 16-byte tag and then ciphertext as long as the plaintext. Encrypt and Decrypt each take a key
 * from KeyProvider and wipe it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Resources;
using SpdFlasherGui;

namespace Flashing
{
    /// <summary>
    /// 增强的自动更新服务
    /// </summary>
    internal static class UpdateChecker
    {
        /// <summary>
        /// Re-entry guard, set at the start of CheckForUpdateAsync and cleared in its finally
        /// block, so a call made while another is running returns false at once.
        /// </summary>
        private static bool _isUpdating = false;
        
        /// <summary>
        /// 获取安装包中的导入口令
        /// </summary>
        private static string GetBundledImporterCode()
        {
            // Prefers the trimmed importer code from saved settings and otherwise falls back to
            // the trimmed text of a file beside the executable. Any exception in either lookup,
            // including a failed settings load, yields an empty string, which the caller treats as
            // "add no code argument".
            try
            {
                var settings = SettingsStore.LoadSettings();
                if (!string.IsNullOrWhiteSpace(settings.ImporterCode))
                    return settings.ImporterCode.Trim();

                var localFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.DecodedString400());
                if (File.Exists(localFile))
                {
                    var text = File.ReadAllText(localFile).Trim();
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// 获取当前应用目录
        /// </summary>
        private static string GetCurrentAppDirectory()
        {
            // Strips trailing separators from the base directory, e.g. C:\App\ becomes C:\App; a
            // blank directory or an exception gives an empty string, which drops the directory
            // argument.
            try
            {
                var appDir = AppDomain.CurrentDomain.BaseDirectory?.Trim();
                if (!string.IsNullOrWhiteSpace(appDir))
                    return appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// 执行自动更新检查
        /// </summary>
        /// <returns>true 表示找到更新并启动安装包，false 表示不需要更新或检查失败</returns>
        public static async Task<bool> CheckForUpdateAsync()
        {
            if (_isUpdating) return false;
            _isUpdating = true;
            UpdateWindow? progressWindow = null;
            try
            {
                // 获取更新信息
                var result = await FlasherApi.CheckForUpdate();
                // A null result, error text, no update or a blank package URL each end the check
                // before any window is shown; the finally block still clears the guard.
                if (result == null || !string.IsNullOrEmpty(result.Error) || !result.HasUpdate ||
                    string.IsNullOrWhiteSpace(result.PackageUrl))
                    return false;

                // 显示更新窗口
                progressWindow = new UpdateWindow();
                progressWindow.SetVersions(result.CurrentVersion, result.LatestVersion);
                progressWindow.SetReleaseNotes(result.ReleaseNotes);
                // Each label tries an application resource first and falls back to a string-table
                // entry when the resource is missing or not a string.
                progressWindow.SetStatus(Application.Current.TryFindResource(StringTable.DecodedString558()) as string ?? StringTable.DecodedString559());
                progressWindow.SetProgress(0, Application.Current.TryFindResource(StringTable.DecodedString560()) as string ?? StringTable.DecodedString561());
                progressWindow.Show();
                progressWindow.UpdateLayout();
                // Yields at Background priority so the dispatcher can render the newly shown
                // window before the download starts.
                await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

                // 准备下载路径
                var tempDir = Path.Combine(Path.GetTempPath(), StringTable.DecodedString562());
                Directory.CreateDirectory(tempDir);
                // The file name embeds the latest version, and FileMode.Create below truncates, so
                // a repeated download of the same version overwrites the earlier file.
                var packagePath = Path.Combine(tempDir, $"{StringTable.DecodedString563()}{result.LatestVersion}{StringTable.DecodedString564()}");

                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(15);
                // ResponseHeadersRead returns once headers arrive, so the body is streamed in
                // chunks below instead of being buffered whole in memory.
                using var response = await httpClient.GetAsync(result.PackageUrl, HttpCompletionOption.ResponseHeadersRead);
                // A non-success status throws and lands in the catch block, which shows a warning
                // and returns false.
                response.EnsureSuccessStatusCode();

                // A missing length becomes -1; that and a zero length both switch progress to a
                // downloaded-size display.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var canReportPercent = totalBytes > 0;
                progressWindow.SetStatus(Application.Current.TryFindResource(StringTable.DecodedString565()) as string ?? StringTable.DecodedString566());

                await using (var contentStream = await response.Content.ReadAsStreamAsync())
                await using (var fileStream = new FileStream(packagePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int read;

                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        if (canReportPercent)
                        {
                            // Example: 40,960,000 of 81,920,000 bytes read gives 50.0.
                            var percent = Math.Round(totalRead / (double)totalBytes * 100.0, 1);
                            progressWindow.SetProgress(percent, $"{percent.ToString(StringTable.DecodedString567())}{StringTable.DecodedString568()}");
                        }
                        else
                        {
                            // Without a known total the bar stays at 0 and only the text changes,
                            // e.g. 5,242,880 bytes read gives 5.0.
                            var mb = Math.Round(totalRead / 1024.0 / 1024.0, 1);
                            progressWindow.SetProgress(0, $"{mb.ToString(StringTable.DecodedString567())}{StringTable.DecodedString569()}");
                        }

                        // Yields after every chunk so the window repaints between reads.
                        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }

                progressWindow.SetStatus(Application.Current.TryFindResource(StringTable.DecodedString570()) as string ?? StringTable.DecodedString571());
                // Sets 100 explicitly, because the size-only path never moves the bar.
                progressWindow.SetProgress(100, StringTable.DecodedString572());
                await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

                // 检测是否有导入口令
                var explicitCode = GetBundledImporterCode();
                var currentAppDir = GetCurrentAppDirectory();
                
                // Starts from the same string-table entry used for DefaultValues.ImporterCode.
                // Double quotes are removed from each inserted value before it goes between its
                // string-table prefix and suffix, and the whole string is trimmed at launch.
                var args = StringTable.DecodedString91();
                if (!string.IsNullOrWhiteSpace(explicitCode))
                    args += StringTable.DecodedString573() + explicitCode.Replace("\"", string.Empty) + StringTable.DecodedString574();
                if (!string.IsNullOrWhiteSpace(currentAppDir))
                    args += StringTable.DecodedString575() + currentAppDir.Replace("\"", string.Empty) + StringTable.DecodedString576();

                // 启动更新安装包
                Process.Start(new ProcessStartInfo
                {
                    FileName = packagePath,
                    Arguments = args.Trim(),
                    UseShellExecute = true
                });

                // UseShellExecute lets the shell open the package by its file type. True is
                // returned right after the launch without waiting for the installer, and the
                // progress window stays open.
                return true;
            }
            catch (Exception ex)
            {
                // Network, status, file and launch failures all end here: a warning with the
                // exception message, closing the window if it was created, and false.
                MessageBox.Show($"{Application.Current.TryFindResource(StringTable.DecodedString577()) as string ?? StringTable.DecodedString578()}{StringTable.DecodedString141()}{ex.Message}",
                    Application.Current.TryFindResource(StringTable.DecodedString579()) as string ?? StringTable.DecodedString580(),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                progressWindow?.Close();
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early return, so later checks are not
                // blocked.
                _isUpdating = false;
            }
        }
    }

    /// <summary>
    /// 统一校验与加解密工具
    /// </summary>
    public static class PackageEncryption
    {
        /// <summary>
        /// Every container starts with this 4-byte marker, compared byte by byte.
        /// </summary>
        private static readonly byte[] MAGIC = { 0x46, 0x45, 0x4E, 0x43 };
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;
        /// <summary>
        /// 4 + 12 + 16 = 32 bytes, so a 32-byte input counts as a container with empty ciphertext.
        /// </summary>
        private const int HEADER_SIZE = 4 + NONCE_SIZE + TAG_SIZE;

        public static bool IsEncrypted(byte[] data)
        {
            if (data == null || data.Length < HEADER_SIZE) return false;
            return data[0] == MAGIC[0] && data[1] == MAGIC[1] &&
                   data[2] == MAGIC[2] && data[3] == MAGIC[3];
        }

        public static bool IsEncryptedFile(string path)
        {
            // A missing file or one shorter than 32 bytes returns false; otherwise only the first
            // 4 bytes are read and compared.
            if (!File.Exists(path)) return false;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            if (fs.Length < HEADER_SIZE) return false;
            var header = new byte[4];
            fs.Read(header, 0, 4);
            return header[0] == MAGIC[0] && header[1] == MAGIC[1] &&
                   header[2] == MAGIC[2] && header[3] == MAGIC[3];
        }

        /// <summary>
        /// Nonce comes from bytes 4–15, tag from 16–31, ciphertext from 32 onward, e.g. 132 bytes
        /// of input give 100 bytes of plaintext. AesGcm.Decrypt throws CryptographicException when
        /// the tag does not match, so altered data or a wrong key fails instead of returning
        /// garbage.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static byte[] Decrypt(byte[] encData)
        {
            if (encData == null || encData.Length < HEADER_SIZE)
                throw new CryptographicException(StringTable.DecodedString401());
            if (!IsEncrypted(encData))
                throw new CryptographicException(StringTable.DecodedString402());

            var nonce = new byte[NONCE_SIZE];
            Array.Copy(encData, 4, nonce, 0, NONCE_SIZE);

            var tag = new byte[TAG_SIZE];
            Array.Copy(encData, 4 + NONCE_SIZE, tag, 0, TAG_SIZE);

            var cipherLen = encData.Length - HEADER_SIZE;
            var cipher = new byte[cipherLen];
            Array.Copy(encData, HEADER_SIZE, cipher, 0, cipherLen);

            var plain = new byte[cipherLen];
            var key = KeyProvider.DeriveKey();
            try
            {
                using var aes = new AesGcm(key);
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            finally
            {
                // Wipes the key even when decryption throws.
                KeyProvider.WipeBytes(key);
            }

            return plain;
        }

        /// <summary>
        /// Empty input is rejected. Each call draws a fresh random nonce, so the same plaintext
        /// encrypts differently each time; the output is 32 + n bytes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static byte[] Encrypt(byte[] plainData)
        {
            if (plainData == null || plainData.Length == 0)
                throw new ArgumentException(StringTable.DecodedString403());

            var nonce = new byte[NONCE_SIZE];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonce);

            var cipher = new byte[plainData.Length];
            var tag = new byte[TAG_SIZE];
            var key = KeyProvider.DeriveKey();
            try
            {
                using var aes = new AesGcm(key);
                aes.Encrypt(nonce, plainData, cipher, tag);
            }
            finally
            {
                KeyProvider.WipeBytes(key);
            }

            // Writes the same offsets Decrypt reads: marker, nonce, tag, then ciphertext.
            var result = new byte[HEADER_SIZE + cipher.Length];
            Array.Copy(MAGIC, 0, result, 0, 4);
            Array.Copy(nonce, 0, result, 4, NONCE_SIZE);
            Array.Copy(tag, 0, result, 4 + NONCE_SIZE, TAG_SIZE);
            Array.Copy(cipher, 0, result, HEADER_SIZE, cipher.Length);
            return result;
        }

        /// <summary>
        /// Loads the whole file into memory before decrypting.
        /// </summary>
        public static byte[] DecryptFile(string path) => Decrypt(File.ReadAllBytes(path));

        public static void DecryptFile(string encPath, string outputPath)
        {
            var plain = DecryptFile(encPath);
            // Overwrites any existing output file, and only after decryption has succeeded.
            File.WriteAllBytes(outputPath, plain);
        }

        public static void EncryptFile(string plainPath, string encPath)
        {
            var enc = Encrypt(File.ReadAllBytes(plainPath));
            // Overwrites any existing file at the encrypted path.
            File.WriteAllBytes(encPath, enc);
        }
    }
}
