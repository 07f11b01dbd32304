// STAND-IN: a small working replacement for the account portal server, which can't be had here.
// It serves the calls that src/Api.cs makes, the model page that an upload links to, and /cabinet,
// on 127.0.0.1, keeping its state in a data folder (state.json plus the uploaded archives).
//
//   PortalStub --port 8765 --data DIR --account login:password [--account ...] [--quota MB]
//              [--folders "Кухни,Шкафы"] [--update-version 1.2.0 --update-url URL]
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalStub;

public sealed class Options
{
    public int Port = 8765;
    public string Data = Path.Combine(Path.GetTempPath(), "portal-stub");
    public List<string> Accounts = new();
    public double QuotaMb = 100;
    public List<string> Folders = new();
    public string? UpdateVersion, UpdateUrl;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--port": o.Port = int.Parse(v); break;
                case "--data": o.Data = v; break;
                case "--account": o.Accounts.Add(v); break;
                case "--quota": o.QuotaMb = double.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                case "--folders": o.Folders.AddRange(v.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)); break;
                case "--update-version": o.UpdateVersion = v; break;
                case "--update-url": o.UpdateUrl = v; break;
                default: throw new ArgumentException("unknown option " + args[i]);
            }
        }
        return o;
    }
}

public sealed class Comment
{
    public string Author = "", Text = "", At = "";
}

public sealed class Model
{
    public string Id = "", Order = "", Folder = "", Uploaded = "";
    public long Bytes;
    public List<string> Files = new();
    public bool Discuss;
    public string DiscussPassword = "";
    public int DiscussNew;
    public string? DiscussAt, DiscussBy;
    public List<Comment> Comments = new();
}

public sealed class Account
{
    public string Password = "";
    public List<string> Folders = new();
    public List<Model> Models = new();
}

public sealed class Server
{
    readonly Options _o;
    readonly HttpListener _http = new();
    readonly Dictionary<string, Account> _accounts;
    string StatePath => Path.Combine(_o.Data, "state.json");
    string Base => "http://127.0.0.1:" + _o.Port;

    public Server(Options o)
    {
        _o = o;
        Directory.CreateDirectory(Path.Combine(o.Data, "files"));
        _accounts = File.Exists(StatePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, Account>>(File.ReadAllText(StatePath))!
            : new Dictionary<string, Account>();
        // Accounts from the command line are added when new; a stored one keeps its changed password.
        foreach (var a in o.Accounts)
        {
            int colon = a.IndexOf(':');
            string login = a.Substring(0, colon);
            if (!_accounts.ContainsKey(login)) _accounts[login] = new Account { Password = a.Substring(colon + 1) };
            foreach (var f in o.Folders.Where(f => !_accounts[login].Folders.Contains(f))) _accounts[login].Folders.Add(f);
        }
        Save();
        _http.Prefixes.Add(Base + "/");
    }

    public static void Main(string[] args)
    {
        var server = new Server(Options.Parse(args));
        server.Start();
        Console.WriteLine("portal stand-in on " + server.Base + ", data in " + server._o.Data);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Stop() => _http.Close();

    void Save() => File.WriteAllText(StatePath, JsonConvert.SerializeObject(_accounts, Formatting.Indented));

    static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        try
        {
            string path = req.Url.AbsolutePath;
            if (path == "/api/ping") { Json(ctx, 200, new { ok = true }); return; }
            if (path.StartsWith("/m/")) { ModelPage(ctx, path.Substring(3)); return; }
            string? login = Authorize(req);
            if (login == null)
            {
                if (path == "/cabinet") ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"portal\"");
                Json(ctx, 401, new { error = "Неверный логин или пароль." });
                return;
            }
            var acc = _accounts[login];
            var raw = new MemoryStream();
            req.InputStream.CopyTo(raw);
            string body = Encoding.UTF8.GetString(raw.ToArray());
            lock (_accounts)
            {
                switch (path)
                {
                    case "/api/auth": Json(ctx, 200, new { ok = true }); return;
                    case "/api/upload": Upload(ctx, acc, req.QueryString["order"] ?? "", raw.ToArray()); return;
                    case "/api/projects": Json(ctx, 200, Projects(acc)); return;
                    case "/cabinet": Html(ctx, 200, CabinetPage(login, acc)); return;
                }
                var j = JObject.Parse(body);
                if (path == "/api/password") acc.Password = (string?)j["password"] ?? acc.Password;
                else if (path == "/api/read") acc.Models.ForEach(m => m.DiscussNew = 0);
                else
                {
                    var m = acc.Models.FirstOrDefault(x => x.Order == (string?)j["order"]);
                    if (m == null) { Json(ctx, 404, new { error = "Модель не найдена." }); return; }
                    if (path == "/api/folder") m.Folder = (string?)j["folder"] ?? "";
                    else if (path == "/api/discuss")
                    {
                        m.Discuss = (bool?)j["enabled"] ?? false;
                        m.DiscussPassword = (string?)j["password"] ?? "";
                    }
                    else { Json(ctx, 404, new { error = "Нет такого адреса." }); return; }
                }
                Save();
                Json(ctx, 200, new { ok = true });
            }
        }
        catch (Exception e)
        {
            try { Json(ctx, 500, new { error = e.Message }); } catch { }
        }
    }

