/*
 * Sends requests to a remote service in three forms: a form-encoded heartbeat, a plain GET, and an
 * AES-CBC encrypted POST whose base64 reply is decrypted with the same static key. The static
 * constructor sets the key and the process-wide TLS protocols before any of these calls run.
 * OssDownloadUrl wraps its object key in JSON, sends it through Post and reads the URL out of the
 * reply. Candidates derives up to three such keys from a catalog URL and collects the distinct
 * URLs. Config.ServerUrl picks the base address; Post falls back to Host when it is empty, while
 * Ping skips sending.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DllFix.Core
{
    // Talks to the dllfix signed proxy: AES-128-CBC, random IV prepended to ciphertext.
    public static class ApiClient
    {
        /// <summary>
        /// Fallback base used by Post when Config.ServerUrl is empty; it ends in a slash so the api
        /// name is appended directly.
        /// </summary>
        private const string Host = "https://4ddig-online.tenorshare.com/api/v1/dllfix/";
        /// <summary>
        /// Shared by Encrypt and Decrypt, so the remote side has to use the same bytes; the byte
        /// count decides the AES key size, and Aes accepts 16, 24 or 32.
        /// </summary>
        private static readonly byte[] Key;

        static ApiClient()
        {
            Key = Encoding.UTF8.GetBytes("YOUR_16_BYTE_KEY");
            // Setting values the runtime does not support can throw; the empty catch keeps the
            // default protocols in that case.
            try
            {
                // ServicePointManager is process-wide, so this also applies to the requests
                // UpdateService makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        private static string Encrypt(string json)
        {
            using (Aes a = Aes.Create())
            {
                a.Key = Key;
                // A fresh random IV per call makes the same JSON encrypt to different bytes each
                // time.
                a.GenerateIV();
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                using (var ms = new MemoryStream())
                {
                    // The 16-byte IV goes in front of the ciphertext so Decrypt can split it off
                    // again.
                    ms.Write(a.IV, 0, a.IV.Length);
                    // Disposing the writer and then the CryptoStream writes the final padded
                    // block; ToArray still works on the closed MemoryStream. For example, 20 bytes
                    // of JSON pad to 32, plus the 16-byte IV gives 48 bytes, or 64 base64
                    // characters.
                    using (var cs = new CryptoStream(ms, a.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                        sw.Write(json);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        private static string Decrypt(string b64)
        {
            // The input must be IV followed by ciphertext, as Encrypt makes it; under 16 bytes the
            // array size goes negative and throws, which Post's catch turns into "".
            byte[] raw = Convert.FromBase64String(b64);
            byte[] iv = new byte[16];
            byte[] ct = new byte[raw.Length - 16];
            Array.Copy(raw, 0, iv, 0, 16);
            Array.Copy(raw, 16, ct, 0, ct.Length);
            using (Aes a = Aes.Create())
            {
                a.Key = Key;
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                a.IV = iv;
                // StreamReader decodes UTF-8 here unless a BOM says otherwise.
                using (var ms = new MemoryStream(ct))
                using (var cs = new CryptoStream(ms, a.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                    return sr.ReadToEnd();
            }
        }

        // anonymous heartbeat with machine id and client version.
        public static void Ping()
        {
            // With no server configured there is no heartbeat at all; unlike Post, this method has
            // no Host fallback.
            string baseUrl = Config.ServerUrl;
            if (string.IsNullOrEmpty(baseUrl)) return;
            string body = "machine=" + Uri.EscapeDataString(SystemProbe.MachineGuid())
                        + "&version=" + Uri.EscapeDataString(AppInfo.Version);
            byte[] data = Encoding.UTF8.GetBytes(body);
            // Nothing here catches exceptions, so network errors and non-success statuses, which
            // GetResponse throws as WebException, reach the caller.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/v1/ping");
            r.Method = "POST";
            r.ContentType = "application/x-www-form-urlencoded";
            r.Timeout = 8000;
            r.UserAgent = "DllSmith/" + AppInfo.Version;
            r.ContentLength = data.Length;
            using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            // The reply body is read and discarded; only a completed exchange matters.
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                sr.ReadToEnd();
        }

        // Plain GET (catalog / scan engine).
        public static string GetRaw(string url)
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "GET";
                r.Timeout = 8000;
                r.UserAgent = "4DDiG-Rebuild/1.0";
                using (var resp = (HttpWebResponse)r.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                // Every failure, including a non-success status, comes back as "", so callers
                // cannot tell an error from an empty body.
                Log.Info("GET failed: " + url + " | " + ex.Message);
                return "";
            }
        }

        // Encrypted POST against the dllfix proxy (config.json's server when set); returns decrypted JSON or "".
        private static string Post(string api, string plainJson)
        {
            try
            {
                string server = Config.ServerUrl;
                // With server S the address becomes S + "/api/v1/dllfix/" + api, so S must not end
                // in a slash.
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(
                    (string.IsNullOrEmpty(server) ? Host : server + "/api/v1/dllfix/") + api);
                r.Method = "POST";
                // The body is base64 text, hence text/plain; the 20 s timeout is longer than the 8
                // s of the other calls.
                r.ContentType = "text/plain";
                r.Timeout = 20000;
                r.UserAgent = "4DDiG-Rebuild/1.0";
                byte[] data = Encoding.UTF8.GetBytes(Encrypt(plainJson));
                r.ContentLength = data.Length;
                using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)r.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Decrypt(sr.ReadToEnd());
            }
            catch (Exception ex)
            {
                Log.Info("api " + api + " failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Resolve a download URL for an OSS object key through the signed proxy.
        /// </summary>
        public static string OssDownloadUrl(string ossKey)
        {
            if (string.IsNullOrEmpty(ossKey)) return "";
            // The JSON is built by hand, so Quote does the escaping.
            string payload = "{\"oss_key\":" + Quote(ossKey) + "}";
            string j = Post("oss-download-url", payload);
            if (string.IsNullOrEmpty(j)) return "";
            var d = Json.Parse(j) as System.Collections.Generic.Dictionary<string, object>;
            if (d == null) return "";
            // Both spellings of the field name are passed to Json.GetString.
            return Json.GetString(d, "download_url", "DownloadUrl");
        }

        /// <summary>
        /// All the places one catalog entry can be downloaded from, best first:
        /// 1. the catalog URL itself
        /// 2. oss-download-url, with the path tried as key with and without the
        ///    "/DLL/" directory and the "_encrypt" suffix
        /// </summary>
        public static System.Collections.Generic.List<string> Candidates(string catalogUrl)
        {
            var list = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(catalogUrl)) return list;
            // The catalog URL comes first and stays in the list even when every proxy lookup
            // fails.
            list.Add(catalogUrl);

            string path;
            // An unparsable URL returns just the catalog URL.
            try { path = new Uri(catalogUrl).AbsolutePath; } catch { return list; }

            var keys = new System.Collections.Generic.List<string>();
            // Replace removes every "/DLL/" in the path. For "/DLL/a/b.dll" the keys are
            // "a/b.dll_encrypt", "DLL/a/b.dll_encrypt" and "a/b.dll"; without "/DLL/", the first
            // two keys are equal and the same request is sent twice.
            keys.Add(path.Replace("/DLL/", "/").TrimStart('/') + "_encrypt");
            keys.Add(path.TrimStart('/') + "_encrypt");
            keys.Add(path.Replace("/DLL/", "/").TrimStart('/'));

            foreach (string k in keys)
            {
                // Each key costs one Post of up to 20 s, tried one after another.
                string url = OssDownloadUrl(k);
                if (!string.IsNullOrEmpty(url))
                {
                    // A URL returned by several keys is added once, but each key that resolved is
                    // logged.
                    if (!list.Contains(url)) list.Add(url);
                    Log.Info("candidate oss_key=" + k);
                }
            }
            return list;
        }

        /// <summary>
        /// Wraps s in double quotes and escapes only quote and backslash; every other character is
        /// copied unchanged.
        /// </summary>
        private static string Quote(string s)
        {
            var sb = new System.Text.StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
