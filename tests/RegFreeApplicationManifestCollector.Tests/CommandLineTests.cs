/*
 * Runs Program.Main in process with Console.Out redirected, checking the help and version output
 * and that each malformed command line prints an error with usage and sets exit code 1.
 * Console.Out and Environment.ExitCode are process-wide, which is why test parallelization is
 * switched off for the assembly.
 */
using System;
using System.IO;
using System.Text;
using Tornetec.RegFreeApplicationManifestCollector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegFreeApplicationManifestCollector.Tests
{
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temporary directory,
        /// removed with its contents by Dispose.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory("regfree").FullName;

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        internal static string RunProgram(out int exitCode, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // ExitCode is cleared before the run and again after reading it, so a value set by one
            // test never leaks into the next; the finally block also restores the console when
            // Main throws.
            Environment.ExitCode = 0;
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                exitCode = Environment.ExitCode;
                Environment.ExitCode = 0;
            }
            return output.ToString();
        }

        // options begin with "/", so paths are given relative to the current directory as on Linux a user must
        internal static string Relative(string path)
        {
            return Path.GetRelativePath(Directory.GetCurrentDirectory(), path);
        }

        [Fact]
        public void HelpAndVersionShowHeaderAndUsage()
        {
            string help = RunProgram(out int exitCode, "/help");
            Assert.Equal(0, exitCode);
            Assert.StartsWith("Reg-Free Application Manifest Collector RegFreeApplicationManifestCollector.dll, (", help);
            Assert.Contains("/configfile", help);

            // The version switch must exit with 0 and show no usage, as its output lacks the
            // option list.
            string version = RunProgram(out exitCode, "--version");
            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("/configfile", version);
        }

        [Theory]
        [InlineData("Invalid argument \"unknown\"", "/unknown")]
        [InlineData("Invalid level for \"msil\"", "/msil", "7")]
        [InlineData("Missing level for \"msil\"", "/msil")]
        [InlineData("cannot be found", "missing.exe")]
        [InlineData("cannot be used as a valid file", "{0}/notes.txt")]
        [InlineData("Extension has to be '.dat' or '.rfc'", "/configfile", "{0}/notes.txt")]
        [InlineData("other filenames than", "-configfile", "{0}/list.rfc")]
        [InlineData("Missing filename of configuration file", "/configfile", "/new")]
        [InlineData("Either a configuration file or files or directories", "/verbose")]
        public void WrongCommandLinePrintsErrorAndUsageAndExitsWithOne(string reason, params string[] args)
        {
            File.WriteAllText(Path.Combine(directory, "notes.txt"), "no program");
            // list.rfc is written in UTF-16 with one file name per line.
            File.WriteAllText(Path.Combine(directory, "list.rfc"), "app.exe\r\nnotes.txt\r\n", Encoding.Unicode);
            // Each {0} becomes the temporary directory relative to the current directory;
            // arguments without it pass through string.Format unchanged.
            string[] arguments = Array.ConvertAll(args, arg => string.Format(arg, Relative(directory)));

            string output = RunProgram(out int exitCode, arguments);

            Assert.Equal(1, exitCode);
            Assert.Contains("Commandline error:" + Environment.NewLine, output);
            Assert.Contains(reason, output);
            Assert.Contains("Usage:", output);
        }
    }
}
