/*
 * These tests start a real web server on a free loopback port, with fresh temporary web and data
 * folders, and drive it over HTTP. The HttpClient shares a CookieContainer, so the session cookie
 * from login is sent on later requests. xUnit builds a new instance for each test, so every test
 * gets its own server and accounts, and Dispose shuts the server down. Speech input comes from
 * espeak-ng through TestSupport.Speech. The tests cover static files, sign-in and password
 * changes, recognition, recitation, OCR, TTS and error statuses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Dorvadex.Tests
{
    public sealed class WebServerTests : IDisposable
    {
        private readonly DorvadexWebServer server;
        private readonly HttpClient client;
        private readonly ServerOptions options = new ServerOptions();
        /// <summary>
        /// This container is handed to the client's handler, so it holds the dorvadex_session
        /// cookie between requests.
        /// </summary>
        private readonly CookieContainer cookies = new CookieContainer();

        public WebServerTests()
        {
            // The port is found by briefly binding port 0 on loopback, then released for the
            // server to take.
            options.Port = TestSupport.FreePort();
            options.PrefixHost = "127.0.0.1";
            options.WebRoot = TestSupport.TempFolder();
            options.DataRoot = TestSupport.TempFolder();
            File.WriteAllText(Path.Combine(options.WebRoot, "index.html"), "<h1>front end</h1>");
            // The DataRoot folder sits next to WebRoot in the temp folder, so this file is the
            // target of the path-escape request near the end.
            File.WriteAllText(Path.Combine(options.DataRoot, "outside.txt"), "secret");
            // All options are set before construction, because the server is built from them here.
            server = new DorvadexWebServer(options);
            server.Start();
            client = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
            client.BaseAddress = new Uri("http://127.0.0.1:" + options.Port + "/");
        }

        public void Dispose()
        {
            client.Dispose();
            server.Stop();
            server.Dispose();
        }

        private HttpResponseMessage Post(string path, string json)
        {
            // Blocking on .Result keeps each test step strictly in sequence.
            return client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        private static Dictionary<string, object> Json(HttpResponseMessage response)
        {
            // JavaScriptSerializer yields strings and bools as plain objects and JSON arrays as
            // ArrayList, which the OCR test casts.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
        }

        private void SignIn()
        {
            // A fresh data folder accepts admin/admin, which the password test shows must then be
            // changed.
            Assert.Equal(HttpStatusCode.OK, Post("api/login", "{\"username\":\"admin\",\"password\":\"admin\"}").StatusCode);
        }

        [Fact]
        public void ServesTheFrontEndFromWebRoot()
        {
            HttpResponseMessage response = client.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("<h1>front end</h1>", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SignsInChangesPasswordAndSignsOut()
        {
            HttpResponseMessage login = Post("api/login", "{\"username\":\"admin\",\"password\":\"admin\"}");
            // All Set-Cookie headers are joined, since the session cookie may be one of several.
            Assert.Contains("dorvadex_session=", string.Join(";", login.Headers.GetValues("Set-Cookie")));
            Dictionary<string, object> session = Json(client.GetAsync("api/session").Result);
            Assert.Equal("admin", session["role"]);
            Assert.Equal(true, session["mustChangePassword"]);

            Assert.Equal(HttpStatusCode.OK, Post("api/password", "{\"oldPassword\":\"admin\",\"newPassword\":\"n3w\"}").StatusCode);
            Assert.Equal(false, Json(client.GetAsync("api/session").Result)["mustChangePassword"]);
            // The saved accounts file must not contain the new password in plain text and must
            // store the cleared flag.
            string saved = File.ReadAllText(Path.Combine(options.DataRoot, "accounts.json"));
            Assert.DoesNotContain("n3w", saved);
            Assert.Contains("\"MustChangePassword\":false", saved);

            Assert.Equal(HttpStatusCode.OK, Post("api/logout", "{}").StatusCode);
            // After logout the cookie no longer maps to a session.
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/session").Result.StatusCode);
            // The old password is refused once it has been changed, while the new one works.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("api/login", "{\"username\":\"admin\",\"password\":\"admin\"}").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Post("api/login", "{\"username\":\"admin\",\"password\":\"n3w\"}").StatusCode);
        }

        [Fact]
        public void RecognizesAPhraseFromTheAllowedList()
        {
            SignIn();
            string audio = Convert.ToBase64String(TestSupport.Speech("good morning"));
            // "Good morning!" comes back as "Good morning", the candidate with its punctuation
            // stripped.
            Dictionary<string, object> heard = Json(Post("api/asr/recognize", "{\"audio\":\"" + audio + "\",\"candidates\":[\"red apple\",\"Good morning!\"],\"lang\":\"en-US\"}"));
            Assert.Equal("Recognized", heard["status"]);
            Assert.Equal("Good morning", heard["text"]);

            // The bare "en" language is accepted, and with no matching candidate the status is
            // NoMatch, not an error.
            Dictionary<string, object> missing = Json(Post("api/asr/recognize", "{\"audio\":\"" + audio + "\",\"candidates\":[\"red apple\",\"thank you\"],\"lang\":\"en\"}"));
            Assert.Equal("NoMatch", missing["status"]);
            // For zh-CN the expected status is EngineUnavailable, whatever the audio says.
            Dictionary<string, object> chinese = Json(Post("api/asr/recognize", "{\"audio\":\"" + audio + "\",\"candidates\":[\"good morning\"],\"lang\":\"zh-CN\"}"));
            Assert.Equal("EngineUnavailable", chinese["status"]);
        }

        [Fact]
        public void TranscribesARecitation()
        {
            SignIn();
            string audio = Convert.ToBase64String(TestSupport.Speech("the quick brown fox jumps over the lazy dog"));
            Dictionary<string, object> recited = Json(Post("api/asr/recite", "{\"audio\":\"" + audio + "\",\"lang\":\"en-US\",\"hint\":\"\"}"));
            Assert.Equal("Recognized", recited["status"]);
            // Only the engine name and a non-empty transcript are checked, not the exact words.
            Assert.Equal("sapi-dictation", recited["engine"]);
            Assert.NotEqual("", recited["text"]);
            Assert.Equal("EngineUnavailable", Json(Post("api/asr/recite", "{\"audio\":\"" + audio + "\",\"lang\":\"zh-CN\",\"hint\":\"床前明月光\"}"))["status"]);
        }

        [Fact]
        public void ReadsTheLinesOfAnImage()
        {
            SignIn();
            byte[] png;
            // Two lines of black text on white, 80 pixels apart vertically, give the reader two
            // separate lines.
            using (Bitmap image = new Bitmap(640, 200))
            using (Graphics graphics = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, 28))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString("Hello World", font, Brushes.Black, 20, 30);
                graphics.DrawString("Reading is fun", font, Brushes.Black, 20, 110);
                image.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            Dictionary<string, object> read = Json(Post("api/ocr", "{\"image\":\"" + Convert.ToBase64String(png) + "\"}"));
            // Lines come back top to bottom in an ArrayList, so they are compared as an object
            // array.
            Assert.Equal(new object[] { "Hello World", "Reading is fun" }, (object[])((System.Collections.ArrayList)read["lines"]).ToArray());
            Assert.Equal("zh-Hans", read["language"]);

            // Valid base64 that is not an image yields a 500 status whose JSON body still carries
            // an error key.
            HttpResponseMessage notAnImage = Post("api/ocr", "{\"image\":\"aGVsbG8=\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, notAnImage.StatusCode);
            Assert.Contains("error", Json(notAnImage).Keys);
        }

        [Fact]
        public void SpeaksTextAsWav()
        {
            SignIn();
            foreach (string query in new string[] { "api/tts?text=hello%20there&lang=en-US", "api/tts?text=%E4%BD%A0%E5%A5%BD&lang=zh-CN" })
            {
                HttpResponseMessage response = client.GetAsync(query).Result;
                Assert.Equal("audio/wav", response.Content.Headers.ContentType.MediaType);
                byte[] wav = response.Content.ReadAsByteArrayAsync().Result;
                Assert.True(wav.Length > 1000);
                Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            }
        }

        [Fact]
        public void AnswersBadRequestsWithTheirErrors()
        {
            // Without a session, both endpoints answer 401 before their input is checked, even an
            // empty OCR body.
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/tts?text=hi").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Post("api/ocr", "{}").StatusCode);
            // An empty password is a 400, not a failed login.
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/login", "{\"username\":\"admin\",\"password\":\"\"}").StatusCode);
            SignIn();
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/password", "{\"oldPassword\":\"admin\",\"newPassword\":\"\"}").StatusCode);
            // A wrong old password gives 401, while an empty new one above gives 400.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("api/password", "{\"oldPassword\":\"wrong\",\"newPassword\":\"x\"}").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync("api/tts?text=").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("missing.js").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("api/missing").Result.StatusCode);
            // The encoded "../" plus the data folder name aims at outside.txt beside the web root,
            // and the server must answer 404.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("..%2f" + Path.GetFileName(options.DataRoot) + "%2foutside.txt").Result.StatusCode);

            // The declared length alone is over the cap, so the answer comes before any body is sent.
            using (TcpClient raw = new TcpClient("127.0.0.1", options.Port))
            {
                NetworkStream stream = raw.GetStream();
                // The request is written by hand so that no body follows the headers. The cookie
                // comes from the container, so the 413 is not hidden behind a 401.
                byte[] request = Encoding.ASCII.GetBytes("POST /api/ocr HTTP/1.1\r\nHost: 127.0.0.1:" + options.Port + "\r\nContent-Type: application/json\r\nContent-Length: 30000000\r\nCookie: " + cookies.GetCookieHeader(client.BaseAddress) + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                Assert.StartsWith("HTTP/1.1 413", new StreamReader(stream).ReadLine());
            }

            // Only one login happened, so the private sessions map holds exactly one entry.
            Dictionary<string, UserSession> sessions = (Dictionary<string, UserSession>)typeof(DorvadexWebServer).GetField("sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            // Pushing last-seen back 12.1 hours makes the next request fail with 401, so an idle
            // session this old is expired.
            sessions.Values.Single().LastSeenUtc = DateTime.UtcNow.AddHours(-12.1);
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("api/session").Result.StatusCode);
        }
    }
}
