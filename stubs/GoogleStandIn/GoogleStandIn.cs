// Google の代わり（テストと手元の試し用の stand-in）。本物の Google ではない。
// 127.0.0.1 の空いたポートで、GoogleDrive（src/GoogleDrive.cs）が呼ぶものだけを受ける：
// ログイン画面（/o/oauth2/v2/auth）、トークン（/token）、Drive v3 の about・ファイル一覧・
// 読み出し・作成（multipart）・置き換え（media の PATCH）。ファイルはアカウントごとにメモリへ置く。
// 使い方：GoogleDrive.AuthUrl・TokenUrl・ApiUrl をこの AuthUrl・TokenUrl・BaseUrl に、
// GoogleDrive.OpenBrowser を Browse に向ける。単独でも `mono GoogleStandIn.exe` で起動できる。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

/// <summary>
/// Serves OAuth sign-in, token and Drive v3 appdata calls from memory. Serve accepts each request
/// and hands it to the thread pool, where Answer reads the body and dispatches it under one lock,
/// which the public test hooks share. A code from SignIn can be exchanged once at /token for an
/// access token that expires after an hour; a refresh token comes only with that code exchange.
/// Drive calls then need a live Bearer token and see only that account's files.
/// </summary>
public sealed class GoogleStandIn : IDisposable
{
    public const string Scope = "https://www.googleapis.com/auth/drive.appdata";

