/*
 * Converts manifests between XML text, byte arrays, files and the serializable
 * Microsoft.Manifest.assembly type, using XmlSerializer over UTF-8 streams. Most conversions
 * deserialize and then serialize again, so their output is the serializer's rendering of the
 * manifest, not the original text. The Try variants catch conversion exceptions and return null
 * instead of throwing. FormatManifest re-indents XML. Validate checks a manifest against schema
 * texts and collects messages through the static ValidationHandler into static fields that
 * Validate resets on each call, so every validation shares that state.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using Microsoft.Manifest;

namespace torneTec.Regfree.Utilities
{
    class AssemblyConverter
    {
        /// <summary>
        /// Shared by ValidationHandler and Validate; Validate resets it to zero before each run,
        /// and each warning or error adds one.
        /// </summary>
        private static int errorsCount = 0;
        /// <summary>
        /// Stays null until the first Validate call creates it, so ValidationHandler relies on
        /// Validate having run first.
        /// </summary>
        private static StringBuilder errorMessage;

        /// <summary>
        /// Deserializes the bytes as an assembly and renders it again through ToString(assembly).
        /// Null input returns null without touching the serializer.
        /// </summary>
        public static string ToString(byte[] manifestRessource)
        {
            string result = null;

            if (manifestRessource != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(assembly));

                MemoryStream stream = new MemoryStream(manifestRessource);
                UTF8Encoding encoding = new UTF8Encoding();

                XmlTextWriter writer = new XmlTextWriter(stream, encoding);

                try
                {
                    assembly currentAssembly = serializer.Deserialize(stream) as assembly;
                    result = ToString(currentAssembly);
                }
                finally
                {
                    writer.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the manifest text and serializes it again into UTF-8 bytes. A manifest the
        /// serializer cannot read throws from Deserialize before any bytes are produced.
        /// </summary>
        public static byte[] ToByteArray(string manifestString)
        {
            byte[] arrayManifest = null;

            assembly currentAssembly = null;
            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            StringReader reader = new StringReader(manifestString);
            try
            {
                currentAssembly = (assembly)serializer.Deserialize(reader);
            }
            finally
            {
                reader.Close();
            }

            MemoryStream stream = new MemoryStream();
            UTF8Encoding encoding = new UTF8Encoding();

            XmlTextWriter writer = new XmlTextWriter(stream, encoding);
            try
            {
                serializer.Serialize(writer, currentAssembly);
                arrayManifest = stream.ToArray();
            }
            finally
            {
                writer.Close();
            }
            return arrayManifest;
        }

        /// <summary>
        /// The StreamReader detects the encoding from a byte order mark, so UTF-16 and UTF-8
        /// manifest files are both read correctly. A file that deserializes to null yields null.
        /// </summary>
        public static string ToString(FileInfo manifestFileInfo)
        {
            string result = null;

            assembly currentAssembly = null;
            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            StreamReader reader = new StreamReader(manifestFileInfo.FullName, true);

            try
            {
                currentAssembly = (assembly)serializer.Deserialize(reader);
            }
            finally
            {
                reader.Close();
            }

            if (currentAssembly != null)
            {
                result = ToString(currentAssembly);
            }

            return result;
        }

        /// <summary>
        /// Replaces any existing file. Encoding.UTF8 writes a byte order mark, unlike the new
        /// UTF8Encoding() instances used elsewhere here, which omit it.
        /// </summary>
        public static void ToFile(string fileName, string assemblyManifest)
        {
            using (TextWriter tw = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                tw.Write(assemblyManifest);
            }
        }

        /// <summary>
        /// Serializes into memory and decodes the bytes with the same BOM-less encoding, so the
        /// returned string carries no leading byte order mark character.
        /// </summary>
        public static string ToString(assembly currentAssembly)
        {
            string result = null;

            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            MemoryStream stream = new MemoryStream();
            UTF8Encoding encoding = new UTF8Encoding();

            XmlTextWriter writer = new XmlTextWriter(stream, encoding);

            try
            {
                serializer.Serialize(writer, currentAssembly);
                byte[] arrayManifest = stream.ToArray();
                result = encoding.GetString(arrayManifest);
            }
            finally
            {
                writer.Close();
            }
            return result;
        }

        /// <summary>
        /// Null input or an InvalidOperationException from the serializer both give null, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public static string TryToString(assembly currentAssembly)
        {
            string result = null;

            if (currentAssembly != null)
            {
                try
                {
                    result = ToString(currentAssembly);
                }
                catch (System.InvalidOperationException)
                {
                    // do not convert if there is a missing type
                }
            }

            return result;
        }

        public static assembly ToAssembly(string currentManifest)
        {
            assembly result = null;

            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            StringReader reader = new StringReader(currentManifest);
            try
            {
                result = (assembly)serializer.Deserialize(reader);
            }
            finally
            {
                reader.Close();
            }

            return result;
        }

        /// <summary>
        /// Null input returns null with the default reason. Otherwise the message of a serializer
        /// or XML parsing exception becomes the reason.
        /// </summary>
        public static assembly TryToAssembly(string currentManifest, out string errorReason)
        {
            assembly result = null;
            errorReason = "No manifest found.";

            if (currentManifest != null)
            {
                try
                {
                    result = ToAssembly(currentManifest);
                }
                catch (System.InvalidOperationException ex)
                {
                    errorReason = ex.Message;
                        // manifest not convertible
                }
                catch (XmlException ex)
                {
                    errorReason = ex.Message;
                        // manifest not represented as a valid xml
                }
            }

            return result;
        }

        /// <summary>
        /// Loads the text into an XmlDocument with no resolver, so external references such as DTDs
        /// are not fetched. It then writes the content indented as UTF-16 into memory and reads it
        /// back as a string. Malformed XML throws XmlException from LoadXml.
        /// </summary>
        public static string FormatManifest(string xmlContents)
        {
            string strManifestReformatted = string.Empty;
            MemoryStream ms = new MemoryStream();
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.Unicode);
            xtw.Formatting = Formatting.Indented;
            xd.LoadXml(xmlContents);
            xd.WriteContentTo(xtw);
            xtw.Flush();
            ms.Flush();
            // Writing leaves the position at the end, so without rewinding ReadToEnd would return
            // an empty string.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            strManifestReformatted = sr.ReadToEnd();
            return strManifestReformatted;
        }

        /// <summary>
        /// Warnings and errors are recorded alike, and both raise errorsCount. Other severities are
        /// ignored.
        /// </summary>
        public static void ValidationHandler(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
            {
                errorMessage.AppendFormat("Warning : {0}\r\n", args.Message);
                errorsCount++;
            }
            else if (args.Severity == XmlSeverityType.Error)
            {
                errorMessage.AppendFormat("Error : {0}\r\n", args.Message);
                errorsCount++;
            }
        }

        /// <summary>
        /// Returns true when any warning or error was reported while reading the schemas or
        /// validating, and returns the collected text in errors. Each entry of schemas is schema
        /// content, not a path. Malformed manifest XML throws from Load rather than being reported.
        /// </summary>
        public static bool Validate(string currentManifest, string[] schemas, out string errors)
        {
            bool result = false;
            errors = string.Empty;
            errorsCount = 0;
            errorMessage = new StringBuilder();
            XmlSchemaSet schemaSet = new XmlSchemaSet();

            foreach (string schemaFile in schemas)
            {
                StringReader reader = new StringReader(schemaFile);
                XmlSchema schema = XmlSchema.Read(reader,
                    new ValidationEventHandler(ValidationHandler));
                schemaSet.Add(schema);
            }
            // Schemas must be attached before Validate is called, because the document validates
            // against whatever set it holds at that moment.
            StringReader xmlReader = new StringReader(currentManifest);
            XmlDocument manifestDoc = new XmlDocument();
            manifestDoc.XmlResolver = null;
            manifestDoc.Load(xmlReader);
            manifestDoc.Schemas = schemaSet;
            manifestDoc.Validate(new ValidationEventHandler(ValidationHandler));

            if (errorsCount > 0)
            {
                errors = errorMessage.ToString();
                result = true;
            }
            return result;
        }
    }
}
