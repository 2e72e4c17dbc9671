// Stand-in for the game's server and its sign-in service: one HTTP server answering sign-in, token refresh, /save, password reset, delete account and telemetry posts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Backend
{
    public class BackendServer
    {
        public class Received { public string Method, Path, User, Body; public int Status; }

        readonly object gate = new object();
        readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> idTokens = new Dictionary<string, string>(), refreshTokens = new Dictionary<string, string>();
        readonly Dictionary<string, JsonObject> saves = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        readonly List<Received> received = new List<Received>();
        readonly List<string> resets = new List<string>(), deletions = new List<string>();
        static readonly string[] telemetry = { "/transactions", "/banks", "/actions", "/time" };
        HttpListener listener;
        int counter;
        public TextWriter Log;

        public void AddAccount(string email, string password) { lock (gate) accounts[email.Trim()] = password; }
        public bool HasAccount(string email) { lock (gate) return accounts.ContainsKey(email); }
        public void ExpireIdTokens() { lock (gate) idTokens.Clear(); }
        public string SaveOf(string email) { lock (gate) return saves.TryGetValue(email, out var s) ? s.ToJsonString() : null; }
        public List<Received> Requests { get { lock (gate) return received.ToList(); } }
        public List<string> Posts(string endpoint) { lock (gate) return received.Where(r => r.Method == "POST" && r.Path == "/" + endpoint.TrimStart('/') && r.Status < 300).Select(r => r.Body).ToList(); }
        public List<string> PasswordResets { get { lock (gate) return resets.ToList(); } }
        public List<string> Deletions { get { lock (gate) return deletions.ToList(); } }

        public void Start(string prefix = "http://127.0.0.1:3000/")
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            if (prefix.Contains("127.0.0.1")) listener.Prefixes.Add(prefix.Replace("127.0.0.1", "localhost"));
            listener.Start();
            var l = listener;
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = l.GetContext(); } catch (Exception) { return; }
                    try { Handle(ctx); } catch (Exception e) { Log?.WriteLine(e); try { ctx.Response.Abort(); } catch (Exception) { } }
                }
            }) { IsBackground = true, Name = "Backend" }.Start();
        }

        public void Stop() { listener?.Close(); listener = null; }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string path = req.Url.AbsolutePath, method = req.HttpMethod;
            int status; JsonNode answer; string user;
            lock (gate)
            {
                string auth = req.Headers["Authorization"] ?? "";
                user = auth.StartsWith("Bearer ") && idTokens.TryGetValue(auth.Substring(7), out var u) ? u : null;
                (status, answer) = Route(method, path, body, user);
                received.Add(new Received { Method = method, Path = path, User = user, Body = body, Status = status });
            }
            Log?.WriteLine($"{method} {path} {user} -> {status}");
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static (int, JsonNode) Error(int code, string message) => (code, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
        static JsonNode Parse(string body) { try { return JsonNode.Parse(body); } catch (Exception) { return null; } }
        static string Uid(string email) => "uid-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).Substring(0, 12).ToLowerInvariant();

        string Issue(Dictionary<string, string> into, string kind, string email)
        {
            // Tokens here are plain counter strings and stay valid until ExpireIdTokens or an
            // account deletion removes them, even though the sign-in response says expiresIn 3600.
            // The identity service this imitates issues signed JWT ID tokens that expire after an
            // hour.
            string token = kind + "." + Uid(email) + "." + (++counter);
            into[token] = email;
            return token;
        }

        (int, JsonNode) Route(string method, string path, string body, string user)
        {
            // Only method and path are matched, since the path comes from AbsolutePath. The API
            // key query parameter that the real sign-in and token endpoints require is never read,
            // so a missing or wrong key is not rejected.
            if (method == "POST" && path == "/v1/accounts:signInWithPassword")
            {
                var j = Parse(body);
                string email = ((string)j?["email"] ?? "").Trim(), password = (string)j?["password"] ?? "";
                if (!email.Contains("@")) return Error(400, "INVALID_EMAIL");
                if (!accounts.TryGetValue(email, out var known)) return Error(400, "EMAIL_NOT_FOUND");
                if (known != password) return Error(400, "INVALID_PASSWORD");
                return (200, new JsonObject
                {
                    ["kind"] = "identitytoolkit#VerifyPasswordResponse", ["localId"] = Uid(email), ["email"] = email, ["displayName"] = "",
                    ["idToken"] = Issue(idTokens, "id", email), ["registered"] = true, ["refreshToken"] = Issue(refreshTokens, "refresh", email), ["expiresIn"] = "3600"
                });
            }
            if (method == "POST" && path == "/v1/token")
            {
                var form = System.Web.HttpUtility.ParseQueryString(body);
                if (form["grant_type"] != "refresh_token") return Error(400, "INVALID_GRANT_TYPE");
                string rt = form["refresh_token"] ?? "";
                if (!refreshTokens.TryGetValue(rt, out var email) || !accounts.ContainsKey(email)) return Error(400, "INVALID_REFRESH_TOKEN");
                string id = Issue(idTokens, "id", email);
                return (200, new JsonObject
                {
                    ["access_token"] = id, ["expires_in"] = "3600", ["token_type"] = "Bearer", ["refresh_token"] = rt,
                    ["id_token"] = id, ["user_id"] = Uid(email), ["project_id"] = "local"
                });
            }
            if (method == "POST" && path == "/auth/password-reset")
            {
                string email = ((string)Parse(body)?["email"] ?? "").Trim();
                if (!email.Contains("@")) return (400, new JsonObject { ["message"] = "Invalid email" });
                resets.Add(email);
                return (200, new JsonObject { ["message"] = "If the account exists, a reset e-mail was sent" });
            }
            bool served = path == "/save" || path == "/user/delete" || telemetry.Contains(path);
            if (!served) return (404, new JsonObject { ["message"] = "Not found" });
            if (user == null) return (401, new JsonObject { ["message"] = "Unauthorized" });
            if (method == "DELETE" && path == "/user/delete")
            {
                accounts.Remove(user);
                saves.Remove(user);
                foreach (var t in idTokens.Where(p => p.Value == user).Select(p => p.Key).ToList()) idTokens.Remove(t);
                deletions.Add(user);
                return (200, new JsonObject { ["message"] = "User deleted" });
            }
            if (method == "GET" && path == "/save")
                return saves.TryGetValue(user, out var s) ? (200, new JsonObject { ["save"] = s.DeepClone() }) : (404, new JsonObject { ["message"] = "No save" });
            if (method != "POST") return (405, new JsonObject { ["message"] = "Method not allowed" });
            var posted = Parse(body) as JsonObject;
            if (posted == null) return (400, new JsonObject { ["message"] = "Invalid JSON" });
            if (path != "/save") return (201, new JsonObject { ["message"] = "Created" });
            string now = DateTime.UtcNow.ToString("o");
            var save = new JsonObject
            {
                ["save_id"] = posted["save_id"]?.DeepClone(), ["scene"] = posted["scene"]?.DeepClone(), ["game_save"] = posted["game_save"]?.DeepClone(),
                ["created_at"] = saves.TryGetValue(user, out var old) ? old["created_at"]?.DeepClone() : now, ["updated_at"] = now
            };
            saves[user] = save;
            return (201, new JsonObject { ["save"] = save.DeepClone() });
        }

        public static void Main(string[] args)
        {
            var server = new BackendServer { Log = Console.Out };
            foreach (var a in args)
            {
                int i = a.IndexOf(':');
                if (i <= 0) { Console.Error.WriteLine("Account must be email:password, got: " + a); return; }
                server.AddAccount(a.Substring(0, i), a.Substring(i + 1));
            }
            server.Start();
            Console.WriteLine("Backend stand-in on http://127.0.0.1:3000/ (and http://localhost:3000/), accounts: " + string.Join(", ", args.Select(a => a.Substring(0, a.IndexOf(':')))));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