    [DataContract]
    sealed class Metadata
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "parents")] public List<string> Parents;
    }

    sealed class Grant
    {
        public string Client, Redirect, Challenge, Account;
    }

    sealed class StoredFile
    {
        public string Id, Name;
        public byte[] Content;
    }

    readonly HttpListener listener = new HttpListener();
    readonly Thread loop;
    readonly object gate = new object();
    readonly string clientId, clientSecret;
    readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>();
    readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
    readonly Dictionary<string, KeyValuePair<string, DateTime>> accessTokens = new Dictionary<string, KeyValuePair<string, DateTime>>();
    readonly Dictionary<string, List<StoredFile>> drives = new Dictionary<string, List<StoredFile>>();
    int counter;

    /// <summary>次のログインで選ばれるアカウント（メールアドレス）。</summary>
    public string Account = "user@example.com";
    /// <summary>立てると、ログイン画面で「許可しない」が選ばれる。</summary>
    public bool Decline;
    /// <summary>refresh_token でアクセストークンを出した回数。</summary>
    public int Refreshes;

    public GoogleStandIn(string clientId, string clientSecret)
    {
        this.clientId = clientId;
        this.clientSecret = clientSecret;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        loop = new Thread(Serve) { IsBackground = true };
        loop.Start();
    }

    public string BaseUrl { get; private set; }
    public string AuthUrl { get { return BaseUrl + "/o/oauth2/v2/auth"; } }
    public string TokenUrl { get { return BaseUrl + "/token"; } }

    /// <summary>ブラウザーの代わり。別のスレッドで URL を開き、ループバックへの転送をたどる。</summary>
    public void Browse(string url)
    {
        new Thread(() =>
        {
            try
            {
                using (var web = new WebClient()) web.DownloadData(url);
            }
            catch (WebException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>そのアカウントの refresh token をすべて無効にする。</summary>
    public void Revoke(string account)
    {
        lock (gate)
            foreach (var token in refreshTokens.Where(pair => pair.Value == account).Select(pair => pair.Key).ToList())
                refreshTokens.Remove(token);
    }

    /// <summary>出したアクセストークンをすべて期限切れにする。</summary>
    public void ExpireAccessTokens()
    {
        lock (gate)
            foreach (var token in accessTokens.Keys.ToList())
                accessTokens[token] = new KeyValuePair<string, DateTime>(accessTokens[token].Key, DateTime.MinValue);
    }

    /// <summary>ファイルを置くか中身を替える（別の PC が書いたことにする）。</summary>
    public void Put(string account, string name, byte[] content)
    {
        lock (gate)
        {
            var file = FilesOf(account).FirstOrDefault(item => item.Name == name);
            if (file == null) FilesOf(account).Add(new StoredFile { Id = NewId("file"), Name = name, Content = content });
            else file.Content = content;
        }
    }

    public void Dispose()
    {
        listener.Close();
    }

    static void Main()
    {
        using (var standIn = new GoogleStandIn("stand-in-client", null))
        {
            Console.WriteLine("Google stand-in: " + standIn.BaseUrl + " (client_id stand-in-client)");
            Console.WriteLine("Enter で終了します。");
            Console.ReadLine();
        }
    }

    List<StoredFile> FilesOf(string account)
    {
        List<StoredFile> files;
        if (!drives.TryGetValue(account, out files)) drives[account] = files = new List<StoredFile>();
        return files;
    }

    string NewId(string kind)
    {
        var bytes = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return kind + "-" + Interlocked.Increment(ref counter) + "-" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            ThreadPool.QueueUserWorkItem(state => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            string path = request.Url.AbsolutePath;
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            lock (gate)
            {
                if (path == "/o/oauth2/v2/auth" && request.HttpMethod == "GET") SignIn(query, response);
                else if (path == "/token" && request.HttpMethod == "POST")
                    Token(HttpUtility.ParseQueryString(Encoding.ASCII.GetString(body)), response);
                else if (path.StartsWith("/drive/v3/", StringComparison.Ordinal) || path.StartsWith("/upload/drive/v3/", StringComparison.Ordinal))
                    Drive(request, path, query, body, response);
                else Reply(response, 404, "{\"error\":\"not_found\"}");
            }
        }
        catch (Exception error)
        {
            try { Reply(response, 500, "{\"error\":\"" + error.GetType().Name + "\"}"); }
            catch (Exception) { }
        }
        finally
        {
            try { response.Close(); }
            catch (Exception) { }
        }
    }

    static void Reply(HttpListenerResponse response, int status, string json)
    {
        Reply(response, status, Encoding.UTF8.GetBytes(json), "application/json; charset=UTF-8");
    }

    static void Reply(HttpListenerResponse response, int status, byte[] content, string type)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = content.Length;
        response.OutputStream.Write(content, 0, content.Length);
    }

    static string Text(string value)
    {
        var builder = new StringBuilder("\"");
        foreach (char c in value)
        {
            if (c == '"' || c == '\\') builder.Append('\\').Append(c);
            else if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4"));
            else builder.Append(c);
        }
        return builder.Append('"').ToString();
    }

    static string UrlSafeHash(string text)
    {
        using (var sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(text))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    void SignIn(System.Collections.Specialized.NameValueCollection query, HttpListenerResponse response)
    {
        Uri redirect;
        if (query["client_id"] != clientId) { Reply(response, 401, "{\"error\":\"invalid_client\"}"); return; }
        if (!Uri.TryCreate(query["redirect_uri"] ?? "", UriKind.Absolute, out redirect) || redirect.Scheme != "http" || redirect.Host != "127.0.0.1"
            || query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"])
            || !(query["scope"] ?? "").Split(' ').Contains(Scope))
        {
            Reply(response, 400, "{\"error\":\"invalid_request\"}");
            return;
        }
        string answer;
        if (Decline) answer = "error=access_denied";
        else
        {
            string code = NewId("code");
            codes[code] = new Grant { Client = clientId, Redirect = query["redirect_uri"], Challenge = query["code_challenge"], Account = Account };
            answer = "code=" + Uri.EscapeDataString(code);
        }
        if (query["state"] != null) answer += "&state=" + Uri.EscapeDataString(query["state"]);
        response.Redirect(query["redirect_uri"] + (query["redirect_uri"].Contains("?") ? "&" : "?") + answer);
    }

    void Token(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
    {
        if (form["client_id"] != clientId || (clientSecret != null && form["client_secret"] != clientSecret))
        {
            Reply(response, 401, "{\"error\":\"invalid_client\"}");
            return;
        }
        string account, refresh = null;
        if (form["grant_type"] == "authorization_code")
        {
            Grant grant;
            string code = form["code"] ?? "";
            // コードは一度だけ使える。
            bool known = codes.TryGetValue(code, out grant);
            codes.Remove(code);
            if (!known || grant.Redirect != form["redirect_uri"] || form["code_verifier"] == null || UrlSafeHash(form["code_verifier"]) != grant.Challenge)
            {
                Reply(response, 400, "{\"error\":\"invalid_grant\"}");
                return;
            }
            account = grant.Account;
            refresh = NewId("refresh");
            refreshTokens[refresh] = account;
        }
        else if (form["grant_type"] == "refresh_token")
        {
            if (!refreshTokens.TryGetValue(form["refresh_token"] ?? "", out account))
            {
                Reply(response, 400, "{\"error\":\"invalid_grant\"}");
                return;
            }
            Refreshes++;
        }
        else
        {
            Reply(response, 400, "{\"error\":\"unsupported_grant_type\"}");
            return;
        }
        string access = NewId("access");
        accessTokens[access] = new KeyValuePair<string, DateTime>(account, DateTime.UtcNow.AddHours(1));
        Reply(response, 200, "{\"access_token\":" + Text(access) + (refresh == null ? "" : ",\"refresh_token\":" + Text(refresh))
            + ",\"expires_in\":3600,\"scope\":" + Text(Scope) + ",\"token_type\":\"Bearer\"}");
    }

    void Drive(HttpListenerRequest request, string path, System.Collections.Specialized.NameValueCollection query, byte[] body, HttpListenerResponse response)
    {
        string header = request.Headers["Authorization"] ?? "";
        KeyValuePair<string, DateTime> holder;
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !accessTokens.TryGetValue(header.Substring(7), out holder) || holder.Value <= DateTime.UtcNow)
        {
            Reply(response, 401, "{\"error\":{\"code\":401,\"message\":\"Invalid Credentials\"}}");
            return;
        }
        string account = holder.Key;
        List<StoredFile> files = FilesOf(account);
        string method = request.HttpMethod;

        // Ignores fields and always returns permissionId and emailAddress, whereas Drive's
        // about.get fails without a fields parameter.
        if (path == "/drive/v3/about" && method == "GET")
        {
            Reply(response, 200, "{\"user\":{\"permissionId\":" + Text(PermissionId(account)) + ",\"emailAddress\":" + Text(account) + "}}");
        }
        else if (path == "/drive/v3/files" && method == "GET")
        {
            // Refuses any spaces value but appDataFolder, whereas Drive defaults to the drive
            // space; q, orderBy and fields are not read here.
            if (query["spaces"] != "appDataFolder") { Reply(response, 400, "{\"error\":\"invalid_spaces\"}"); return; }
            int size, start = 0;
            // pageSize has no upper limit here, whereas Drive accepts only 1 to 1000.
            if (!int.TryParse(query["pageSize"] ?? "100", out size) || size < 1) size = 100;
            if (query["pageToken"] != null && (!int.TryParse(query["pageToken"], out start) || start < 0 || start > files.Count))
            {
                Reply(response, 400, "{\"error\":\"invalid_page_token\"}");
                return;
            }
            // md5Checksum is always listed, whereas Drive returns only a few default fields such
            // as id and name unless fields asks for more.
            var page = files.Skip(start).Take(size).Select(file => "{\"id\":" + Text(file.Id) + ",\"name\":" + Text(file.Name)
                + ",\"md5Checksum\":" + Text(Md5(file.Content)) + "}");
            string next = start + size < files.Count ? "\"nextPageToken\":" + Text((start + size).ToString()) + "," : "";
            Reply(response, 200, "{" + next + "\"files\":[" + string.Join(",", page) + "]}");
        }
        else if (path.StartsWith("/drive/v3/files/", StringComparison.Ordinal) && method == "GET" && query["alt"] == "media")
        {
            // Content goes back as application/json whatever was uploaded, whereas Drive answers
            // with the file's own MIME type.
            var file = files.FirstOrDefault(item => item.Id == Uri.UnescapeDataString(path.Substring("/drive/v3/files/".Length)));
            if (file == null) Reply(response, 404, "{\"error\":\"not_found\"}");
            else Reply(response, 200, file.Content, "application/json");
        }
        else if (path == "/upload/drive/v3/files" && method == "POST" && query["uploadType"] == "multipart")
        {
            Create(request.ContentType, body, files, response);
        }
        else if (path.StartsWith("/upload/drive/v3/files/", StringComparison.Ordinal) && method == "PATCH" && query["uploadType"] == "media")
        {
            var file = files.FirstOrDefault(item => item.Id == Uri.UnescapeDataString(path.Substring("/upload/drive/v3/files/".Length)));
            if (file == null) { Reply(response, 404, "{\"error\":\"not_found\"}"); return; }
            file.Content = body;
            Reply(response, 200, "{\"id\":" + Text(file.Id) + ",\"name\":" + Text(file.Name) + "}");
        }
        else Reply(response, 404, "{\"error\":\"not_found\"}");
    }

    // multipart/related：1 つめがメタデータ（name と parents）、2 つめが中身。
    void Create(string type, byte[] body, List<StoredFile> files, HttpListenerResponse response)
    {
        string marker = "boundary=";
        int at = (type ?? "").IndexOf(marker, StringComparison.Ordinal);
        if (!(type ?? "").StartsWith("multipart/related", StringComparison.Ordinal) || at < 0)
        {
            Reply(response, 400, "{\"error\":\"bad_content_type\"}");
            return;
        }
        byte[] boundary = Encoding.ASCII.GetBytes("--" + type.Substring(at + marker.Length).Trim('"'));
        var parts = new List<byte[]>();
        int position = Find(body, boundary, 0);
        while (position >= 0)
        {
            int from = position + boundary.Length;
            if (from + 2 <= body.Length && body[from] == '-' && body[from + 1] == '-') break;
            int next = Find(body, boundary, from);
            if (next < 0) break;
            int headers = Find(body, Encoding.ASCII.GetBytes("\r\n\r\n"), from);
            if (headers < 0 || headers > next) break;
            // 中身は次の区切りの前の CRLF まで。
            int start = headers + 4, end = next - 2;
            parts.Add(body.Skip(start).Take(Math.Max(0, end - start)).ToArray());
            position = next;
        }
        Metadata metadata = null;
        if (parts.Count == 2)
        {
            try
            {
                using (var stream = new MemoryStream(parts[0]))
                    metadata = (Metadata)new DataContractJsonSerializer(typeof(Metadata)).ReadObject(stream);
            }
            catch (SerializationException) { }
        }
        if (metadata == null || string.IsNullOrEmpty(metadata.Name) || metadata.Parents == null || !metadata.Parents.SequenceEqual(new[] { "appDataFolder" }))
        {
            Reply(response, 400, "{\"error\":\"bad_multipart\"}");
            return;
        }
        var file = new StoredFile { Id = NewId("file"), Name = metadata.Name, Content = parts[1] };
        files.Add(file);
        Reply(response, 200, "{\"id\":" + Text(file.Id) + ",\"name\":" + Text(file.Name) + "}");
    }

    static int Find(byte[] data, byte[] pattern, int from)
    {
        for (int i = from; i + pattern.Length <= data.Length; i++)
        {
            int j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j]) j++;
            if (j == pattern.Length) return i;
        }
        return -1;
    }

    static string Md5(byte[] content)
    {
        using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
    }

    static string PermissionId(string account)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(account)), 0, 10).Replace("-", "");
    }
}
