// Stands in for the braviLin licence and resource server, for the routes the SDK (part 012) calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace braviLinServer
{
    /// <summary>
    /// A licence server that never grants: client credentials (403) and OAuth tokens (401) are always refused.
    /// Routes behind the licence check take only a bearer token handed over by AcceptToken (a test's own call).
    /// Encodings keep key pairs per header key; protocols, checksums, logger definitions and protocol files are
    /// served from the data folder; commands and transactions are answered from what was sent.
    /// Data folder: environments/{env}/{protocols|checksums|blogdefinitions}/{path}, protocol-files/{base}/{name},
    /// Messages (text), license.json (answer of auth/me).
    /// </summary>
    public class BraviLinServer : IDisposable
    {
        public const int DefaultPort = 47811;

        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, string> encodings = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<int, JsonObject> transactions = new ConcurrentDictionary<int, JsonObject>();
        private int lastTransaction;
        private Thread thread;

        public string Url { get; }
        public string DataFolder { get; }

        public BraviLinServer(int port, string dataFolder)
        {
            Url = "http://127.0.0.1:" + port;
            DataFolder = dataFolder;
            listener.Prefixes.Add(Url + "/");
        }

        /// <summary>Lets requests carrying this bearer token past the licence check (never issued by the server).</summary>
        public void AcceptToken(string token)
        {
            tokens[token] = true;
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                Reply reply = Route(context.Request);
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                foreach (var header in reply.Headers) response.Headers[header.Key] = header.Value;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (ObjectDisposedException)
            {
                // answered by HttpListener itself (411 and the like)
            }
            catch (Exception ex)
            {
                try
                {
                    response.StatusCode = 500;
                    byte[] body = Encoding.UTF8.GetBytes(Error("server_error", ex.Message).ToJsonString());
                    response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (ObjectDisposedException) { }
            }
        }

        private Reply Route(HttpListenerRequest request)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimEnd('/');
            string method = request.HttpMethod;
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // never granted
            if (path == "/client-credentials")
                return Fail(403, "access_denied", "Client credentials are not granted");
            if (path == "/oauth/token")
                return Fail(401, "invalid_grant", "Tokens are not granted");

            // session pings and health, no licence needed
            if ((path == "/startup" || path == "/shutdown") && !Authorized(request))
                return Fail(401, "invalid_token", "Unknown token");
            if (parts.Length <= 2 && (parts.FirstOrDefault() == "startup" || parts.FirstOrDefault() == "shutdown"))
                return Json(new JsonObject());
            if (parts.Length == 3 && parts[0] == "v1" && parts[1] == "plaform_statuses")
                return Json(new JsonObject { ["status"] = "Active" });
            if (path == "/Messages")
                return File("Messages", "text/plain");

            if (!Authorized(request))
                return Fail(401, "invalid_token", "Unknown token");

            JsonObject body = method == "POST" ? ReadBody(request) : null;

            if (path == "/auth/me")
                return File("license.json", "application/json");
            if (path == "/command/run" && method == "POST")
                return RunCommand(body);
            if (path == "/v1/encodings" && method == "POST")
                return Encode();
            if (path == "/v1/encodings/decode" && method == "POST")
                return Decode((string)body?["header_key"]);
            if (path == "/help/token" && method == "POST")
                return Json(new JsonObject { ["token"] = Hex(RandomNumberGenerator.GetBytes(16)) });
            if (path == "/transactions" && method == "POST")
                return BeginTransaction(body);
            if (parts.Length == 3 && parts[0] == "transactions" && parts[2] == "end" && method == "POST")
                return EndTransaction(parts[1], body);
            if (parts.Length >= 1 && parts[0] == "environments" && method == "GET")
                return Environments(parts);
            if (parts.Length >= 2 && (parts[0] == "protocols" || parts[0] == "checksums" || parts[0] == "blogdefinitions") && method == "GET")
                return Resource(parts[0], string.Join("/", parts.Skip(1)));
            if (parts.Length >= 4 && parts[0] == "v1" && parts[1] == "protocols" && parts[3] == "files" && method == "GET")
                return ProtocolFiles(parts[2], parts.Skip(4).ToArray());

            return Fail(404, "not_found", "No route " + method + " " + path);
        }

        private bool Authorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ") && tokens.ContainsKey(header.Substring(7));
        }

        private Reply RunCommand(JsonObject body)
        {
            string name = (string)body?["name"];
            string[] args = (body?["args"] as JsonArray)?.Select(a => (string)a).ToArray() ?? new string[0];

            bool known = !string.IsNullOrEmpty(name);
            return Json(new JsonObject
            {
                ["command"] = name,
                ["parameters"] = new JsonArray(args.Select(a => (JsonNode)a).ToArray()),
                ["timestamp"] = DateTime.UtcNow,
                ["status"] = known ? "OK" : "ERR",
                ["result"] = known ? name + "(" + string.Join(",", args) + ")" : null,
                ["errcode"] = known ? null : "EMPTY_COMMAND",
                ["errmsg"] = known ? null : "No command name",
            });
        }

        private Reply Encode()
        {
            string header = Hex(RandomNumberGenerator.GetBytes(16));
            string key = Hex(RandomNumberGenerator.GetBytes(32));
            encodings[header] = key;
            return Json(new JsonObject { ["header_key"] = header, ["encryption_key"] = key });
        }

        private Reply Decode(string header)
        {
            if (header == null || !encodings.TryGetValue(header, out string key))
                return Fail(404, "not_found", "Unknown encryption");
            return Json(new JsonObject { ["header_key"] = header, ["encryption_key"] = key });
        }

        private Reply BeginTransaction(JsonObject body)
        {
            int id = Interlocked.Increment(ref lastTransaction);
            JsonObject t = body ?? new JsonObject();
            t["id"] = id;
            t["status"] = "open";
            transactions[id] = t;
            return Json(new JsonObject { ["id"] = id, ["status"] = "open" });
        }

        private Reply EndTransaction(string id, JsonObject body)
        {
            if (!int.TryParse(id, out int n) || !transactions.TryGetValue(n, out JsonObject t) || (string)t["status"] != "open")
                return Fail(404, "not_found", "No open transaction " + id);
            t["status"] = "closed";
            t["description"] = (string)body?["description"];
            t["result"] = (int?)body?["result"];
            return Json(new JsonObject { ["id"] = n, ["status"] = "closed" });
        }

        private Reply Environments(string[] parts)
        {
            string root = Path.Combine(DataFolder, "environments");
            string[] names = Directory.Exists(root) ? Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
            Func<string, JsonObject> env = n => new JsonObject { ["name"] = n, ["default"] = n == "default" };

            if (parts.Length == 1)
                return Json(new JsonObject { ["data"] = new JsonArray(names.Select(n => (JsonNode)env(n)).ToArray()) });
            if (!names.Contains(parts[1]))
                return Fail(404, "not_found", "No environment " + parts[1]);
            if (parts.Length == 2)
                return Json(env(parts[1]));

            string folder = Path.Combine(root, parts[1], parts[2]);
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
            return Json(new JsonObject
            {
                ["data"] = new JsonArray(files.OrderBy(f => f).Select(f => (JsonNode)new JsonObject
                {
                    ["name"] = Path.GetRelativePath(folder, f).Replace('\\', '/'),
                    ["environment"] = parts[1],
                }).ToArray())
            });
        }

        private Reply Resource(string kind, string relPath)
        {
            string environment;
            string file = relPath.EndsWith("/download") ? Find(kind, relPath.Substring(0, relPath.Length - 9), out environment) : null;
            if (file != null)
                return Download(file);

            file = Find(kind, relPath, out environment);
            if (file == null)
                return Fail(404, "not_found", "No " + kind + " " + relPath);
            return Json(new JsonObject { ["name"] = relPath, ["environment"] = environment });
        }

        private string Find(string kind, string relPath, out string environment)
        {
            environment = null;
            string root = Path.Combine(DataFolder, "environments");
            if (!Directory.Exists(root) || relPath.Split('/').Contains("..")) return null;
            foreach (string env in Directory.GetDirectories(root).OrderBy(d => d))
            {
                string file = Path.Combine(env, kind, relPath);
                if (System.IO.File.Exists(file))
                {
                    environment = Path.GetFileName(env);
                    return file;
                }
            }
            return null;
        }

        private Reply ProtocolFiles(string baseProtocol, string[] rest)
        {
            string folder = Path.Combine(DataFolder, "protocol-files", baseProtocol);
            if (rest.Length == 0)
            {
                string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).ToArray() : new string[0];
                return Json(new JsonObject { ["data"] = new JsonArray(files.Select((f, i) => (JsonNode)Describe(baseProtocol, f, i + 1)).ToArray()) });
            }

            string file = Path.Combine(folder, rest[0]);
            if (rest[0] == ".." || !System.IO.File.Exists(file))
                return Fail(404, "not_found", "No protocol file " + rest[0]);
            if (rest.Length == 2 && rest[1] == "download")
                return Download(file);
            return Json(Describe(baseProtocol, file, Array.IndexOf(Directory.GetFiles(folder).OrderBy(f => f).ToArray(), file) + 1));
        }

        private static JsonObject Describe(string baseProtocol, string file, int id)
        {
            byte[] data = System.IO.File.ReadAllBytes(file);
            return new JsonObject
            {
                ["id"] = id,
                ["base_protocol"] = baseProtocol,
                ["name"] = Path.GetFileName(file),
                ["size"] = data.Length,
                ["md5"] = Hex(MD5.HashData(data)),
                ["mtime"] = System.IO.File.GetLastWriteTimeUtc(file),
            };
        }

        private static Reply Download(string file)
        {
            byte[] data = System.IO.File.ReadAllBytes(file);
            Reply reply = new Reply(200, "application/octet-stream", data);
            reply.Headers["X-Content-MD5"] = Hex(MD5.HashData(data));
            return reply;
        }

        private Reply File(string name, string contentType)
        {
            string file = Path.Combine(DataFolder, name);
            if (!System.IO.File.Exists(file))
                return Fail(404, "not_found", "No " + name);
            return new Reply(200, contentType, System.IO.File.ReadAllBytes(file));
        }

        private static JsonObject ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody || request.ContentType == null || !request.ContentType.StartsWith("application/json"))
                return null;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        }

        private static JsonObject Error(string error, string message)
        {
            return new JsonObject { ["error"] = error, ["error_description"] = message, ["hint"] = null, ["message"] = message };
        }

        private static Reply Fail(int status, string error, string message)
        {
            return new Reply(status, "application/json", Encoding.UTF8.GetBytes(Error(error, message).ToJsonString()));
        }

        private static Reply Json(JsonNode node)
        {
            return new Reply(200, "application/json", Encoding.UTF8.GetBytes(node.ToJsonString()));
        }

        private static string Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        private class Reply
        {
            public int Status;
            public string ContentType;
            public byte[] Body;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public Reply(int status, string contentType, byte[] body)
            {
                Status = status;
                ContentType = contentType;
                Body = body;
            }
        }
    }
}
