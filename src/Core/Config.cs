/*
 * Reads the optional server base address from config.json in the program directory once, on first
 * access, and caches it for the process. An empty result leaves catalogs loading only from local
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DllFix.Core
{
    /// <summary>
    /// 运行期配置，只读 base/config.json。不存在 = 纯本地模式：
    /// 目录取 Paths.JsonDir 下的本地清单。
    /// </summary>
    public static class Config
    {
        static bool _loaded;
        static string _server;

        /// <summary>目录/分发源站基础地址，无尾斜杠。没有配置时为空。</summary>
        public static string ServerUrl
        {
            get
            {
                if (_loaded) return _server;
                // The flag is set before reading, so a missing or unparseable file is not read
                // again on later calls. The value stays whatever was stored before the failure.
                _loaded = true;
                try
                {
                    var file = Path.Combine(Paths.BaseDir, "config.json");
                    if (File.Exists(file))
                    {
                        var root = Json.Parse(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                        if (root != null)
                        {
                            var s = Json.GetString(root, "server");
                            _server = s.TrimEnd('/');   // 末尾带 / 会拼出双斜杠
                        }
                    }
                }
                catch (Exception ex) { Log.Error("config.json parse failed", ex); }
                if (!string.IsNullOrEmpty(_server))
                    Log.Info("server catalog: " + _server);
                return _server;
            }
        }
    }
}
