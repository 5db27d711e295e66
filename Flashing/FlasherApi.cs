/*
 * Wraps the calls to a remote server behind static async methods. Two static HttpClient instances
 * are shared: one with a 30-second timeout for ordinary requests, and one with a six-hour timeout
 * used only for firmware uploads. Setting Token writes the authorization header onto both clients,
 * so it must be set before any call that needs credentials. Every method that sends a request
 * catches any exception and turns it into an Error field on the result, or into false, instead of
 * throwing. Uploads stream the file through the nested ProgressStream, and upload failures and
 * flash reports are appended to a local debug log.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Resources;

namespace Flashing;

/// <summary>
/// Сервис для взаимодействия с API сервера
/// </summary>
public class FlasherApi
{
    /// <summary>
    /// Used by every request except the firmware upload. Because it is static, its default headers,
    /// including authorization, apply to all callers at once.
    /// </summary>
    private static readonly HttpClient _httpClient;
    /// <summary>
    /// Used only by UploadFirmware. Its six-hour timeout keeps long file transfers from hitting the
    /// 30-second limit of the other client.
    /// </summary>
    private static readonly HttpClient _uploadClient;
    private const string BaseUrl = "https://flasher-portal.example/flasher/api/";
    /// <summary>
    /// Used for every response deserialization here. Case-insensitive names and numbers accepted
    /// from JSON strings let a field sent as "5" fill a numeric property. Request bodies sent
    /// through PostAsJsonAsync or JsonSerializer.Serialize do not use these options.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Backing field for Token. Null or empty means requests go out without an authorization
    /// header.
    /// </summary>
    private static string? _token;

    public static string? Token
    {
        get => _token;
        // Writing the token updates both clients together, so uploads and ordinary calls carry the
        // same credential. An empty string clears the header exactly as null does.
        set
        {
            _token = value;
            if (!string.IsNullOrEmpty(value))
            {
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue(StringTable.DecodedString392(), value);
                _uploadClient.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue(StringTable.DecodedString392(), value);
            }
            else
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
                _uploadClient.DefaultRequestHeaders.Authorization = null;
            }
        }
    }

    /// <summary>
    /// Runs once before the class is first used, so both clients and the JSON options exist before
    /// the Token setter or any request touches them.
    /// </summary>
    static FlasherApi()
    {
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        
        _uploadClient = new HttpClient();
        _uploadClient.Timeout = TimeSpan.FromHours(6);
        
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Авторизация клиента в панели по email, паролю и коду импортера.
    /// </summary>
    public static async Task<LoginResponse?> Login(string email, string password, string importerCode)
    {
        // Returns whatever the body deserializes to, whatever the HTTP status, so a server error
        // is visible only through fields the server fills in. A literal null body yields null.
        // Network failures and unparsable bodies become a LoginResponse carrying the exception
        // message.
        try
        {
            var response = await _httpClient.PostAsJsonAsync(StringTable.DecodedString542(), new LoginRequest
            {
                Email = email,
                Password = password,
                ImporterCode = importerCode
            });

            var content = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<LoginResponse>(content, _jsonOptions);

            return result;
        }
        catch (Exception ex)
        {
            return new LoginResponse { Error = ex.Message };
        }
    }

    /// <summary>
    /// Регистрация клиента по заявке импортера.
    /// </summary>
    public static async Task<LoginResponse?> Register(
        string email,
        string password,
        string importerCode,
        string fullName,
        string phone)
    {
        try
        {
            // Posts the same way as Login and parses into the same LoginResponse type, with the
            // same status-agnostic handling.
            var response = await _httpClient.PostAsJsonAsync(StringTable.DecodedString543(), new RegisterRequest
            {
                Email = email,
                Password = password,
                ImporterCode = importerCode,
                FullName = fullName,
                Phone = phone
            });

            var content = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<LoginResponse>(content, _jsonOptions);

            return result;
        }
        catch (Exception ex)
        {
            return new LoginResponse { Error = ex.Message };
        }
    }

    /// <summary>
    /// Получение данных аккаунта.
    /// </summary>
    public static async Task<AppConfig?> GetAccount()
    {
        try
        {
            // Hits the same endpoint as GetAccountStatus but, unlike it, checks the HTTP status
            // before trusting the body.
            var response = await _httpClient.GetAsync(StringTable.DecodedString527());
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // On a failure status, a server-supplied Error field wins. If the body is not
                // valid JSON or has no Error, the parse error is swallowed and a message built
                // from the status code and the raw body is returned instead.
                try
                {
                    var errorResult = JsonSerializer.Deserialize<AppConfig>(content, _jsonOptions);
                    if (errorResult != null && !string.IsNullOrEmpty(errorResult.Error))
                        return errorResult;
                }
                catch { }

                return new AppConfig
                {
                    Error = $"{StringTable.DecodedString526()}{response.StatusCode}{StringTable.DecodedString103()}{content}"
                };
            }

            // A success status whose body is the JSON literal null returns null rather than an
            // AppConfig.
            return JsonSerializer.Deserialize<AppConfig>(content, _jsonOptions);
        }
        catch (Exception ex)
        {
            return new AppConfig { Error = ex.Message };
        }
    }

    /// <summary>
    /// Загрузка файла прошивки на сервер с отчётом о прогрессе.
    /// </summary>
    public static async Task<bool> UploadFirmware(
        string filePath,
        string firmwareName,
        string productCode,
        string firmwareVersion,
        IProgress<(long transferred, long total)>? progress = null)
    {
        try
        {
            // Disposing the form disposes its parts, and through ProgressStream.Dispose that
            // closes the file opened below.
            using var form = new MultipartFormDataContent();
            // The file is streamed rather than loaded whole into memory. ProgressStream counts
            // bytes as HttpClient reads them, so progress follows bytes handed to the request
            // body.
            var fileContent = new StreamContent(new ProgressStream(File.OpenRead(filePath), progress));
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(StringTable.DecodedString552());
            form.Add(fileContent, StringTable.DecodedString553(), Path.GetFileName(filePath));
            form.Add(new StringContent(firmwareName), StringTable.DecodedString356());
            form.Add(new StringContent(productCode), StringTable.DecodedString554());
            form.Add(new StringContent(firmwareVersion), StringTable.DecodedString555());

            // Only the status code decides the result; the response body is never read.
            var response = await _uploadClient.PostAsync(StringTable.DecodedString556(), form);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // The caller only sees false; the exception message goes to the local debug log.
            LogDebug(StringTable.DecodedString557() + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Санитизация строкового значения перед передачей на сервер.
    /// Удаляет управляющие символы, кроме перевода строки, табуляции и возврата каретки.
    /// </summary>
    private static string? SanitizeString(string? value)
    {
        // Null and empty pass through unchanged, so optional report fields stay null. Example:
        // "a\0b\nc" becomes "ab\nc", because the NUL is dropped and the newline kept.
        if (string.IsNullOrEmpty(value))
            return value;
        
        var sanitized = new string(value.Where(c => 
            !char.IsControl(c) ||
            c == '\n' || c == '\t' || c == '\r'
        ).ToArray());
        
        return sanitized;
    }

    /// <summary>
    /// Логирование для отладки
    /// </summary>
    private static void LogDebug(string message)
    {
        try
        {
            // Any failure while creating the folder or appending the line is swallowed, so logging
            // never breaks the request that called it. The folder under the user's Documents is
            // created on first use.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                StringTable.DecodedString393());
            
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var logPath = Path.Combine(dir, StringTable.DecodedString394());
            
            // Each call opens, appends one line and closes the file. The line holds the local
            // time, formatted with a table string, followed by the message.
            File.AppendAllText(logPath, $"{StringTable.DecodedString395()}{DateTime.Now.ToString(StringTable.DecodedString396())}{StringTable.DecodedString397()}{message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Отправка отчёта о прошивке устройства
    /// </summary>
    public static async Task<bool> SendFlashReport(
        string? action,
        string? device,
        string? status,
        string? details,
        string? imei = null,
        string? attemptId = null,
        int firmwareId = 0,
        string? firmwareName = null,
        string? firmwareVersion = null,
        string? stage = null,
        int durationSeconds = 0)
    {
        try
        {
            // When null, action, device and status fall back to one shared default string. The
            // other string fields are only sanitized and may stay null. This body is serialized
            // with default options, not _jsonOptions.
            var content = new StringContent(
                JsonSerializer.Serialize(new FlashLogEntry
                {
                    Action = action ?? StringTable.DecodedString91(),
                    Device = device ?? StringTable.DecodedString91(),
                    Status = status ?? StringTable.DecodedString91(),
                    Details = SanitizeString(details),
                    Imei = SanitizeString(imei),
                    AttemptId = SanitizeString(attemptId),
                    FirmwareId = firmwareId,
                    FirmwareName = SanitizeString(firmwareName),
                    FirmwareVersion = SanitizeString(firmwareVersion),
                    Stage = SanitizeString(stage),
                    DurationSeconds = durationSeconds
                }),
                Encoding.UTF8,
                StringTable.DecodedString529());

            // Records whether a token is set, not the token itself, so the log shows whether the
            // report went out without credentials.
            LogDebug($"{StringTable.DecodedString530()}{action}{StringTable.DecodedString531()}{status}{StringTable.DecodedString532()}{attemptId}{StringTable.DecodedString533()}{!string.IsNullOrEmpty(Token)}");

            var response = await _httpClient.PostAsync(StringTable.DecodedString534(), content);
            var responseBody = await response.Content.ReadAsStringAsync();

            // The status and the full response body are logged for every report. A failure status
            // is logged a second time with the status name.
            LogDebug($"{StringTable.DecodedString535()}{action}{StringTable.DecodedString536()}{(int)response.StatusCode}{StringTable.DecodedString537()}{responseBody}");

            if (!response.IsSuccessStatusCode)
            {
                LogDebug($"{StringTable.DecodedString538()}{action}{StringTable.DecodedString539()}{response.StatusCode}{StringTable.DecodedString540()}{responseBody}");
            }

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Logs the whole exception through its ToString, stack trace included, whereas
            // UploadFirmware logs only the message.
            LogDebug($"{StringTable.DecodedString541()}{action}{StringTable.DecodedString540()}{ex}");
            return false;
        }
    }

    /// <summary>
    /// Запрос брендинга по коду импортера.
    /// </summary>
    public static async Task<BrandingResponse?> GetBranding(string importerCode)
    {
        try
        {
            // The code is appended without URL escaping.
            var response = await _httpClient.GetAsync(StringTable.DecodedString528() + importerCode);
            // The body is deserialized whatever the status code, as in Login.
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<BrandingResponse>(content, _jsonOptions);

            return result;
        }
        catch (Exception ex)
        {
            return new BrandingResponse { Error = ex.Message };
        }
    }

    /// <summary>
    /// Получение статуса аккаунта.
    /// </summary>
    public static async Task<AppConfig?> GetAccountStatus()
    {
        try
        {
            // Same request as GetAccount but without the status check, so a non-JSON error body
            // throws inside Deserialize and reaches the caller only as the exception message.
            var response = await _httpClient.GetAsync(StringTable.DecodedString527());
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<AppConfig>(content, _jsonOptions);

            return result;
        }
        catch (Exception ex)
        {
            return new AppConfig { Error = ex.Message };
        }
    }

    /// <summary>
    /// Обновление профиля с необязательным аватаром.
    /// </summary>
    public static async Task<bool> UpdateProfile(string? fullName, string? phone, string? password, string? avatarFilePath)
    {
        try
        {
            // Null or empty fields are left out of the form, so the server receives only the
            // fields given. A call with every argument empty still posts an empty form.
            using var form = new MultipartFormDataContent();

            if (!string.IsNullOrEmpty(fullName))
                form.Add(new StringContent(fullName), StringTable.DecodedString544());

            if (!string.IsNullOrEmpty(phone))
                form.Add(new StringContent(phone), StringTable.DecodedString545());

            if (!string.IsNullOrEmpty(password))
                form.Add(new StringContent(password), StringTable.DecodedString546());

            // A missing avatar file is skipped silently and the request is still sent. An existing
            // file is read whole into memory.
            if (!string.IsNullOrEmpty(avatarFilePath) && File.Exists(avatarFilePath))
            {
                var fileContent = new ByteArrayContent(File.ReadAllBytes(avatarFilePath));
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(StringTable.DecodedString547());
                form.Add(fileContent, StringTable.DecodedString548(), Path.GetFileName(avatarFilePath));
            }

            var response = await _httpClient.PostAsync(StringTable.DecodedString549(), form);
            var responseBody = await response.Content.ReadAsStringAsync();

            // Success is judged by searching the response text for either of two markers, not by
            // the status code. A success status whose body contains neither marker yields false.
            return responseBody.Contains(StringTable.DecodedString550()) || responseBody.Contains(StringTable.DecodedString551());
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string? GetAppVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        if (assembly != null)
        {
            var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var normalized = informational.Split('+')[0].Trim();
                if (!string.IsNullOrWhiteSpace(normalized))
                    return normalized;
            }

            var entryVersion = assembly.GetName().Version?.ToString(3);
            if (!string.IsNullOrWhiteSpace(entryVersion))
                return entryVersion;
        }

        var fallbackVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        return string.IsNullOrWhiteSpace(fallbackVersion) ? StringTable.DecodedString398() : fallbackVersion;
    }

    /// <summary>
    /// Проверка наличия обновления клиента.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckForUpdate()
    {
        try
        {
            // The version is escaped before it is appended to the query, unlike the importer code
            // in GetBranding.
            var query = Uri.EscapeDataString(GetAppVersion());
            var response = await _httpClient.GetAsync(StringTable.DecodedString525() + query);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult { Error = $"{StringTable.DecodedString526()}{response.StatusCode}" };
            }

            var result = JsonSerializer.Deserialize<UpdateCheckResult>(content, _jsonOptions);

            // A null body yields an empty result with no Error, which callers cannot tell apart
            // from a reply that reports nothing.
            return result ?? new UpdateCheckResult();
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { Error = ex.Message };
        }
    }

    /// <summary>
    /// Read-only wrapper that counts the bytes returned by the inner stream and reports running
    /// totals. It owns the inner stream and disposes it.
    /// </summary>
    private sealed class ProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly IProgress<(long transferred, long total)>? _progress;
        private readonly long _total;
        private long _transferred;
        private long _lastReported;
        private const long ReportThreshold = 256L * 1024; // report every 256 KB
        public ProgressStream(Stream inner, IProgress<(long transferred, long total)>? progress)
        {
            _inner = inner;
            _progress = progress;
            // For a non-seekable stream the total is -1, so the end-of-data check in Track never
            // matches and reports depend only on the threshold.
            _total = inner.CanSeek ? inner.Length : -1L;
        }
        /// <summary>
        /// Counts nothing when no progress sink was given. Otherwise it reports once at least 256
        /// KB have built up since the last report, or when the count reaches the total. Example: a
        /// 600 KB file read in 80 KB chunks reports at 320 KB, and then at 600 KB when the final 40
        /// KB chunk hits the total.
        /// </summary>
        private void Track(int count)
        {
            if (count <= 0 || _progress == null) return;
            _transferred += count;
            if (_transferred - _lastReported >= ReportThreshold || _transferred == _total)
            {
                _lastReported = _transferred;
                _progress.Report((_transferred, _total));
            }
        }
        /// <summary>
        /// The three read overrides forward to the inner stream and count what it returned,
        /// covering the sync, array-async and Memory-async paths a caller may use.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = _inner.Read(buffer, offset, count);
            Track(n);
            return n;
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var n = await _inner.ReadAsync(buffer, offset, count, cancellationToken);
            Track(n);
            return n;
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var n = await _inner.ReadAsync(buffer, cancellationToken);
            Track(n);
            return n;
        }
        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        /// <summary>
        /// Writing and resizing are refused. Seek and Position pass through to the inner stream and
        /// leave the transferred count unchanged.
        /// </summary>
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }
        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// The inner stream is disposed only on an explicit Dispose, not when running from a
        /// finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