    string? Authorize(HttpListenerRequest req)
    {
        string? h = req.Headers["Authorization"];
        if (h == null || !h.StartsWith("Basic ")) return null;
        string pair = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6)));
        int colon = pair.IndexOf(':');
        if (colon < 0) return null;
        string login = pair.Substring(0, colon);
        lock (_accounts)
            return _accounts.TryGetValue(login, out var acc) && acc.Password == pair.Substring(colon + 1) ? login : null;
    }

    /// <summary>Keeps the archive, lists its files for the model page and answers the space figures.</summary>
    void Upload(HttpListenerContext ctx, Account acc, string order, byte[] zip)
    {
        if (order.Trim().Length == 0) { Json(ctx, 400, new { error = "Не указано имя заказа." }); return; }
        List<string> files;
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            files = archive.Entries.Select(e => e.FullName).ToList();
        }
        catch (InvalidDataException) { Json(ctx, 400, new { error = "Архив повреждён." }); return; }
        var m = acc.Models.FirstOrDefault(x => x.Order == order);
        long used = acc.Models.Where(x => x != m).Sum(x => x.Bytes) + zip.Length;
        if (used > _o.QuotaMb * Mb)
        {
            Json(ctx, 413, new { error = $"Не хватает места на сервере: модель {zip.Length / Mb:0.0} МБ, свободно {Math.Max(0, _o.QuotaMb - (used - zip.Length) / Mb):0.0} из {_o.QuotaMb:0} МБ." });
            return;
        }
        if (m == null) acc.Models.Add(m = new Model { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Order = order });
        m.Bytes = zip.Length;
        m.Files = files;
        m.Uploaded = Now();
        File.WriteAllBytes(Path.Combine(_o.Data, "files", m.Id + ".zip"), zip);
        Save();
        Json(ctx, 200, new { link = Base + "/m/" + m.Id, sizeMb = zip.Length / Mb, usedMb = used / Mb, quotaMb = _o.QuotaMb });
    }

    const double Mb = 1024 * 1024;

    object Projects(Account acc) => new
    {
        projects = acc.Models.OrderByDescending(m => m.Uploaded).Select(m => new
        {
            name = m.Order, folder = m.Folder, link = Base + "/m/" + m.Id,
            discussNew = m.DiscussNew, discussAt = m.DiscussAt, discussBy = m.DiscussBy,
        }),
        folders = acc.Folders,
        update = _o.UpdateVersion == null ? null : new { enabled = true, url = _o.UpdateUrl, version = _o.UpdateVersion },
    };

    /// <summary>The customer's page: the archive's files, the discussion and, when it is on, the comment form.</summary>
    void ModelPage(HttpListenerContext ctx, string id)
    {
        lock (_accounts)
        {
            var m = _accounts.Values.SelectMany(a => a.Models).FirstOrDefault(x => x.Id == id);
            if (m == null) { Html(ctx, 404, "<p>Модель не найдена.</p>"); return; }
            string note = "";
            if (ctx.Request.HttpMethod == "POST")
            {
                var form = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd().Split('&')
                    .Select(kv => kv.Split(new[] { '=' }, 2))
                    .ToDictionary(kv => WebUtility.UrlDecode(kv[0]), kv => kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");
                string Field(string k) => form.TryGetValue(k, out var v) ? v.Trim() : "";
                if (!m.Discuss) note = "Обсуждение закрыто.";
                else if (m.DiscussPassword.Length > 0 && Field("password") != m.DiscussPassword) note = "Неверный пароль обсуждения.";
                else if (Field("text").Length == 0) note = "Пустой комментарий.";
                else
                {
                    string author = Field("author").Length > 0 ? Field("author") : "клиент";
                    m.Comments.Add(new Comment { Author = author, Text = Field("text"), At = Now() });
                    m.DiscussNew++;
                    m.DiscussAt = Now();
                    m.DiscussBy = author;
                    Save();
                    note = "Комментарий отправлен.";
                }
            }
            var page = new StringBuilder($"<title>{E(m.Order)}</title><h1>{E(m.Order)}</h1><h2>Файлы модели</h2><ul>");
            foreach (var f in m.Files) page.Append($"<li>{E(f)}</li>");
            page.Append("</ul><h2>Обсуждение</h2>");
            if (note.Length > 0) page.Append($"<p><b>{E(note)}</b></p>");
            foreach (var c in m.Comments) page.Append($"<p><i>{E(c.At)}</i> <b>{E(c.Author)}</b>: {E(c.Text)}</p>");
            if (!m.Discuss) page.Append("<p>Обсуждение выключено.</p>");
            else page.Append("<form method=\"post\"><p>Имя: <input name=\"author\"></p><p><textarea name=\"text\" rows=\"4\" cols=\"60\"></textarea></p>" +
                (m.DiscussPassword.Length > 0 ? "<p>Пароль: <input type=\"password\" name=\"password\"></p>" : "") +
                "<p><button>Отправить</button></p></form>");
            Html(ctx, 200, page.ToString());
        }
    }

    string CabinetPage(string login, Account acc)
    {
        var page = new StringBuilder($"<title>Кабинет</title><h1>Кабинет {E(login)}</h1><table border=\"1\"><tr><th>Модель</th><th>Папка</th><th>Новых комментариев</th></tr>");
        foreach (var m in acc.Models.OrderByDescending(x => x.Uploaded))
            page.Append($"<tr><td><a href=\"/m/{m.Id}\">{E(m.Order)}</a></td><td>{E(m.Folder)}</td><td>{m.DiscussNew}</td></tr>");
        page.Append($"</table><p>Занято {acc.Models.Sum(x => x.Bytes) / Mb:0.0} из {_o.QuotaMb:0} МБ</p>");
        return page.ToString();
    }

    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    static void Json(HttpListenerContext ctx, int code, object o) =>
        Send(ctx, code, "application/json; charset=utf-8", JsonConvert.SerializeObject(o));

    static void Html(HttpListenerContext ctx, int code, string body) =>
        Send(ctx, code, "text/html; charset=utf-8", "<!doctype html><meta charset=\"utf-8\">" + body);

    static void Send(HttpListenerContext ctx, int code, string type, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
