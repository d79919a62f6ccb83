/*
 * Serves the web front end from WebRoot and the JSON API under /api/ on one HttpListener, each
 * request on a thread-pool thread. Accounts live in accounts.json under DataRoot, with salted
 * password hashes; when the store holds no account, an admin account is made that must change its
 * password. Sessions live in memory, keyed by a random token in the dorvadex_session cookie, and
 * end after 12 idle hours. Every API route but login needs a session, and errors are answered as
 * {"error": message}.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Dorvadex
{
    /// <summary>
    /// Owns the listener, the in-memory session table and the loaded account store, and they are
    /// used in this order: the constructor registers the prefix, Start loads accounts and then
    /// starts listening on a background thread, Stop ends listening, and Dispose closes the
    /// listener. The sessions dictionary is locked on itself, and the account store is locked on
    /// accountsLock, because requests run concurrently on thread-pool threads.
    /// </summary>
    internal sealed class DorvadexWebServer : IDisposable
    {
        /// <summary>
        /// 20 * 1024 * 1024 is 20,971,520 bytes. ReadJson checks both the declared length and the
        /// bytes actually read against this value.
        /// </summary>
        private const int MaxBodyBytes = 20 * 1024 * 1024;
        private const string SessionCookie = "dorvadex_session";
        /// <summary>
        /// IsIdle uses a strict greater-than, so a session last seen exactly 12 hours ago is still
        /// valid.
        /// </summary>
        private static readonly TimeSpan SessionIdleLimit = TimeSpan.FromHours(12);

        private readonly ServerOptions options;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The ordinal comparer makes token lookup exact and case-sensitive. Every read or write of
        /// this dictionary locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, UserSession> sessions = new Dictionary<string, UserSession>(StringComparer.Ordinal);
        /// <summary>
        /// Login and ChangePassword read or change the store only under this lock. LoadAccounts
        /// runs in Start before the listener starts, so it runs without the lock.
        /// </summary>
        private readonly object accountsLock = new object();
        private AccountStore accounts;

        public DorvadexWebServer(ServerOptions options)
        {
            this.options = options;
            listener.Prefixes.Add(string.Format("http://{0}:{1}/", options.PrefixHost, options.Port));
        }

        public void Start()
        {
            // Accounts are loaded before listening starts, so no request can see a null store, and
            // an exception from reading the file leaves Start before the listener starts.
            LoadAccounts();
            listener.Start();
            Thread listenThread = new Thread(Listen);
            // As a background thread, the accept loop does not keep the process alive after the
            // foreground threads end.
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        public void Stop()
        {
            // Stop is skipped when the listener is not listening, for example before Start or
            // after an earlier Stop.
            if (listener.IsListening)
            {
                listener.Stop();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop and Close end a waiting GetContext with an exception.
                    return;
                }
                // context is declared inside the loop, so each queued delegate captures its own
                // request while this thread goes back to accepting.
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                // AbsolutePath is still percent-encoded here. The route is formed as method plus
                // path, for example "POST /api/login".
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/api/", StringComparison.Ordinal))
                {
                    HandleApi(context, context.Request.HttpMethod + " " + path);
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    ServeFile(context, path);
                }
                else
                {
                    // A non-GET request outside /api/ is answered with 404.
                    WriteError(context, 404, "Not found.");
                }
            }
            catch (RequestTooLargeException)
            {
                // Thrown by ReadJson before the body is parsed, so no handler work is done for an
                // oversized body.
                WriteError(context, 413, "The request body is too large.");
            }
            catch (Exception error)
            {
                // Any other failure becomes a 500 with the exception message, including a
                // FormatException from Convert.FromBase64String on a malformed "audio" or "image"
                // field.
                WriteError(context, 500, error.Message);
            }
            finally
            {
                try
                {
                    // Close always runs so the response is sent and the connection released. Its
                    // own failures, such as a client that already left, are ignored.
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        private void HandleApi(HttpListenerContext context, string route)
        {
            // Only login is matched before the session check, so without a session even unknown
            // routes get 401 rather than 404. Matching is exact and case-sensitive.
            if (route == "POST /api/login")
            {
                Login(context);
                return;
            }
            // FindSession also refreshes LastSeenUtc, so every authenticated call restarts the
            // 12-hour idle window.
            UserSession session = FindSession(context.Request);
            if (session == null)
            {
                WriteError(context, 401, "Not signed in.");
                return;
            }
            switch (route)
            {
                case "GET /api/session":
                    WriteJson(context, 200, SessionJson(session));
                    break;
                case "POST /api/logout":
                    lock (sessions)
                    {
                        // The cookie is known to exist here because FindSession found a session
                        // through it.
                        sessions.Remove(context.Request.Cookies[SessionCookie].Value);
                    }
                    // Max-Age=0 asks the browser to delete the cookie, and Path=/ matches the path
                    // set at login.
                    context.Response.AddHeader("Set-Cookie", SessionCookie + "=; Path=/; Max-Age=0");
                    WriteJson(context, 200, new Dictionary<string, object>());
                    break;
                case "POST /api/password":
                    ChangePassword(context, session);
                    break;
                case "POST /api/asr/recognize":
                    Recognize(context);
                    break;
                case "POST /api/asr/recite":
                    Recite(context);
                    break;
                case "POST /api/ocr":
                    RecognizeImage(context);
                    break;
                case "GET /api/tts":
                    Synthesize(context);
                    break;
                default:
                    WriteError(context, 404, "Not found.");
                    break;
            }
        }

        private void Login(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadJson(context.Request);
            string username = GetString(body, "username");
            string password = GetString(body, "password");
            // GetString returns "" for a missing or null field, so a missing field leads to this
            // 400.
            if (username.Length == 0 || password.Length == 0)
            {
                WriteError(context, 400, "Username and password are required.");
                return;
            }
            AccountRecord account;
            lock (accountsLock)
            {
                // string == compares ordinally and case-sensitively. If usernames repeat, the
                // first record in the list wins.
                account = accounts.Accounts.FirstOrDefault(delegate(AccountRecord candidate) { return candidate.Username == username; });
            }
            // An unknown user, an inactive account and a wrong password all give the same 401.
            if (account == null || !account.Active || !PasswordMatches(account, password))
            {
                WriteError(context, 401, "Wrong username or password.");
                return;
            }

            // The session copies the account's fields at login, so later edits to the account are
            // not seen until the next login, except MustChangePassword, which ChangePassword
            // clears.
            UserSession session = new UserSession();
            session.UserId = account.Id;
            session.Username = account.Username;
            session.Name = account.Name;
            session.Role = account.Role;
            session.StudentId = account.StudentId;
            session.ClassId = account.ClassId;
            // A null list becomes an empty array, so the session JSON shows [] rather than null.
            session.ClassIds = account.ClassIds == null ? new string[0] : account.ClassIds.ToArray();
            session.SubjectIds = account.SubjectIds == null ? new string[0] : account.SubjectIds.ToArray();
            session.MustChangePassword = account.MustChangePassword;
            session.LastSeenUtc = DateTime.UtcNow;
            // 32 random bytes give 44 Base64 characters ending in one "="; trimming it and
            // swapping "+" and "/" leaves a 43-character URL-safe token that can be placed in a
            // cookie.
            string token = Convert.ToBase64String(RandomBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (sessions)
            {
                // Idle sessions are dropped here, so sessions that are never used again do not pile up.
                foreach (string idle in sessions.Keys.Where(delegate(string key) { return IsIdle(sessions[key]); }).ToList())
                {
                    sessions.Remove(idle);
                }
                sessions[token] = session;
            }
            // HttpOnly hides the cookie from page scripts. With no Max-Age it lasts only as long
            // as the browser session, and the server enforces expiry through idle time.
            context.Response.AddHeader("Set-Cookie", SessionCookie + "=" + token + "; Path=/; HttpOnly");
            WriteJson(context, 200, SessionJson(session));
        }

        private void ChangePassword(HttpListenerContext context, UserSession session)
        {
            Dictionary<string, object> body = ReadJson(context.Request);
            string oldPassword = GetString(body, "oldPassword");
            string newPassword = GetString(body, "newPassword");
            // Only the new password is checked for emptiness here. The old one is verified against
            // the stored hash below.
            if (newPassword.Length == 0)
            {
                WriteError(context, 400, "The new password is required.");
                return;
            }
            lock (accountsLock)
            {
                // The account is found by Id, not by username, and the lock is held across
                // verifying, hashing and saving, so concurrent changes run one after another.
                AccountRecord account = accounts.Accounts.FirstOrDefault(delegate(AccountRecord candidate) { return candidate.Id == session.UserId; });
                if (account == null || !PasswordMatches(account, oldPassword))
                {
                    WriteError(context, 401, "The old password is wrong.");
                    return;
                }
                // SetPassword draws a fresh salt on every change, so the stored hash changes even
                // if the same password is set again.
                SetPassword(account, newPassword);
                account.MustChangePassword = false;
                // The file is written while the lock is held, so it matches memory. If the write
                // throws, the in-memory change remains and the request ends with 500.
                SaveAccounts();
            }
            // Only this session's flag is cleared. Other sessions of the same user keep their copy
            // until they sign in again.
            session.MustChangePassword = false;
            WriteJson(context, 200, new Dictionary<string, object>());
        }

        private void Recognize(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadJson(context.Request);
            List<string> candidates = new List<string>();
            // JavaScriptSerializer turns JSON arrays inside a Dictionary<string, object> into
            // ArrayList. Any other value leaves the list empty, and LocalAsrEngine then returns
            // NoMatch.
            if (body.ContainsKey("candidates") && body["candidates"] is ArrayList)
            {
                foreach (object candidate in (ArrayList)body["candidates"])
                {
                    // Convert.ToString gives "" for a null element and text for numbers, for
                    // example 7 becomes "7". Empty strings are dropped later by candidate
                    // cleaning.
                    candidates.Add(Convert.ToString(candidate));
                }
            }
            string text;
            double confidence;
            // A missing "audio" field becomes "" and decodes to an empty array, which the engine
            // does not accept as WAV.
            AsrRecognizeStatus status = LocalAsrEngine.Recognize(Convert.FromBase64String(GetString(body, "audio")), candidates, GetString(body, "lang"), out text, out confidence);
            WriteJson(context, 200, AsrAnswer(status, text, confidence));
        }

        private void Recite(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadJson(context.Request);
            string text;
            double confidence;
            string engine;
            AsrRecognizeStatus status = LocalAsrEngine.RecognizeDictation(Convert.FromBase64String(GetString(body, "audio")), GetString(body, "lang"), GetString(body, "hint"), out text, out confidence, out engine);
            Dictionary<string, object> answer = AsrAnswer(status, text, confidence);
            // The engine name tells the client which recognizer produced the text, for example
            // "vosk-cn" or "sapi-dictation".
            answer["engine"] = engine;
            WriteJson(context, 200, answer);
        }

        private static Dictionary<string, object> AsrAnswer(AsrRecognizeStatus status, string text, double confidence)
        {
            Dictionary<string, object> answer = new Dictionary<string, object>();
            // The enum is sent by name, for example "NoMatch" or "EngineUnavailable".
            answer["status"] = status.ToString();
            answer["text"] = text;
            answer["confidence"] = confidence;
            return answer;
        }

        private void RecognizeImage(HttpListenerContext context)
        {
            Dictionary<string, object> body = ReadJson(context.Request);
            string language;
            string[] lines = LocalOcrEngine.RecognizeLines(Convert.FromBase64String(GetString(body, "image")), out language);
            Dictionary<string, object> answer = new Dictionary<string, object>();
            // The string array is serialized as a JSON array of lines.
            answer["lines"] = lines;
            answer["language"] = language;
            WriteJson(context, 200, answer);
        }

        private void Synthesize(HttpListenerContext context)
        {
            // QueryString values arrive already URL-decoded. A missing lang is passed on as null.
            string text = context.Request.QueryString["text"];
            if (string.IsNullOrWhiteSpace(text))
            {
                WriteError(context, 400, "The text is required.");
                return;
            }
            byte[] wav = TtsEngine.Synthesize(text, context.Request.QueryString["lang"]);
            // A null result means no audio could be produced, and this is reported as 503 rather
            // than an empty file.
            if (wav == null)
            {
                WriteError(context, 503, "Text to speech is unavailable.");
                return;
            }
            // StatusCode is left at its default of 200.
            context.Response.ContentType = "audio/wav";
            context.Response.ContentLength64 = wav.Length;
            context.Response.OutputStream.Write(wav, 0, wav.Length);
        }

        private void ServeFile(HttpListenerContext context, string path)
        {
            // Unescaping lets "%20" map to a space, and a bare "/" is served as index.html.
            string relative = Uri.UnescapeDataString(path).TrimStart('/');
            if (relative.Length == 0)
            {
                relative = "index.html";
            }
            // The root ends with a separator, so a root of "web" cannot accept a sibling path such
            // as "web2/x" through the prefix check.
            string root = Path.GetFullPath(options.WebRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves "..", so a path like "../accounts.json" ends outside the root
            // and fails the check below.
            string file = Path.GetFullPath(Path.Combine(root, relative));
            if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file))
            {
                WriteError(context, 404, "Not found.");
                return;
            }
            byte[] content = File.ReadAllBytes(file);
            // MimeMapping picks the content type from the file extension, for example ".js" or
            // ".css".
            context.Response.ContentType = MimeMapping.GetMimeMapping(file);
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Returns the session of the request's cookie and marks it as seen, or null when there is
        /// none or it was idle for more than 12 hours.
        /// </summary>
        private UserSession FindSession(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies[SessionCookie];
            if (cookie == null)
            {
                return null;
            }
            lock (sessions)
            {
                UserSession session;
                if (!sessions.TryGetValue(cookie.Value, out session))
                {
                    return null;
                }
                if (IsIdle(session))
                {
                    // An expired session is removed when it is next used, in addition to the sweep
                    // done at login.
                    sessions.Remove(cookie.Value);
                    return null;
                }
                session.LastSeenUtc = DateTime.UtcNow;
                return session;
            }
        }

        private static bool IsIdle(UserSession session)
        {
            // For example, a session last seen 12 hours and 1 minute ago is idle.
            return DateTime.UtcNow - session.LastSeenUtc > SessionIdleLimit;
        }

        private static Dictionary<string, object> SessionJson(UserSession session)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            json["userId"] = session.UserId;
            json["username"] = session.Username;
            json["name"] = session.Name;
            json["role"] = session.Role;
            json["studentId"] = session.StudentId;
            json["classId"] = session.ClassId;
            json["classIds"] = session.ClassIds;
            json["subjectIds"] = session.SubjectIds;
            json["mustChangePassword"] = session.MustChangePassword;
            return json;
        }

        private string AccountsFile
        {
            // The path is rebuilt from DataRoot on every use.
            get { return Path.Combine(options.DataRoot, "accounts.json"); }
        }

        private void LoadAccounts()
        {
            accounts = File.Exists(AccountsFile) ? CreateSerializer().Deserialize<AccountStore>(File.ReadAllText(AccountsFile, Encoding.UTF8)) : null;
            // A missing file, a null list and an empty list are handled alike: the store is
            // replaced by a single admin account and the file is rewritten.
            if (accounts == null || accounts.Accounts == null || accounts.Accounts.Count == 0)
            {
                AccountRecord admin = new AccountRecord();
                // Format "N" gives 32 hex digits without hyphens.
                admin.Id = Guid.NewGuid().ToString("N");
                admin.Username = "admin";
                admin.Role = "admin";
                admin.Active = true;
                admin.MustChangePassword = true;
                // Format "o" is the round-trip ISO 8601 form in UTC.
                admin.CreatedAt = DateTime.UtcNow.ToString("o");
                SetPassword(admin, "admin");
                accounts = new AccountStore();
                accounts.Accounts.Add(admin);
                // The new account is saved at once, so the next start finds a non-empty store.
                SaveAccounts();
            }
        }

        private void SaveAccounts()
        {
            // CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(options.DataRoot);
            // UTF8Encoding(false) writes no byte-order mark, and each save rewrites the whole
            // file.
            File.WriteAllText(AccountsFile, CreateSerializer().Serialize(accounts), new UTF8Encoding(false));
        }

        private static void SetPassword(AccountRecord account, string password)
        {
            // 16 salt bytes are stored as 24 Base64 characters, and HashPassword decodes them
            // again.
            account.Salt = Convert.ToBase64String(RandomBytes(16));
            account.PasswordHash = HashPassword(password, account.Salt);
        }

        private static bool PasswordMatches(AccountRecord account, string password)
        {
            // A record with no salt never matches, and the Base64 decoding in HashPassword is
            // never reached for it.
            return account.Salt != null && account.PasswordHash == HashPassword(password, account.Salt);
        }

        private static string HashPassword(string password, string salt)
        {
            // PBKDF2 (HMAC-SHA1 by default here) with 10,000 iterations produces 32 bytes, stored
            // as 44 Base64 characters. Changing the iteration count or the length would stop every
            // stored hash from matching.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 10000))
            {
                return Convert.ToBase64String(derive.GetBytes(32));
            }
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Reads the body as a JSON object. A body longer than 20 MB, by its declared length or by
        /// what arrives, throws RequestTooLargeException.
        /// </summary>
        private static Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            // ContentLength64 is -1 for a body of unknown length, such as a chunked body, which
            // passes this check and is limited by the loop below.
            if (request.ContentLength64 > MaxBodyBytes)
            {
                throw new RequestTooLargeException();
            }
            using (MemoryStream body = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = request.InputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    body.Write(buffer, 0, read);
                    // The check runs after each chunk, so at most about 20 MB plus one 80 KB
                    // buffer is held before the exception.
                    if (body.Length > MaxBodyBytes)
                    {
                        throw new RequestTooLargeException();
                    }
                }
                // The body is decoded as UTF-8. A JSON null deserializes to null and is replaced
                // by an empty dictionary, so GetString finds no fields.
                Dictionary<string, object> json = CreateSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body.ToArray()));
                return json ?? new Dictionary<string, object>();
            }
        }

        private static string GetString(Dictionary<string, object> json, string key)
        {
            // Non-string values are converted to text, for example 5 becomes "5" and true becomes
            // "True".
            return json.ContainsKey(key) && json[key] != null ? Convert.ToString(json[key]) : "";
        }

        private static JavaScriptSerializer CreateSerializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The default limit of 2,097,152 characters would reject Base64 audio or images
            // approaching the 20 MB body limit.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer;
        }

        private static void WriteJson(HttpListenerContext context, int status, object value)
        {
            // Status and headers are set before any body bytes are written, as HttpListener
            // requires.
            byte[] content = Encoding.UTF8.GetBytes(CreateSerializer().Serialize(value));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        private static void WriteError(HttpListenerContext context, int status, string message)
        {
            Dictionary<string, object> error = new Dictionary<string, object>();
            error["error"] = message;
            try
            {
                WriteJson(context, status, error);
            }
            catch
            {
                // The answer was already under way, or the client has gone.
            }
        }
    }
}
