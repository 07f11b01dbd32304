/*
 * Wraps every call the program makes to the portal server. Each public method names a path and a
 * body and hands them to SendAsync, which adds a Basic header from AppConfig, or from explicit
 * credentials during sign-in, and sends the request through one shared HttpClient. SendAsync also
 * turns network failures, error statuses and unreadable bodies into ApiError. Successful answers
 * come back as JSON objects, which the typed methods map onto UploadResult or Cabinet, and uploads
 * stream the archive through FileContent, which reports progress as it writes. PingAsync stands
 * apart: it sends no credentials and reports failure as false instead of throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sellalor;

/// <summary>
/// Обращения к серверу портала. Адрес — AppConfig.ServerUrl; каждый вызов, кроме проверки связи,
/// несёт логин и пароль аккаунта (Basic).
/// </summary>
internal static class Api
{
    /// <summary>
    /// Filled from the upload answer by Newtonsoft, which matches JSON names to these fields
    /// regardless of case; the sizes are megabyte figures taken as the server sends them.
    /// </summary>
    public sealed class UploadResult
    {
        public string? Link;
        public double SizeMb, UsedMb, QuotaMb;
    }

    /// <summary>
    /// One model in the account's list, mapped from /api/projects. Folder, Link and the discussion
    /// fields stay null when the answer leaves them out, and the cabinet shows a discussion line
    /// only when DiscussNew is above zero.
    /// </summary>
    public sealed class Project
    {
        public string Name = "";
        public string? Folder;
        public string? Link;
        public int DiscussNew;
        /// <summary>Время последнего комментария, «yyyy-MM-dd HH:mm:ss»: сортируется как текст.</summary>
        public string? DiscussAt;
        public string? DiscussBy;
    }

    public sealed class UpdateInfo
    {
        public bool Enabled;
        public string? Url;
        public string Version = "";
    }

    /// <summary>
    /// The whole /api/projects answer; a null Update means the answer carried no update part.
    /// </summary>
    public sealed class Cabinet
    {
        public List<Project> Projects = new();
        public List<string> Folders = new();
        public UpdateInfo? Update;
    }

    // Uploads of large models take a while, so the client-wide limit is generous; the ping sets
    // its own short one.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public static string ClientVersion => typeof(Api).Assembly.GetName().Version.ToString(3);

    /// <summary>Only a version greater than this client's is newer; unparsable is not.</summary>
    public static bool IsNewer(string version) =>
        Version.TryParse(version?.Trim(), out var v) && Full(v) > Full(new Version(ClientVersion));

    // 1.2 and 1.2.0.0 are the same version; Version itself ranks a missing part below zero.
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Checks reachability only: it sends no credentials and gets a five-second limit linked to the
    /// caller's token, and any failure, cancellation included, gives false rather than an
    /// exception.
    /// </summary>
    public static async Task<bool> PingAsync(CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var resp = await Http.GetAsync(Url("/api/ping"), cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks a login and password that are not yet in AppConfig by passing them to SendAsync
    /// explicitly. The answer body is ignored, and a refusal arrives as ApiError with AuthFailed
    /// set when the status is 401.
    /// </summary>
    public static async Task AuthAsync(string login, string password) =>
        await SendAsync(HttpMethod.Post, "/api/auth", null, login, password);

    public static async Task<UploadResult> UploadAsync(string zipPath, string orderName, Action<string> progress)
    {
        // Progress is created here, on the caller's thread, so every report is posted back to it.
        var report = new Progress<string>(progress);
        // The order name travels in the query string, percent-encoded so that spaces and Cyrillic
        // survive; the body is the archive itself, streamed by FileContent.
        var json = await SendAsync(HttpMethod.Post, "/api/upload?order=" + Uri.EscapeDataString(orderName),
            new FileContent(zipPath, report));
        return json.ToObject<UploadResult>()!;
    }

    /// <summary>
    /// Any Cabinet field the answer omits keeps its initializer: an empty list, or null for Update.
    /// </summary>
    public static async Task<Cabinet> ProjectsAsync() =>
        (await SendAsync(HttpMethod.Get, "/api/projects")).ToObject<Cabinet>()!;

    /// <summary>"" снимает папку с модели.</summary>
    public static Task SetFolderAsync(string order, string folder) =>
        SendAsync(HttpMethod.Post, "/api/folder", Json(new { order, folder }));

    /// <summary>Пароль "" или null — обсуждение без пароля.</summary>
    public static Task DiscussAsync(string order, bool enabled, string? password) =>
        SendAsync(HttpMethod.Post, "/api/discuss", Json(new { order, enabled, password = password ?? "" }));

    /// <summary>
    /// Sent with the currently stored password. AppConfig.Password is not changed here, so the
    /// caller has to update it on success, or later calls will authenticate with the old one.
    /// </summary>
    public static Task ChangePasswordAsync(string newPassword) =>
        SendAsync(HttpMethod.Post, "/api/password", Json(new { password = newPassword }));

    /// <summary>
    /// The body is an empty JSON object, "{}".
    /// </summary>
    public static Task ReadAllAsync() => SendAsync(HttpMethod.Post, "/api/read", Json(new { }));

    private static string Url(string path) => AppConfig.ServerUrl.TrimEnd('/') + path;

    private static StringContent Json(object o) =>
        new(JsonConvert.SerializeObject(o), Encoding.UTF8, "application/json");

    /// <summary>
    /// Every request goes through here. The body is read before the status is checked, so an error
    /// answer can supply its own message through its "error" field. A status of 300 or above
    /// throws, with AuthFailed set only for 401. A success whose body is not a JSON object throws
    /// too, so callers always get a non-null JObject.
    /// </summary>
    private static async Task<JObject> SendAsync(HttpMethod method, string path, HttpContent? content = null,
        string? login = null, string? password = null)
    {
        using var req = new HttpRequestMessage(method, Url(path)) { Content = content };
        // Credentials are joined as login:password, encoded as UTF-8 and then base64: "a:b"
        // becomes "YTpi". Explicit arguments take precedence over AppConfig, which is how
        // AuthAsync tests a new pair.
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(
            Encoding.UTF8.GetBytes((login ?? AppConfig.Login) + ":" + (password ?? AppConfig.Password))));
        string body;
        HttpStatusCode code;
        try
        {
            using var resp = await Http.SendAsync(req);
            code = resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync();
        }
        catch (TaskCanceledException) { throw new ApiError("Сервер не ответил вовремя."); }
        catch (Exception e) when (e is HttpRequestException or WebException or IOException)
        {
            // The inner exception's message is used when there is one, since it carries the
            // lower-level cause wrapped by the outer exception.
            throw new ApiError("Нет связи с сервером: " + (e.InnerException ?? e).Message);
        }
        JObject? json = null;
        // A body that is not a JSON object, such as an HTML error page, leaves json null instead
        // of throwing, so the status check below still decides the error.
        try { json = JObject.Parse(body); } catch (JsonException) { }
        // For example, a 413 with {"error":"…"} throws that text, and a 500 with an empty body
        // throws "Сервер ответил ошибкой 500.".
        if ((int)code >= 300)
            throw new ApiError((string?)json?["error"] ?? "Сервер ответил ошибкой " + (int)code + ".",
                code == HttpStatusCode.Unauthorized);
        return json ?? throw new ApiError("Сервер прислал непонятный ответ.");
    }

    /// <summary>Архив уходит кусками; после каждого процента — строка состояния.</summary>
    private sealed class FileContent : HttpContent
    {
        private readonly string _path;
        private readonly IProgress<string> _progress;

        public FileContent(string path, IProgress<string> progress)
        {
            _path = path;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        }

        /// <summary>
        /// Copies the archive in 64 KiB chunks and reports only when the whole percent changes: a
        /// 200 KiB file gives 32%, 64%, 96% and 100%. Math.Max keeps an empty file from dividing by
        /// zero; for such a file the loop never runs and only the final line is reported.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            using var file = File.OpenRead(_path);
            var buf = new byte[64 * 1024];
            long sent = 0;
            int n, shown = -1;
            while ((n = await file.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await stream.WriteAsync(buf, 0, n);
                sent += n;
                int pct = (int)(sent * 100 / Math.Max(1, file.Length));
                if (pct != shown) _progress.Report("Отправлено " + (shown = pct) + "%");
            }
            // All bytes have been written at this point, but the server's answer is still awaited.
            _progress.Report("Сервер принимает модель…");
        }

        /// <summary>
        /// Declaring the length lets the request carry Content-Length instead of being chunked. The
        /// size is read separately from the bytes sent, so the file has to keep its size until the
        /// upload ends.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = new FileInfo(_path).Length;
            return true;
        }
    }
}

/// <summary>Отказ сервера или сети; AuthFailed — сервер не принял логин или пароль.</summary>
internal sealed class ApiError : Exception
{
    /// <summary>
    /// Set only by SendAsync, for a 401 answer, so callers can tell a refused login from a network
    /// or server failure.
    /// </summary>
    public bool AuthFailed { get; }

    public ApiError(string message, bool authFailed = false) : base(message) => AuthFailed = authFailed;
}
