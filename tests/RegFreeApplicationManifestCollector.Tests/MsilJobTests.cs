/*
 * Runs the collector on a temporary copy of the test data that has a managed COM DLL added. For
 * each /msil level it checks whether that DLL gets registered or unregistered, and whether it
 * becomes a dependency in app.exe's embedded manifest. Registration is read from the verbose
 * output lines that name the copied DLL's full path. /syncregasm is checked by calling Main
 * directly with a console writer that prefixes each line with the writing thread's id. /regfile
 * and /create check for the registry script and for the absence of registration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace RegFreeApplicationManifestCollector.Tests
{
    /// <summary>
    /// The jobs of a managed COM DLL with an embedded manifest: RegAsm (the stand-in that the README installs) or a dependency.
    /// </summary>
    public class MsilJobTests : JobTests
    {
        /// <summary>
        /// Runs after the base constructor has filled the temporary folder, so ManagedCom.dll sits
        /// beside app.exe and the native test DLLs.
        /// </summary>
        public MsilJobTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ManagedTestData", "ManagedCom.dll"), PathOf("ManagedCom.dll"));
        }

        /// <summary>
        /// Contains is ordinal and case-sensitive, so "Registering" does not match the lowercase
        /// "registering" inside "Unregistering" lines. Only lines naming this exact path are
        /// counted.
        /// </summary>
        private int Count(string output, string action)
        {
            return output.Split('\n').Count(line => line.Contains(action + " assembly '" + PathOf("ManagedCom.dll") + "'"));
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void RegAsmLevelsRegisterOnceAndAddNoDependency(string level)
        {
            // Levels 0 and 1 must both register exactly once and leave ManagedCom out of the
            // embedded manifest.
            string output = Run("app.exe", "/msil", level, "/verbose", "/nocheck");

            Assert.Equal(1, Count(output, "Registering"));
            Assert.DoesNotContain("ERROR", output);
            Assert.DoesNotContain("ManagedCom", DependencyNames(Embedded("app.exe")));
        }

        [Fact]
        public void ManifestLevelAddsTheDependencyWithoutRegAsm()
        {
            string output = Run("app.exe", "/msil", "2", "/verbose", "/nocheck");

            // Level 2 must run neither action, yet still add the dependency.
            Assert.Equal(0, Count(output, "Registering") + Count(output, "Unregistering"));
            Assert.Contains("ManagedCom", DependencyNames(Embedded("app.exe")));
        }

        [Fact]
        public void ManifestUnregisterLevelUnregistersAndAddsTheDependency()
        {
            // Level 3 unregisters once and also adds the dependency.
            string output = Run("app.exe", "/msil", "3", "/verbose", "/nocheck");

            Assert.Equal(1, Count(output, "Unregistering"));
            Assert.Contains("ManagedCom", DependencyNames(Embedded("app.exe")));
        }

        [Fact]
        public void SyncRegAsmRunsRegAsmOnTheCallingThread()
        {
            // The console is process-wide, so it is swapped only around Main and restored in
            // finally, even when Main throws.
            TextWriter console = Console.Out;
            ThreadWriter writer = new ThreadWriter();
            Console.SetOut(writer);
            try
            {
                // Main is called on the test's own thread rather than through RunProgram, so the
                // thread-id prefix can show where the registration message came from.
                Tornetec.RegFreeApplicationManifestCollector.Program.Main(new[] { CommandLineTests.Relative(PathOf("app.exe")), "/syncregasm", "/verbose", "/nocheck" });
            }
            finally
            {
                Console.SetOut(console);
            }

            // The prefix is added only by the WriteLine(string) override, so the match finds the
            // message only if it is written through that overload on this thread.
            Assert.Contains(Thread.CurrentThread.ManagedThreadId + ": Registering assembly '" + PathOf("ManagedCom.dll") + "'", writer.ToString());
            Assert.DoesNotContain("ManagedCom", DependencyNames(Embedded("app.exe")));
        }

        [Fact]
        public void RegfileLetsRegAsmWriteARegistryScriptBesideTheDll()
        {
            Run("app.exe", "/regfile", "/nocheck");

            // The script has to exist beside the DLL under the DLL's base name with a .reg
            // extension.
            Assert.StartsWith("REGEDIT4", File.ReadAllText(PathOf("ManagedCom.reg")));

            // two folders in one run: RegAsm is waited for in the second one too
            foreach (string folder in new[] { "a", "b" })
            {
                Directory.CreateDirectory(PathOf(folder));
                File.Copy(PathOf("app.exe"), PathOf(Path.Combine(folder, "app.exe")));
                File.Copy(PathOf("ManagedCom.dll"), PathOf(Path.Combine(folder, "ManagedCom.dll")));
            }
            Run(Path.Combine("a", "app.exe"), Path.Combine("b", "app.exe"), "/regfile", "/nocheck");
            // Only the second folder's script is checked.
            Assert.True(File.Exists(PathOf(Path.Combine("b", "ManagedCom.reg"))));
        }

        [Fact]
        public void CreateRunsNoRegAsm()
        {
            string output = Run("app.exe", "/create", "/verbose", "/nocheck");

            // With /create, no line may show registration.
            Assert.Equal(0, Count(output, "Registering"));
        }

        /// <summary>
        /// Console output with the managed thread id before each line.
        /// </summary>
        private class ThreadWriter : StringWriter
        {
            /// <summary>
            /// Other Write overloads pass through without the prefix.
            /// </summary>
            public override void WriteLine(string value)
            {
                base.WriteLine(Thread.CurrentThread.ManagedThreadId + ": " + value);
            }
        }
    }
}
