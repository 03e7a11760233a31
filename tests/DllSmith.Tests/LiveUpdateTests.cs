/*
 * Tests LiveUpdateManager.TryApplyUpdateOnStartup without touching the assembly under test.
 * ApplyToCopy copies the program and this test assembly into a temporary folder and opens an
 * AppDomain based there. It then calls the updater through UpdateRunner, a MarshalByRefObject
 * whose call crosses into that domain, so the exe being replaced is the copy. NewBuild emits a
 * tiny exe that records the arguments it is started with, and that exe is used as the new file.
 * Sha256 gives the hash passed with /expectedsha256:.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading;
using DllFix.Update;
using Xunit;

namespace DllFix.Tests
{
    /// <summary>Runs the updater inside a second AppDomain whose base is a copy of the program.</summary>
    public class UpdateRunner : MarshalByRefObject
    {
        /// <summary>
        /// Runs inside the second domain. "1.3.1" is handed over as the current version, and the
        /// log's first line is expected to contain it.
        /// </summary>
        public bool Run(string[] args, string[] cleanArgs)
        {
            return LiveUpdateManager.TryApplyUpdateOnStartup(args, cleanArgs, "1.3.1");
        }
    }

    public class LiveUpdateTests
    {
        /// <summary>Copies DllSmith.exe into a temporary folder and applies the update to that copy.</summary>
        static bool ApplyToCopy(string dir, string[] args, string[] cleanArgs)
        {
            // Named DllSmith.exe so that, loaded from ApplicationBase in the new domain, the
            // updater's own assembly is this copy.
            File.Copy(typeof(LiveUpdateManager).Assembly.Location, Path.Combine(dir, "DllSmith.exe"));
            var tests = typeof(UpdateRunner).Assembly.Location;
            // The test assembly is copied too, because CreateInstanceAndUnwrap must load
            // UpdateRunner from the new base.
            File.Copy(tests, Path.Combine(dir, Path.GetFileName(tests)));
            var domain = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                var runner = (UpdateRunner)domain.CreateInstanceAndUnwrap(typeof(UpdateRunner).Assembly.FullName, typeof(UpdateRunner).FullName);
                return runner.Run(args, cleanArgs);
            }
            finally { AppDomain.Unload(domain); }
        }

        /// <summary>A small exe that writes its arguments, one a line, to argsFile.</summary>
        static string NewBuild(string dir, string argsFile)
        {
            var name = new AssemblyName("NewBuild");
            var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
            var type = asm.DefineDynamicModule("NewBuild", "NewBuild.exe").DefineType("Entry", TypeAttributes.Public);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            var il = main.GetILGenerator();
            // Main does File.WriteAllLines(argsFile, args), with argsFile baked in as a string
            // literal, so the file shows what the started process received.
            il.Emit(OpCodes.Ldstr, argsFile);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllLines", new[] { typeof(string), typeof(string[]) }));
            il.Emit(OpCodes.Ret);
            type.CreateType();
            asm.SetEntryPoint(main);
            // Save writes NewBuild.exe into the dir given to DefineDynamicAssembly.
            asm.Save("NewBuild.exe");
            return Path.Combine(dir, "NewBuild.exe");
        }

        static string Sha256(string file)
        {
            // Upper-case hex with the dashes removed: 32 hash bytes give 64 characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        [Fact]
        public void VerifiedNewFileReplacesTheExeAndStartsItWithCleanArgs()
        {
            var dir = Temp.Dir("live");
            var argsFile = Path.Combine(dir, "started-with.txt");
            var newExe = NewBuild(Temp.Dir("build"), argsFile);
            var log = Path.Combine(dir, "update.log");

            // Updater switches are mixed with the program's own arguments. cleanArgs lists what
            // the new exe should get, with "a b" still one argument.
            bool applied = ApplyToCopy(dir,
                new[] { "/NewFile:" + newExe, "/expectedsha256:" + Sha256(newExe), "/logfile:" + log, "--keep", "a b" },
                new[] { "--keep", "a b" });

            Assert.True(applied);
            var exe = Path.Combine(dir, "DllSmith.exe");
            // The exe now holds the new build byte for byte, and the previous copy is kept beside
            // it as DllSmith.exe.old.
            Assert.Equal(File.ReadAllBytes(newExe), File.ReadAllBytes(exe));
            Assert.Equal(File.ReadAllBytes(typeof(LiveUpdateManager).Assembly.Location), File.ReadAllBytes(exe + ".old"));
            // The new exe is started without waiting, so the test polls for its output for up to
            // 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !File.Exists(argsFile); i++) Thread.Sleep(100);
            Assert.Equal(new[] { "--keep", "a b" }, File.ReadAllLines(argsFile));
            Assert.Contains("1.3.1", File.ReadLines(log).First());
        }

        [Fact]
        public void WrongOrMissingHashOrNoNewFileLeavesTheExeAlone()
        {
            var dir = Temp.Dir("live");
            var newExe = NewBuild(Temp.Dir("build"), Path.Combine(dir, "never.txt"));

            // A hash of 64 zeros cannot match, so the update is refused and the copy is neither
            // replaced nor backed up.
            Assert.False(ApplyToCopy(dir, new[] { "/newfile:" + newExe, "/expectedsha256:" + new string('0', 64) }, new string[0]));
            Assert.Equal(File.ReadAllBytes(typeof(LiveUpdateManager).Assembly.Location), File.ReadAllBytes(Path.Combine(dir, "DllSmith.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "DllSmith.exe.old")));
            var noHash = Temp.Dir("live");
            // Without /expectedsha256: the update is refused as well.
            Assert.False(ApplyToCopy(noHash, new[] { "/newfile:" + newExe }, new string[0]));
            Assert.False(File.Exists(Path.Combine(noHash, "DllSmith.exe.old")));
            // With no /newfile switch at all, the call is made directly in this domain and is
            // expected to return false.
            Assert.False(LiveUpdateManager.TryApplyUpdateOnStartup(new[] { "-x" }, new[] { "-x" }, "1.3.1"));
        }
    }
}
