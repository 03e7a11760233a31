using System;
using System.IO;
using DllFix.Stubs;

namespace DllFix.Tests
{
    /// <summary>Temporary folders, one per call, under one root per test run.</summary>
    static class Temp
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dllsmith-tests-" + Guid.NewGuid().ToString("N"));

        public static string Dir(string name)
        {
            var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string File(string dir, string name, int bytes)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }
    }

    /// <summary>
    /// The stub distribution server, started once on the port that the test output's config.json
    /// names (Config reads that file once per process), with a temporary DATA_DIR.
    /// </summary>
    static class Stub
    {
        public const string Url = "http://127.0.0.1:18787";
        static readonly object Sync = new object();
        static string _data;

        public static string Data
        {
            get
            {
                lock (Sync)
                {
                    if (_data == null)
                    {
                        var dir = Temp.Dir("stub-data");
                        Directory.CreateDirectory(Path.Combine(dir, "catalog"));
                        Directory.CreateDirectory(Path.Combine(dir, "download"));
                        new StubServer(18787, dir).Start();
                        _data = dir;
                    }
                    return _data;
                }
            }
        }

        /// <summary>Puts a file under DATA_DIR/download and gives its URL.</summary>
        public static string Serve(string name, byte[] content)
        {
            System.IO.File.WriteAllBytes(Path.Combine(Data, "download", name), content);
            return Url + "/download/" + name;
        }
    }
}
