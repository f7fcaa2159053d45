/*
 * JobTests gives each test its own temporary folder, filled with a copy of the TestData tree and
 * deleted again on Dispose. It also provides helpers to run the program with paths made relative,
 * to read the manifest embedded in a binary, and to list dependency names in sorted order.
 * PatchJobTests uses them to run the default patch, /create, /new, /dependency, /configfile,
 * /filter and the check jobs. It then inspects embedded manifests, external .manifest files,
 * RegFreeErrors.txt and RegFreeWarnings.txt, and the console output. xUnit creates a new instance
 * for each test, so no two tests share a folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Manifest;
using Tornetec.Regfree.Utilities;
using Xunit;

namespace RegFreeApplicationManifestCollector.Tests
{
    /// <summary>
    /// Jobs run as Program runs them on copies of the native test data.
    /// </summary>
    public abstract class JobTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the folder exists and is
        /// known when CopyTestData fills it.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory("regfree").FullName;

        protected JobTests()
        {
            CopyTestData(Path.Combine(AppContext.BaseDirectory, "TestData"), directory);
        }

        public void Dispose()
        {
            // Recursive delete removes everything the runs wrote, including subfolders made by a
            // test.
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Copies every file from all levels and keeps its relative path, so
        /// TestData/sub/ComLibB.dll becomes &lt;folder&gt;/sub/ComLibB.dll. Each target directory
        /// is created first because File.Copy does not create it. Empty source folders are not
        /// copied, since only files are enumerated.
        /// </summary>
        private static void CopyTestData(string source, string target)
        {
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        protected string PathOf(string name)
        {
            return Path.Combine(directory, name);
        }

        protected string Run(params string[] args)
        {
            // An argument that names an existing file or folder in the temporary folder, such as
            // "app.exe" or ".", is made relative. Switches and values such as "/nocheck", "*.exe"
            // or "0" match nothing and pass unchanged. A nonzero exit code fails the test.
            string output = CommandLineTests.RunProgram(out int exitCode, Array.ConvertAll(args, arg => File.Exists(PathOf(arg)) || Directory.Exists(PathOf(arg)) ? CommandLineTests.Relative(PathOf(arg)) : arg));
            Assert.Equal(0, exitCode);
            return output;
        }

        protected assembly Embedded(string name)
        {
            // Reads the application manifest resource by its ID and the RT_MANIFEST type, then
            // parses the bytes into the model.
            return AssemblyConverter.FromByteArray(ResourceSerializer.ReadResource(PathOf(name), NativeMethods.RESOURCE_ID_APPLICATION_MANIFEST, NativeMethods.RT_MANIFEST));
        }

        protected static string[] DependencyNames(assembly manifest)
        {
            // Sorting makes the expected arrays independent of the order in the manifest. A
            // manifest without any dependency makes Select throw.
            return manifest.dependency.Select(item => item.dependentAssembly.assemblyIdentity.name).OrderBy(name => name).ToArray();
        }

    }

    /// <summary>
    /// The patch and check jobs.
    /// </summary>
    public class PatchJobTests : JobTests
    {
        [Fact]
        public void DefaultAddsEachComDllOnceToTheEmbeddedManifest()
        {
            // Running twice checks that a second pass adds no DLL again. The verbose output
            // checked is the second run's. The original Common-Controls dependency has to survive
            // both runs.
            Run("app.exe", "/nocheck");
            string output = Run("app.exe", "/verbose", "/nocheck");

            assembly manifest = Embedded("app.exe");
            Assert.Equal(new[] { "ComLibA", "ComLibB", "ComLibC", "Microsoft.Windows.Common-Controls" }, DependencyNames(manifest));
            Assert.Equal("1.0.0.0", manifest.dependency.Single(item => item.dependentAssembly.assemblyIdentity.name == "ComLibA").dependentAssembly.assemblyIdentity.version);
            Assert.Equal("Tornetec.Sample.App", manifest.assemblyIdentity[0].name);
            Assert.IsType<trustInfoV3>(manifest.trustInfo[0]);
            // The manifest written beside the exe for a DLL in a subfolder names the file by its
            // path relative to the exe.
            Assert.Equal(Path.Combine("sub", "ComLibB.dll"), AssemblyConverter.FromFile(PathOf("ComLibB.manifest")).file[0].name);
            Assert.Contains("Reason No manifest found.:" + Environment.NewLine + "\t\t" + PathOf("Plain.dll"), output);

            File.Delete(PathOf("ComLibB.manifest"));
            // A directory named like the manifest makes writing that manifest fail. The run still
            // exits 0, as Run asserts, and the failure is written to RegFreeErrors.txt.
            Directory.CreateDirectory(PathOf("ComLibB.manifest"));
            Run("app.exe");
            Assert.Contains("Error writing manifest " + PathOf(Path.Combine("sub", "ComLibB.dll")) + ":", File.ReadAllText(PathOf("RegFreeErrors.txt")));
        }

        [Fact]
        public void CollectorGivenABareFileNameFindsTheDllsBesideIt()
        {
            string current = Directory.GetCurrentDirectory();
            // The bare name is resolved against the current directory, which is process-wide, so
            // it is set to the temporary folder and restored in finally.
            Directory.SetCurrentDirectory(PathOf("."));
            try
            {
                Assert.Equal(4, new ManifestCollector("app.exe").FilesToProcess);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void ExternalManifestIsPatchedAndTheExeIsNotTouched()
        {
            // Bytes are captured before the run to prove the exe is left unchanged byte for byte.
            byte[] exe = File.ReadAllBytes(PathOf("ext.exe"));

            Run("ext.exe", "/nocheck");

            Assert.Equal(exe, File.ReadAllBytes(PathOf("ext.exe")));
            Assert.Equal(new[] { "ComLibA", "ComLibB", "ComLibC" }, DependencyNames(AssemblyConverter.FromFile(PathOf("ext.exe.manifest"))));

            // Holding the external manifest open with FileShare.None makes the next run skip
            // ext.exe with an "Ignoring ... since" message. The handle is released when the using
            // block ends.
            using (File.Open(PathOf("ext.exe.manifest"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Contains("Ignoring " + PathOf("ext.exe") + " since", Run("ext.exe", "/verbose", "/nocheck"));
            }
        }

        [Fact]
        public void CreateWritesTheMergedManifestToAFileOnly()
        {
            byte[] exe = File.ReadAllBytes(PathOf("app.exe"));

            Run("app.exe", "/create", "/nocheck");
            // /create without a path writes app.exe.manifest; with a path it writes that file.
            // Both hold all 4 dependencies, and the exe stays unchanged.
            Run("app.exe", "/create", CommandLineTests.Relative(PathOf("merged.manifest")), "/nocheck");

            Assert.Equal(exe, File.ReadAllBytes(PathOf("app.exe")));
            Assert.Equal(4, AssemblyConverter.FromFile(PathOf("app.exe.manifest")).dependency.Length);
            Assert.Equal(4, AssemblyConverter.FromFile(PathOf("merged.manifest")).dependency.Length);
        }

        [Fact]
        public void ExeWithoutManifestIsIgnoredUnlessNewIsGiven()
        {
            Assert.Contains("Ignoring " + PathOf("bare.exe") + " since No manifest found and no new shall to be created.", Run("bare.exe", "/verbose", "/nocheck"));
            // A null resource shows the skipped exe got no manifest embedded.
            Assert.Null(ResourceSerializer.ReadResource(PathOf("bare.exe"), NativeMethods.RESOURCE_ID_APPLICATION_MANIFEST, NativeMethods.RT_MANIFEST));

            // /new alone writes an external manifest that has the asInvoker trust level. /new
            // embed, after that file is deleted, writes into the exe and creates no file.
            Run("bare.exe", "/new", "/nocheck");
            assembly external = AssemblyConverter.FromFile(PathOf("bare.exe.manifest"));
            Assert.Equal(new[] { "ComLibA", "ComLibB", "ComLibC" }, DependencyNames(external));
            Assert.Equal("asInvoker", external.trustInfo[0].security.requestedPrivileges.requestedExecutionLevel.level);

            File.Delete(PathOf("bare.exe.manifest"));
            Run("bare.exe", "/new", "embed", "/nocheck");
            Assert.Equal(new[] { "ComLibA", "ComLibB", "ComLibC" }, DependencyNames(Embedded("bare.exe")));
            Assert.False(File.Exists(PathOf("bare.exe.manifest")));
        }

        [Fact]
        public void DependencyReplacesTheManifestByTheCollectedDependencies()
        {
            // The result holds only the collected DLLs: no assemblyIdentity, and Common-Controls
            // is gone. trustInfo is kept.
            Run("app.exe", "/dependency", "/nocheck");

            assembly manifest = Embedded("app.exe");
            Assert.Equal(new[] { "ComLibA", "ComLibB", "ComLibC" }, DependencyNames(manifest));
            Assert.Null(manifest.assemblyIdentity);
            Assert.NotNull(manifest.trustInfo);
        }

        [Fact]
        public void FolderAndConfigfilePatchEachExeWithItsOwnFoldersDlls()
        {
            string other = PathOf("other");
            Directory.CreateDirectory(other);
            File.Copy(PathOf("app.exe"), Path.Combine(other, "app.exe"));
            File.Copy(PathOf("ComLibA.dll"), Path.Combine(other, "ComLibA.dll"));
            // Encoding.Unicode writes UTF-16 with a byte order mark, one relative path per line.
            // The file is later rewritten with the default UTF-8 and no byte order mark, so both
            // forms are read.
            File.WriteAllText(PathOf("list.rfc"), string.Join(Environment.NewLine, CommandLineTests.Relative(PathOf("app.exe")), CommandLineTests.Relative(Path.Combine(other, "app.exe"))), Encoding.Unicode);

            // Without /nocheck the check job runs and prints a "Used assemblies for" section per
            // exe. Everything from other's section on is inspected, so it must list other's own
            // ComLibA and not ComLibC from the first folder.
            string checkedOutput = Run("/configfile", "list.rfc", "/verbose");
            string usedByOther = checkedOutput.Substring(checkedOutput.IndexOf("Used assemblies for " + Path.Combine(other, "app.exe")));
            Assert.Contains(Path.Combine(other, "ComLibA.dll"), usedByOther);
            Assert.DoesNotContain(PathOf("ComLibC.dll"), usedByOther);

            Assert.Equal(new[] { "ComLibA", "ComLibB", "ComLibC", "Microsoft.Windows.Common-Controls" }, DependencyNames(Embedded("app.exe")));
            Assert.Equal(new[] { "ComLibA", "Microsoft.Windows.Common-Controls" }, DependencyNames(Embedded(Path.Combine("other", "app.exe"))));

            // "other" is a folder argument. /filter *.exe selects the exe inside it, and a rerun
            // leaves its two dependencies as they were.
            string output = Run("other", "/filter", "*.exe", "/verbose", "/nocheck");
            Assert.Contains("Collecting for " + Path.Combine(other, "app.exe"), output);
            Assert.Equal(new[] { "ComLibA", "Microsoft.Windows.Common-Controls" }, DependencyNames(Embedded(Path.Combine("other", "app.exe"))));

            // a filter shorter than an extension, and a configuration file saved as plain text
            Run("other", "/filter", "*", "/nocheck");
            File.WriteAllText(PathOf("list.rfc"), CommandLineTests.Relative(Path.Combine(other, "app.exe")));
            Assert.Contains("Collecting for " + Path.Combine(other, "app.exe"), Run("/configfile", "list.rfc", "/nocheck"));
        }

        [Fact]
        public void CheckWritesErrorsAndWarningsBesideTheExe()
        {
            // Without /nocheck, both report files are written beside the exe. The messages use
            // literal \n and \t, not Environment.NewLine.
            Run("app.exe", "/verbose");

            string errors = File.ReadAllText(PathOf("RegFreeErrors.txt"));
            Assert.Contains("Duplicate CLSIDs found", errors);
            Assert.Contains("{A1A1A1A1-0000-4000-8000-000000000001}", errors);
            string warnings = File.ReadAllText(PathOf("RegFreeWarnings.txt"));
            Assert.Contains("Multiple type libraries defined in resources without manifest representation.:\n\t" + PathOf("ComLibC.dll"), warnings);
            Assert.Contains("Missing Proxies references found\n\t{C3C3C3C3-0000-4000-8000-0000000000EE} used by:", warnings);
            Assert.Contains("Global dependency not searched:\tMicrosoft.Windows.Common-Controls", warnings);

            // app.exe and ext.exe both use ComLibC.dll: the warnings of the later one are kept too
            Run(".", "/verbose");
            // Splitting on the message and subtracting one counts its occurrences. Two means the
            // sections for app.exe and ext.exe are both kept.
            Assert.Equal(2, File.ReadAllText(PathOf("RegFreeWarnings.txt")).Split("Missing Proxies references found").Length - 1);

            File.Delete(PathOf("ComLibC.dll"));
            File.Delete(PathOf("bare.exe"));
            // RegFreeErrors.txt existed from the first run, so its absence shows that a run
            // without errors removes the old file.
            Run(".", "/dependency");
            Assert.False(File.Exists(PathOf("RegFreeErrors.txt")));
        }

        [Fact]
        public void ResourceOfANamedTypeIsReadAndWrittenBack()
        {
            // A named type string such as "TYPELIB" works like the numeric RT_MANIFEST. The data
            // must start with the ASCII bytes MSFT.
            byte[] typelib = ResourceSerializer.ReadResource(PathOf("ComLibA.dll"), 1, "TYPELIB");
            Assert.StartsWith("MSFT", Encoding.ASCII.GetString(typelib));

            // Writing reversed bytes and reading them back proves the write replaced the resource.
            // ComLibA's manifest at ID 2 must still parse afterwards, so the other resource was
            // not disturbed.
            ResourceSerializer.WriteRessource(PathOf("ComLibA.dll"), typelib.Reverse().ToArray(), 1, "TYPELIB");

            Assert.Equal(typelib.Reverse().ToArray(), ResourceSerializer.ReadResource(PathOf("ComLibA.dll"), 1, "TYPELIB"));
            Assert.Equal("ComLibA", AssemblyConverter.FromByteArray(ResourceSerializer.ReadResource(PathOf("ComLibA.dll"), 2, NativeMethods.RT_MANIFEST)).assemblyIdentity[0].name);
        }

        [Fact]
        public void ManagedAssemblyWithoutManifestDependsAsMsilWin32Assembly()
        {
            // The test assembly itself has no Win32 manifest, so its identity is derived with type
            // win32 and architecture msil.
            assemblyIdentity identity = new DllAssemblyManifest(new FileInfo(typeof(JobTests).Assembly.Location)).AsIdenity;

            Assert.Equal("win32", identity.type);
            Assert.Equal("msil", identity.processorArchitecture);
        }

        [Fact]
        public void StrongNameSignedAssemblyIsLeftAsItIs()
        {
            // xUnit's own assembly is used as a strong-name-signed file. Even with /new embed it
            // must stay byte-identical.
            File.Copy(typeof(FactAttribute).Assembly.Location, PathOf("Signed.dll"));
            byte[] signed = File.ReadAllBytes(PathOf("Signed.dll"));

            string output = Run("Signed.dll", "/new", "embed", "/verbose", "/nocheck");

            Assert.Contains("Ignoring " + PathOf("Signed.dll") + " since it is a strong name signed assembly", output);
            Assert.Equal(signed, File.ReadAllBytes(PathOf("Signed.dll")));
        }

        [Fact]
        public void QuietPrintsNothingButTheHeaderAndVerbosePrintsEveryMessage()
        {
            string quiet = Run("app.exe", "/quiet");
            // /quiet leaves exactly one non-empty line. With /verbose the output also includes
            // DLLs without a manifest, such as Plain.dll, and each dependency added.
            Assert.Single(quiet.Split('\n', StringSplitOptions.RemoveEmptyEntries));

            string verbose = Run("app.exe", "/verbose");
            Assert.Contains("Processing assembly\t\t: " + PathOf("Plain.dll"), verbose);
            Assert.Contains("Adding dependency:\t" + PathOf(Path.Combine("sub", "ComLibB.dll")), verbose);
        }
    }
}
