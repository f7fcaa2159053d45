/*
 * Exercises the duplicate-id and reference checkers, the dependency comparer, PEHeader and
 * PathHandler through their public members, fixing by assertion what each one reports. The checker
 * tests add values step by step and check both the inconsistency flag and the entries enumerated,
 * while the PEHeader test uses the test's own managed assembly and a temporary text file as
 * inputs.
 */
using System.Collections;
using System.IO;
using System.Linq;
using CorFlags = System.Reflection.PortableExecutable.CorFlags;
using Microsoft.Manifest;
using Tornetec.Regfree.Utilities;
using Xunit;

namespace RegFreeApplicationManifestCollector.Tests
{
    public class CheckerRuleTests
    {
        [Fact]
        public void DuplicateIdCheckerListsOnlyIdsFoundMoreThanOnce()
        {
            DuplicateIdChecker clsIds = new DuplicateIdChecker("CLSIDs");
            clsIds.Add("{1}", "a.dll");
            clsIds.Add("{2}", "a.dll");
            // Two different ids and a null id from separate files give no inconsistency and no
            // listed entry, as the next two asserts require.
            clsIds.Add(null, "b.dll");
            Assert.False(clsIds.HasInconsistency);
            Assert.Empty(clsIds);

            // Adding "{1}" again from another file makes it the only duplicate, listing both files
            // in the order they were added.
            clsIds.Add("{1}", "b.dll");

            Assert.True(clsIds.HasInconsistency);
            EntryMapping duplicate = Assert.Single(clsIds);
            Assert.Equal("{1}", duplicate.CheckedValue);
            Assert.Equal(new[] { "a.dll", "b.dll" }, duplicate.Results);
            // The non-generic enumerator must also yield exactly one entry.
            IEnumerator entries = ((IEnumerable)clsIds).GetEnumerator();
            Assert.True(entries.MoveNext() && !entries.MoveNext());
            Assert.Contains("'{1}': a.dll b.dll", clsIds.Content);
        }

        [Fact]
        public void ReferenceCheckerListsReferencesWithoutSource()
        {
            ReferenceChecker proxies = new ReferenceChecker("Missing Proxies", "ProxyStubCLSID", "Interface");
            proxies.AddSource("{P1}");
            proxies.AddReference("{P1}", "IOne");
            proxies.AddReference("{P2}", "ITwo");
            proxies.AddReference("{P2}", "IThree");
            // Only "{P2}" is expected as missing: "{P1}" has a source and the null reference is
            // not listed.
            proxies.AddReference(null, "IFour");

            Assert.True(proxies.HasInconsistency);
            EntryMapping missing = Assert.Single(proxies);
            Assert.Equal("{P2}", missing.CheckedValue);
            Assert.Equal(new[] { "ITwo", "IThree" }, missing.Results);
            // The id is padded to 40 characters before the colon and the referencing name.
            Assert.Contains("{P2}".PadRight(40) + " : ITwo", proxies.CheckResult);

            ReferenceChecker complete = new ReferenceChecker("Missing Type libraries");
            complete.AddSource("{T1}");
            complete.AddReference("{T1}", "IOne");
            Assert.False(complete.HasInconsistency);
            Assert.Empty(complete);
        }

        [Fact]
        public void DependencyComparerComparesTheWholeIdentity()
        {
            DependencyComparer comparer = new DependencyComparer();
            Assert.True(comparer.Equals(Dependency("ComLib", "1.0.0.0", null), Dependency("ComLib", "1.0.0.0", null)));
            Assert.Equal(comparer.GetHashCode(Dependency("ComLib", "1.0.0.0", null)), comparer.GetHashCode(Dependency("ComLib", "1.0.0.0", null)));
            Assert.False(comparer.Equals(Dependency("ComLib", "1.0.0.0", null), Dependency("ComLib", "2.0.0.0", null)));
            Assert.False(comparer.Equals(Dependency("ComLib", "1.0.0.0", null), Dependency("ComLib", "1.0.0.0", "de-DE")));
            // A dependency without dependentAssembly hashes like one with an empty
            // dependentAssembly.
            Assert.Equal(comparer.GetHashCode(new dependency()), comparer.GetHashCode(new dependency { dependentAssembly = new dependentAssembly() }));
        }

        internal static dependency Dependency(string name, string version, string language)
        {
            return new dependency
            {
                dependentAssembly = new dependentAssembly
                {
                    assemblyIdentity = new assemblyIdentity { name = name, version = version, type = "win32", processorArchitecture = "x86", language = language }
                }
            };
        }

        [Fact]
        public void PEHeaderReadsTheClrHeaderOfManagedFilesOnly()
        {
            using (PEHeader managed = new PEHeader(typeof(PEHeader).Assembly.Location))
            {
                Assert.True(managed.IsValid);
                // cb is read from the first four bytes at the CLI header offset; 72 is the size of
                // that header in the ECMA-335 layout.
                Assert.Equal(72u, managed.ClrHeader.cb);
                Assert.Equal(CorFlags.ILOnly, managed.ClrHeader.Flags & CorFlags.ILOnly);
            }
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "no PE image");
            // Reading PEHeaders throws BadImageFormatException for this file, so the constructor
            // leaves IsValid false and ClrHeader at its default with cb 0.
            using (PEHeader notPe = new PEHeader(text))
            {
                Assert.False(notPe.IsValid);
                Assert.Equal(0u, notPe.ClrHeader.cb);
            }
            File.Delete(text);
        }

        [Fact]
        public void PathHandlerGivesTheFolderOfAFileRelativeToADirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "app");
            // A file directly in the directory gives an empty folder, since Path.GetDirectoryName
            // of a bare file name is empty.
            Assert.Equal(string.Empty, PathHandler.GetRelativePath(directory, Path.Combine(directory, "ComLib.dll")));
            Assert.Equal(Path.Combine("sub", "deeper"), PathHandler.GetRelativePath(directory, Path.Combine(directory, "sub", "deeper", "ComLib.dll")));
        }
    }
}
