/*
 * Parses a COM manifest into the generated manifest model, checks two values that show the model
 * understood it, then serializes the model back and compares the two XML trees. The source covers
 * comClass with a nested progid, typelib, both kinds of proxy stub and a trustInfo element in
 * another namespace. Normalize removes differences that don't change meaning, so the comparison
 * fails only when an element, an attribute or a text value is lost or changed.
 */
using System.Linq;
using System.Xml.Linq;
using Microsoft.Manifest;
using Tornetec.Regfree.Utilities;
using Xunit;

namespace RegFreeApplicationManifestCollector.Tests
{
    public class ManifestModelTests
    {
        /// <summary>
        /// trustInfo redeclares the default namespace as asm.v3, and helpdir is empty, so the round
        /// trip also has to keep a namespace switch and an empty attribute.
        /// </summary>
        private const string ComManifest =
@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<assembly xmlns=""urn:schemas-microsoft-com:asm.v1"" manifestVersion=""1.0"">
  <assemblyIdentity type=""win32"" name=""ComLib"" version=""1.2.3.4"" processorArchitecture=""x86"" />
  <file name=""ComLib.dll"" hashalg=""SHA1"">
    <comClass clsid=""{11111111-1111-1111-1111-111111111111}"" threadingModel=""Apartment"" progid=""ComLib.Thing"" tlbid=""{22222222-2222-2222-2222-222222222222}"" description=""A thing"">
      <progid>ComLib.Thing.1</progid>
    </comClass>
    <typelib tlbid=""{22222222-2222-2222-2222-222222222222}"" version=""1.0"" helpdir="""" />
    <comInterfaceProxyStub iid=""{44444444-4444-4444-4444-444444444444}"" name=""IInner"" proxyStubClsid32=""{55555555-5555-5555-5555-555555555555}"" numMethods=""4"" baseInterface=""{00000000-0000-0000-C000-000000000046}"" threadingModel=""Both"" />
  </file>
  <comInterfaceExternalProxyStub name=""IThing"" iid=""{33333333-3333-3333-3333-333333333333}"" proxyStubClsid32=""{00020424-0000-0000-C000-000000000046}"" baseInterface=""{00000000-0000-0000-C000-000000000046}"" tlbid=""{22222222-2222-2222-2222-222222222222}"" numMethods=""7"" />
  <trustInfo xmlns=""urn:schemas-microsoft-com:asm.v3"">
    <security>
      <requestedPrivileges>
        <requestedExecutionLevel level=""asInvoker"" uiAccess=""false"" />
      </requestedPrivileges>
    </security>
  </trustInfo>
</assembly>";

        [Fact]
        public void ComManifestReadsAndWritesBackWithNothingLost()
        {
            assembly manifest = AssemblyConverter.FromString(ComManifest);
            Assert.Equal("Apartment", manifest.file[0].comClass[0].threadingModel);
            // trustInfo must come back as the v3 type, which shows the namespace on that element
            // was read rather than dropped.
            Assert.IsType<trustInfoV3>(manifest.trustInfo[0]);

            string written = AssemblyConverter.ToString(manifest);

            // Any U+FEFF byte order mark at the start of the written text is trimmed so only the
            // XML is parsed. The written text is the assertion message, so a failure shows the
            // whole output.
            Assert.True(XNode.DeepEquals(Normalize(XDocument.Parse(ComManifest).Root), Normalize(XDocument.Parse(written.Trim('\uFEFF')).Root)), written);
        }

        /// <summary>
        /// Rebuilds the element recursively: namespace declarations are dropped and attributes are
        /// sorted by name. Text is kept only for leaf elements, so whitespace between children
        /// doesn't count. For example, &lt;a y="1" x="2" xmlns:p="u"/&gt; becomes &lt;a x="2"
        /// y="1"/&gt;. Element names keep their namespace URI, so a v3 trustInfo never equals a v1
        /// one.
        /// </summary>
        private static XElement Normalize(XElement element)
        {
            return new XElement(element.Name,
                element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()),
                element.Elements().Select(Normalize),
                element.HasElements ? null : element.Value);
        }
    }
}
