/*
 * Syncs one JSON file per device with Google Drive's appDataFolder, using plain HttpWebRequest
 * calls. SignIn runs an OAuth authorization-code login with PKCE and catches the browser redirect
 * on a loopback TcpListener. It keeps the refresh token and a short-lived access token in fields.
 * Call adds the access token to each API request, gets a new one when it has expired, and retries
 * once after a 401. Download lists every file with the prefix and decodes it, caching the decoded
 * contents by file id and MD5 so unchanged files are not fetched again. Upload creates or
 * overwrites this device's file, and skips the upload when the MD5 already matches. Explain turns
 * any exception into a message for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>Welnelio の同期では appDataFolder スコープを使う。このスコープはアプリ専用の非公開フォルダで、利用者の Google ドライブには並ばない。</summary>
internal sealed class GoogleDrive
{
	internal const string Scope = "https://www.googleapis.com/auth/drive.appdata";
	/// <summary>
	/// Only files whose names start with this prefix are listed. Name builds each file name from
	/// the prefix, the device and ".json".
	/// </summary>
	private const string Prefix = "daybook-sync-";
	private readonly GoogleClient client;
	/// <summary>
	/// Maps a Drive file id to the md5Checksum seen when the file was read, paired with its decoded
	/// contents.
	/// </summary>
	private readonly Dictionary<string, KeyValuePair<string, SyncFile>> cache =
		new Dictionary<string, KeyValuePair<string, SyncFile>>();
	private string refreshToken;
	private string accessToken;
	/// <summary>
	/// SetAccess sets this 60 seconds before the token really expires.
	/// </summary>
	private DateTime expires;

	/// <summary>
	/// These are static and writable rather than constants, so the endpoints and the way a URL is
	/// opened can be swapped for the whole process.
	/// </summary>
	internal static string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
	internal static string TokenUrl = "https://oauth2.googleapis.com/token";
	internal static string ApiUrl = "https://www.googleapis.com";
	internal static Action<string> OpenBrowser = url => Process.Start(url);

	static GoogleDrive()
	{
		// Adds TLS 1.2 to the enabled protocols for every web request in the process and keeps any
		// that were already enabled.
		ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
	}

	public GoogleDrive(GoogleClient client, string refreshToken)
	{
		this.client = client;
		this.refreshToken = refreshToken;
	}

	/// <summary>リソースの Google 認証情報を読む。</summary>
	public static GoogleClient LoadClient()
	{
		// Returns null when the resource is missing, its JSON cannot be parsed, or it has no
		// installed client with an id.
		using (var s = typeof(GoogleDrive).Assembly.GetManifestResourceStream("google-client.json"))
		{
			if (s == null) return null;
			GoogleClientFile file;
			using (var reader = new StreamReader(s))
			{
				try { file = Json.Read<GoogleClientFile>(Encoding.UTF8.GetBytes(reader.ReadToEnd())); }
				catch (SerializationException) { return null; }
			}
			return file == null || file.Installed == null || string.IsNullOrEmpty(file.Installed.Id) ? null : file.Installed;
		}
	}

	private static string UrlSafe(byte[] bytes)
	{
		// Produces the unpadded base64url form that URLs and the PKCE challenge need.
		return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	private static string RandomText()
	{
		// 32 random bytes become a 43-character string, which serves as both the state and the
		// PKCE verifier.
		var bytes = new byte[32];
		using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
		return UrlSafe(bytes);
	}

	private static byte[] Form(params string[] pairs)
	{
		// The arguments alternate key and value, and a pair whose value is null is dropped. For
		// example, Form("a", "1", "b", null) gives "a=1". Only values are escaped.
		var parts = new List<string>();
		for (var i = 0; i < pairs.Length; i += 2)
			if (pairs[i + 1] != null) parts.Add(pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1]));
		return Encoding.ASCII.GetBytes(string.Join("&", parts));
	}

	/// <summary>PKCE つきの認可コードでログインする。</summary>
	public GoogleLogin SignIn(CancellationToken cancel)
	{
		// The state ties the redirect to this login. The verifier never leaves the process until
		// the code exchange; only its SHA-256 challenge goes into the browser URL.
		var state = RandomText();
		var verifier = RandomText();
		string challenge;
		using (var hash = SHA256.Create())
		{
			challenge = UrlSafe(hash.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
		}

		// Port 0 lets the OS choose a free port, and the redirect URI is built from whichever port
		// it picked.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		try
		{
			var redirect = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
			// access_type=offline together with prompt=consent asks for a refresh token on every
			// login.
			OpenBrowser(AuthUrl + "?" + Encoding.ASCII.GetString(Form(
				"client_id", client.Id,
				"redirect_uri", redirect,
				"response_type", "code",
				"scope", Scope,
				"state", state,
				"code_challenge", challenge,
				"code_challenge_method", "S256",
				"access_type", "offline",
				"prompt", "select_account consent")));
			var code = WaitForCode(listener, state, cancel);
			var tokens = Token(Form(
				"client_id", client.Id,
				"client_secret", client.Secret,
				"code", code,
				"code_verifier", verifier,
				"grant_type", "authorization_code",
				"redirect_uri", redirect));
			// The granted scopes come back separated by spaces, and the user may have unticked the
			// app-data permission on the consent screen.
			if (tokens.Scope == null || !tokens.Scope.Split(' ').Contains(Scope))
				throw new SyncException("Google の画面で、Welnelio のデータ保存が許可されませんでした。もう一度連携し、許可を選んでください。", false);
			if (string.IsNullOrEmpty(tokens.RefreshToken))
				throw new SyncException("Google からログイン情報を受け取れませんでした。もう一度お試しください。", false);
			refreshToken = tokens.RefreshToken;
			SetAccess(tokens);
		}
		finally { listener.Stop(); }

		// The first API call uses the access token that SetAccess has just stored. The account's
		// permissionId becomes AccountId.
		var about = Json.Read<AboutReply>(Call("GET", "/drive/v3/about?fields=user(permissionId,emailAddress)", null, null));
		if (about == null || about.User == null || string.IsNullOrEmpty(about.User.Id))
			throw new SyncException("Google アカウントを確認できませんでした。", false);
		return new GoogleLogin { RefreshToken = refreshToken, AccountId = about.User.Id, Email = about.User.Email };
	}

	/// <summary>認可後にブラウザーへ返すページ。ローカル受付は終了直後に閉じるため、成功か中止かをその場で伝える。</summary>
	internal static string LoginPage(bool allowed)
	{
		return "<!doctype html>\n<html lang='ja'>\n<meta charset='utf-8'>\n" +
			"<meta name='viewport' content='width=device-width, initial-scale=1'>\n<title>Welnelio</title>\n<style>\n" +
			":root { --desk: #cfe0fa; --card: #fff; --ink: #14223c; --muted: #52617c; --line: #d5deec; --blue: #1d50b0; --stop: #8c430d; color-scheme: light }\n" +
			"@media (prefers-color-scheme: dark) {\n  :root { --desk: #1b2d4f; --card: #1a202b; --ink: #eef2f9; --muted: #a9b5c9; --line: #303a4b; --blue: #9dc1fb; --stop: #ffbd78; color-scheme: dark }\n}\n" +
			"* { box-sizing: border-box }\n" +
			"body { margin: 0; min-height: 100vh; display: grid; place-items: center; padding: 24px; background: var(--desk); color: var(--ink);\n  font: 16px/1.8 'Segoe UI', 'Yu Gothic UI', Meiryo, sans-serif }\n" +
			"main { width: 100%; max-width: 460px; background: var(--card); border-radius: 18px; padding: 44px 36px 36px; text-align: center;\n  box-shadow: 0 24px 60px -24px rgb(10 30 70 / .5) }\n" +
			"svg { display: block; margin: 0 auto }\n" +
			"h1 { margin: 24px 0 8px; font-size: 1.55rem; line-height: 1.4 }\n" +
			"p { margin: 0 } .close { margin-top: 28px; padding-top: 20px; border-top: 1px solid var(--line); color: var(--muted); font-size: .88rem }\n" +
			".done h1 { color: var(--blue) } .stop h1 { color: var(--stop) }\n" +
			".mark { stroke-dasharray: 60; animation: draw .5s .15s ease-out backwards }\n" +
			"@keyframes draw { from { stroke-dashoffset: 60 } }\n" +
			"@media (prefers-reduced-motion: reduce) { .mark { animation: none } }\n" +
			"</style>\n<body>\n<main class='" + (allowed ? "done" : "stop") + "'>\n" +
			"<svg width='96' height='96' viewBox='0 0 96 96' role='img' aria-label='Welnelio'>\n" +
			"<defs><linearGradient id='g' x1='0' y1='0' x2='1' y2='1'><stop stop-color='#2f74e0'/><stop offset='1' stop-color='#19459c'/></linearGradient></defs>\n" +
			"<rect x='2' y='2' width='92' height='92' rx='24' fill='url(#g)'/>\n" +
			"<rect x='19' y='26' width='58' height='51' rx='8' fill='#f8fbff'/><path d='M19 42V34a8 8 0 0 1 8-8h42a8 8 0 0 1 8 8v8z' fill='#d0e4ff'/>\n" +
			"<path d='M33 21v13M63 21v13' stroke='#f8fbff' stroke-width='7' stroke-linecap='round'/>\n" +
			(allowed
				? "<path class='mark' d='M36 58l9 9 16-17' "
				: "<path class='mark' d='M39 51l18 17M57 51L39 68' ") +
			"fill='none' stroke='#1d50b0' stroke-width='7' stroke-linecap='round' stroke-linejoin='round'/>\n" +
			"</svg>\n" +
			(allowed
				? "<h1>ログインを確認しました</h1>\n<p>Welnelio の画面に戻り、連携の確認に進んでください。</p>"
				: "<h1>連携をキャンセルしました</h1>\n<p>連携するときは、Welnelio の「Google 連携」からもう一度お試しください。</p>") +
			"\n<p class='close'>このページは閉じて構いません。</p>\n</main>\n</body>\n</html>";
	}

	private static string WaitForCode(TcpListener listener, string state, CancellationToken cancel)
	{
		// Polling Pending every 100 ms instead of blocking in AcceptTcpClient keeps the
		// five-minute deadline and the cancellation checks running.
		var deadline = DateTime.UtcNow.AddMinutes(5);
		while (true)
		{
			cancel.ThrowIfCancellationRequested();
			if (DateTime.UtcNow > deadline)
				throw new SyncException("時間内にログインが完了しませんでした。", false);
			if (!listener.Pending())
			{
				Thread.Sleep(100);
				continue;
			}
			using (var client = listener.AcceptTcpClient())
			{
				// Two-second timeouts stop a stalled connection from holding up the loop. The
				// IOException this raises is caught below, and the loop waits for the next
				// connection.
				client.ReceiveTimeout = client.SendTimeout = 2000;
				try
				{
					var stream = client.GetStream();
					var request = new StringBuilder();
					var chunk = new byte[4096];
					// Reads until the blank line that ends the headers, or until at least 32 KB
					// has arrived. Only the request line is used after that.
					while (request.Length < 32768 && request.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
					{
						var read = stream.Read(chunk, 0, chunk.Length);
						if (read == 0) break;
						request.Append(Encoding.ASCII.GetString(chunk, 0, read));
					}

					// In a request line such as "GET /?state=x&code=y HTTP/1.1", the part after
					// '?' is split on '&'. Each value has '+' turned into a space and is then
					// unescaped. When a key repeats, its last value wins.
					var first = request.ToString().Split('\r')[0];
					var requestLine = first.Split(' ');
					var query = new Dictionary<string, string>();
					var question = requestLine.Length > 1 ? requestLine[1].IndexOf('?') : -1;
					if (question >= 0)
					{
						foreach (var part in requestLine[1].Substring(question + 1).Split('&'))
						{
							var split = part.Split(new[] { '=' }, 2);
							if (split.Length == 2) query[split[0]] = Uri.UnescapeDataString(split[1].Replace('+', ' '));
						}
					}

					// A request without the matching state gets a minimal 404, and the loop keeps
					// waiting.
					var expected = requestLine[0] == "GET" && query.TryGetValue("state", out var got) && got == state;
					// A matching state without a code counts as the user cancelling: they see the
					// cancelled page and a SyncException is thrown.
					var allowed = expected && query.ContainsKey("code");
					var body = Encoding.UTF8.GetBytes(expected ? LoginPage(allowed) : "<!doctype html><meta charset=utf-8><title>Welnelio</title>");
					var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (expected ? "200 OK" : "404 Not Found") +
						"\r\nContent-Type: text/html; charset=utf-8" +
						"\r\nCache-Control: no-store" +
						"\r\nReferrer-Policy: no-referrer" +
						"\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'" +
						"\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
					// Failing to write the reply is ignored, so a code that has already arrived is
					// still used.
					try { stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length); }
					catch (IOException) { }
					if (allowed) return query["code"];
					if (expected) throw new SyncException("Google との連携がキャンセルされました。", false);
				}
				catch (IOException) { }
			}
		}
	}

	private void SetAccess(TokenReply reply)
	{
		accessToken = reply.AccessToken;
		// For example, an ExpiresIn of 3599 leads to a refresh after 3539 seconds.
		expires = DateTime.UtcNow.AddSeconds(reply.ExpiresIn - 60);
	}

	private static TokenReply Token(byte[] form)
	{
		try
		{
			var reply = Json.Read<TokenReply>(Send("POST", TokenUrl, "application/x-www-form-urlencoded", form, null));
			if (reply == null || string.IsNullOrEmpty(reply.AccessToken))
				throw new SyncException("Google から正しい応答がありませんでした。", false);
			return reply;
		}
		catch (WebException error)
		{
			// The "error" field of the error body picks the message. invalid_grant is the only
			// case thrown with true as the second argument. Any other failure rethrows the
			// original WebException so that Explain can report its status.
			string code = null;
			if (error.Response != null)
			{
				try
				{
					using (var stream = error.Response.GetResponseStream())
					using (var body = new MemoryStream())
					{
						stream.CopyTo(body);
						code = Json.Read<TokenError>(body.ToArray()).Error;
					}
				}
				catch (SerializationException) { }
				catch (IOException) { }
			}
			if (code == "invalid_grant")
				throw new SyncException("Google のログイン期限が切れました。もう一度連携してください。", true);
			if (code == "invalid_client" || code == "unauthorized_client")
				throw new SyncException("Google 連携の設定（google-client.json）が正しくありません。", false);
			throw;
		}
	}

	private static byte[] Send(string method, string url, string type, byte[] body, string bearer)
	{
		var request = (HttpWebRequest)WebRequest.Create(url);
		request.Method = method;
		request.Timeout = request.ReadWriteTimeout = 30000;
		// Turning off Expect: 100-continue sends the body together with the headers instead of
		// waiting for an interim reply.
		request.ServicePoint.Expect100Continue = false;
		if (bearer != null) request.Headers["Authorization"] = "Bearer " + bearer;
		if (body != null)
		{
			request.ContentType = type;
			request.ContentLength = body.Length;
			using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
		}
		// GetResponse throws a WebException for non-success statuses, which Token and Call
		// inspect.
		using (var reply = request.GetResponse())
		using (var stream = reply.GetResponseStream())
		using (var buffer = new MemoryStream())
		{
			stream.CopyTo(buffer);
			return buffer.ToArray();
		}
	}

	private byte[] Call(string method, string path, string type, byte[] body)
	{
		// A new token is fetched when none is held or the held one has expired. A 401 on the first
		// attempt clears the token so the second attempt refreshes it. A second 401, or any other
		// error, is rethrown.
		for (var attempt = 0; ; attempt++)
		{
			if (accessToken == null || DateTime.UtcNow >= expires)
				SetAccess(Token(Form(
					"client_id", client.Id,
					"client_secret", client.Secret,
					"refresh_token", refreshToken,
					"grant_type", "refresh_token")));
			try { return Send(method, ApiUrl + path, type, body, accessToken); }
			catch (WebException error)
			{
				var reply = error.Response as HttpWebResponse;
				if (reply == null || reply.StatusCode != HttpStatusCode.Unauthorized || attempt > 0) throw;
				// Closing the error response frees the connection before the retry.
				reply.Close();
				accessToken = null;
			}
		}
	}

	private static string Name(string device)
	{
		return Prefix + device + ".json";
	}

	/// <summary>このアプリのフォルダに置かれた全 PC 分を取る。</summary>
	public List<SyncRecord> Download()
	{
		// The records from all prefixed files are joined together. Cache entries for files that no
		// longer appear in the listing are then dropped.
		var files = List();
		var records = new List<SyncRecord>();
		foreach (var file in files) records.AddRange(Read(file).Records);
		foreach (var stale in cache.Keys.Except(files.Select(file => file.Id)).ToList()) cache.Remove(stale);
		return records;
	}

	private List<DriveFile> List()
	{
		var files = new List<DriveFile>();
		string page = null;
		do
		{
			var reply = Json.Read<DriveList>(Call("GET",
				"/drive/v3/files?spaces=appDataFolder&pageSize=100&fields=nextPageToken,files(id,name,md5Checksum)" +
				(page == null ? "" : "&pageToken=" + Uri.EscapeDataString(page)), null, null));
			if (reply == null || reply.Files == null) throw new SyncException("Google から正しい応答がありませんでした。", false);
			// Follows nextPageToken until Drive returns none, keeping only names that start with
			// the prefix.
			files.AddRange(reply.Files.Where(file => file.Name != null && file.Name.StartsWith(Prefix, StringComparison.Ordinal)));
			page = reply.Next;
		}
		while (!string.IsNullOrEmpty(page));
		return files;
	}

	private SyncFile Read(DriveFile file)
	{
		KeyValuePair<string, SyncFile> hit;
		// The cache is used only when Drive reports an md5Checksum equal to the stored one. Files
		// without a checksum are always downloaded and never cached.
		if (file.Hash != null && cache.TryGetValue(file.Id, out hit) && hit.Key == file.Hash) return hit.Value;

		var raw = Call("GET", "/drive/v3/files/" + Uri.EscapeDataString(file.Id) + "?alt=media", null, null);
		SyncFile decoded;
		try { decoded = Json.Read<SyncFile>(raw); }
		catch (SerializationException) { decoded = null; }
		// A newer format is checked first so the user gets the "update Welnelio" message rather
		// than the generic read failure.
		if (decoded != null && decoded.Version > 1)
			throw new SyncException("別の PC で新しいバージョンの Welnelio が使われています。この PC の Welnelio も更新してください。", false);
		// Version must be exactly 1 and the records must pass SyncMerge.Valid. One unreadable file
		// stops the whole download rather than being skipped.
		if (decoded == null || decoded.Version != 1 || !SyncMerge.Valid(decoded.Records))
			throw new SyncException("Google に保存されたデータを読み取れませんでした。データ保護のため、同期を中止しました。", false);
		if (file.Hash != null)
			cache[file.Id] = new KeyValuePair<string, SyncFile>(file.Hash, decoded);
		return decoded;
	}

	/// <summary>この PC のファイルを置く。同じ内容なら何もしない。</summary>
	public void Upload(string device, byte[] data)
	{
		string hash;
		// Lowercase hex matches the format of Drive's md5Checksum, which lets an unchanged upload
		// be skipped.
		using (var md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
		// Lists the folder again on every upload and finds this device's file by its exact name.
		var existing = List().FirstOrDefault(file => file.Name == Name(device));
		if (existing != null)
		{
			if (existing.Hash == hash) return;
			// A media PATCH replaces the content and keeps the same file id.
			Call("PATCH", "/upload/drive/v3/files/" + Uri.EscapeDataString(existing.Id) + "?uploadType=media", "application/json", data);
			return;
		}
		// A new file is sent as multipart/related: first the JSON metadata naming it and placing
		// it in appDataFolder, then the data itself. The boundary is random each time.
		var boundary = "welnelio" + Guid.NewGuid().ToString("N");
		var metadata = "--" + boundary + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n{\"name\":\"" +
			Name(device) + "\",\"parents\":[\"appDataFolder\"]}\r\n--" + boundary + "\r\nContent-Type: application/json\r\n\r\n";
		var body = new List<byte>(Encoding.UTF8.GetBytes(metadata));
		body.AddRange(data);
		body.AddRange(Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n"));
		Call("POST", "/upload/drive/v3/files?uploadType=multipart", "multipart/related; boundary=" + boundary, body.ToArray());
	}

	public static string Explain(Exception error)
	{
		// The checks run in order: a SyncException's own message, then a non-web error, then no
		// HTTP response, which means no connection, then status 403, then any other status code.
		var ours = error as SyncException;
		if (ours != null) return ours.Message;
		var web = error as WebException;
		if (web == null) return "同期できませんでした。" + error.Message;
		var reply = web.Response as HttpWebResponse;
		if (reply == null) return "Google に接続できません。インターネット接続を確認してください。";
		var code = (int)reply.StatusCode;
		if (code == 403) return "Google に保存を拒否されました（403）。Drive API の設定や空き容量を確認してください。";
		return "Google でエラーが発生しました（" + code + "）。";
	}
}
