/*
 * Stand-in for the program's distribution server (catalogs, update check, ping and downloads),
 * which is not part of this project. An HttpListener on 127.0.0.1 serves the files of DATA_DIR:
 *   GET  /api/v1/catalog?key=K       DATA_DIR/catalog/K.json as it is, 404 when missing
 *   GET  /api/v1/update?version=V    DATA_DIR/update.json, with update=true only when newer than V
 *   POST /api/v1/ping                appends time, machine and version to DATA_DIR/pings.log
 *   GET  /download/PATH              DATA_DIR/download/PATH, 404 when missing
 *   POST /api/v1/dllfix/oss-download-url   body AES-encrypted as ApiClient writes it; answers
 *                                    {"download_url":".../KEY"} when oss_key KEY is download/... and
 *                                    DATA_DIR/KEY is a file, else {}; the answer encrypted alike
 * Start: StubServer.exe PORT DATA_DIR
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace DllFix.Stubs
{
    public class StubServer
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _data;
        readonly string _base;
        readonly object _pingLock = new object();

        public StubServer(int port, string dataDir)
        {
            _data = dataDir;
            _base = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_base);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: StubServer.exe PORT DATA_DIR");
                return 2;
            }
            var server = new StubServer(int.Parse(args[0]), Path.GetFullPath(args[1]));
            server.Start();
            Console.WriteLine("stub server on http://127.0.0.1:" + args[0] + "/  data=" + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath;
            try
            {
                if (path == "/api/v1/catalog")
                    SendFile(ctx, Path.Combine(_data, "catalog", Path.GetFileName(req.QueryString["key"] ?? "") + ".json"), "application/json");
                else if (path == "/api/v1/update")
                    Send(ctx, 200, Update(req.QueryString["version"]), "application/json");
                else if (path == "/api/v1/ping" && req.HttpMethod == "POST")
                {
                    string body;
                    using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                    var form = HttpUtility.ParseQueryString(body);
                    lock (_pingLock)
                        File.AppendAllText(Path.Combine(_data, "pings.log"), DateTime.Now.ToString("s") + " machine=" + form["machine"]
                            + " version=" + form["version"] + Environment.NewLine);
                    Send(ctx, 200, "{\"ok\":true}", "application/json");
                }
                else if (path == "/api/v1/dllfix/oss-download-url" && req.HttpMethod == "POST")
                {
                    string body;
                    using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                    var ask = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Open(body));
                    var key = ask.ContainsKey("oss_key") ? Convert.ToString(ask["oss_key"]) : "";
                    var found = key.StartsWith("download/") && File.Exists(Path.Combine(_data, key));
                    var answer = found ? new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "download_url", _base + key } }) : "{}";
                    Send(ctx, 200, Seal(answer), "text/plain");
                }
                else if (path.StartsWith("/download/"))
                {
                    var rel = Uri.UnescapeDataString(path.Substring("/download/".Length));
                    SendFile(ctx, Path.Combine(_data, "download", rel), "application/octet-stream");
                }
                else Send(ctx, 404, "not found", "text/plain");
            }
            catch (Exception ex)
            {
                try { Send(ctx, 500, ex.Message, "text/plain"); } catch { }
            }
        }

        /// <summary>Answers the update check from update.json: newer than the caller's version or not.</summary>
        string Update(string current)
        {
            var ser = new JavaScriptSerializer();
            var newest = (Dictionary<string, object>)ser.DeserializeObject(File.ReadAllText(Path.Combine(_data, "update.json"), Encoding.UTF8));
            Version have;
            bool newer = Version.TryParse(current ?? "", out have) && new Version(Convert.ToString(newest["version"])) > have;
            var answer = new Dictionary<string, object> { { "update", newer } };
            if (newer)
                foreach (var key in new[] { "version", "url", "sha256", "notes", "mandatory" })
                    if (newest.ContainsKey(key)) answer[key] = newest[key];
            return ser.Serialize(answer);
        }

        /// <summary>The proxy's body format: base64 of a 16-byte IV, then AES-128-CBC (PKCS7) under the client's key.</summary>
        static Aes Cipher()
        {
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes("YOUR_16_BYTE_KEY");
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        static string Open(string body)
        {
            var raw = Convert.FromBase64String(body);
            using (var aes = Cipher())
            {
                var iv = new byte[16];
                Array.Copy(raw, iv, 16);
                aes.IV = iv;
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(raw, 16, raw.Length - 16));
            }
        }

        static string Seal(string json)
        {
            using (var aes = Cipher())
            {
                aes.GenerateIV();
                var data = Encoding.UTF8.GetBytes(json);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                var all = new byte[16 + cipher.Length];
                Array.Copy(aes.IV, all, 16);
                Array.Copy(cipher, 0, all, 16, cipher.Length);
                return Convert.ToBase64String(all);
            }
        }

        static void SendFile(HttpListenerContext ctx, string file, string type)
        {
            if (!File.Exists(file)) { Send(ctx, 404, "not found", "text/plain"); return; }
            var bytes = File.ReadAllBytes(file);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static void Send(HttpListenerContext ctx, int status, string text, string type)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
