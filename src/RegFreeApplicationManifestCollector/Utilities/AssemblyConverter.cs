using System;
using System.Text;
using Microsoft.Manifest;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Provide a set of static utility methads that are used to convert
    /// from a manifest object model into a set of bytes or a string and back.
    /// </summary>
    /// <seealso cref="Microsoft.Manifest.assembly"/>
    internal class AssemblyConverter
    {
        /// <summary>
        /// Convert a byte array into a manifest object model.
        /// </summary>
        /// <param name="manifestRessource">The manifes to convert.</param>
        /// <returns>a manifest object model</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if the manifest couldn't be deserialized.</exception>
        /// <exception cref="System.Xml.XmlException">Thrown if the manifest isn't a valid xml.</exception>
        /// <remarks>If the input is a null refernce then null will be returned</remarks>
        public static assembly FromByteArray(Byte[] manifestRessource)
        {
            assembly manifest = null;

            // A null array returns null instead of throwing. An empty array still reaches
            // Deserialize and fails there.
            if (manifestRessource != null)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(assembly));
                MemoryStream stream = new MemoryStream(manifestRessource);

                manifest = (serializer.Deserialize(stream) as assembly);
            }

            return manifest;
        }

        /// <summary>
        /// Convert a manifest object model into a byte array.
        /// </summary>
        /// <param name="currentAssembly">The manifes to convert.</param>
        /// <returns>a byte array representing that manifest.</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if the manifest couldn't be serialized properly.</exception>
        /// <exception cref="System.Xml.XmlException">Thrown if the serializer couldn't produce a valid il.</exception>
        public static Byte[] ToByteArray(assembly currentAssembly)
        {
            Byte[] resourceBytes = null;

            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            MemoryStream stream = new MemoryStream();
            // A parameterless UTF8Encoding emits no byte order mark, so the returned bytes start
            // directly with the XML text.
            UTF8Encoding encoding = new UTF8Encoding();
            using (XmlTextWriter xmlWriter = new XmlTextWriter(stream, encoding))
            {
                serializer.Serialize(xmlWriter, currentAssembly);
                // Serialize flushes the writer before returning, so the stream already holds the
                // whole document when the bytes are copied.
                resourceBytes = stream.ToArray();
            }

            return resourceBytes;
        }

        /// <summary>
        /// Convert a byte array into a manifest object model. This will silently catch exceptions.
        /// </summary>
        /// <param name="currentManifest">The manifest to convert.</param>
        /// <param name="errorReason">Gets set to a description if a problem has occured.</param>
        /// <returns>A manifest objectmodel or null if an exception was thrown or the input was null.</returns>
        /// <remarks>If the input is a null refernce then null will be returned</remarks>
        public static assembly TryFromByteArray(Byte[] currentManifest, out string errorReason)
        {
            assembly currentAssembly = null;

            // This text is kept on success as well, so callers must test the returned value, not
            // errorReason, to detect failure. A null input returns null with this text.
            errorReason = "No manifest found.";
            if (currentManifest != null)
            {
                try
                {
                    currentAssembly = AssemblyConverter.FromByteArray(currentManifest);
                }
                catch (InvalidOperationException e)
                {
                    errorReason = e.Message;
                }
                catch (XmlException e)
                {
                    errorReason = e.Message;
                }
            }
            return currentAssembly;
        }

        /// <summary>
        /// Convert a manifest object model into a byte array. This will silently catch exceptions.
        /// </summary>
        /// <param name="currentAssembly">The assembly object model.</param>
        /// <param name="errorReason">Gets set to a description if a problem has occured.</param>
        /// <returns>A byte array or null if an exception was thrown or the input was null.</returns>
        /// <remarks>If the input is a null refernce then null will be returned</remarks>
        public static Byte[] TryToByteArray(assembly currentAssembly, out string errorReason)
        {
            Byte[] bytes = null;

            // Stays unchanged on success. A null assembly returns null with this text.
            errorReason = "No manifest found.";

            if (currentAssembly != null)
            {
                try
                {
                    bytes = AssemblyConverter.ToByteArray(currentAssembly);
                }
                catch (InvalidOperationException e)
                {
                    errorReason = e.Message;
                }
                catch (XmlException e)
                {
                    errorReason = e.Message;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Serialize the il strucuture and saves it into a file.
        /// </summary>
        /// <param name="fileName">The input file name.</param>
        /// <param name="assembly">The element to serialize.</param>
        /// <exception cref="System.InvalidOperationException">Thrown if the serializer has probems serializing.</exception>
        /// <exception cref="System.Xml.XmlException">Thrown if the serialized data can't be written to the given file in an appropriate way.</exception>
        public static void ToFile(string fileName, assembly assembly)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            UTF8Encoding encoding = new UTF8Encoding();

            // Creates the file, replacing an existing one, and writes it without a byte order
            // mark.
            using (XmlTextWriter xmlWriter = new XmlTextWriter(fileName, encoding))
            {
                serializer.Serialize(xmlWriter, assembly);
            }
        }

        /// <summary>
        /// Read file and interpret it as a manifest object model
        /// </summary>
        /// <param name="filePath">The input file path.</param>
        /// <returns>a manifest object model</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if the manifest couldn't be deserialized.</exception>
        /// <exception cref="System.Xml.XmlException">Thrown if the manifest isn't a valid xml.</exception>
        public static assembly FromFile(string filePath)
        {
            assembly il = null;

            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            // True turns on byte order mark detection, so files saved as UTF-16 or UTF-8 with a
            // mark are decoded correctly. A file without a mark is read as UTF-8.
            using (StreamReader reader = new StreamReader(filePath, true))
            {
                il = (assembly)serializer.Deserialize(reader);
            }

            return il;
        }

        /// <summary>
        /// Read file and interpret it as a manifest object model. This will silently catch exceptions.
        /// </summary>
        /// <param name="filePath">The input file path.</param>
        /// <param name="errorReason">Gets set to a description if a problem has occured.</param>
        /// <returns>A manifest objectmodel or null if an exception was thrown.</returns>
        public static assembly TryFromFile(string filePath, out string errorReason)
        {
            assembly currentAssembly = null;
            // This method has no null check. It also reports file access failures, because
            // FromFile opens the file itself.
            errorReason = "No manifest found.";

            try
            {
                currentAssembly = AssemblyConverter.FromFile(filePath);
            }
            catch (InvalidOperationException e)
            {
                errorReason = e.Message;
            }
            catch (XmlException e)
            {
                errorReason = e.Message;
            }
            catch (IOException e)
            {
                errorReason = e.Message;
            }
            catch (UnauthorizedAccessException e)
            {
                errorReason = e.Message;
            }
            return currentAssembly;
        }

        /// <summary>
        /// Serialize an object modele into a file. This will silently catch exceptions.
        /// </summary>
        /// <param name="fileName">The output filename.</param>
        /// <param name="currentAssembly">The assembly object to convert.</param>
        /// <param name="errorReason">Gets set to a description if a problem has occured.</param>
        /// <returns><code>true</code> if the operation succeeded otherwise <code>false</code>.</returns>
        /// <remarks>Exceptions that are silently caught are <see cref="System.InvalidOperationException"/>,
        /// <see cref="System.Xml.XmlException"/> and <see cref="System.UnauthorizedAccessException"/>.</remarks>
        public static bool TryToFile(string fileName, assembly currentAssembly, out string errorReason)
        {
            Boolean operationSucceeded = false;

            // Only a completed write returns true. errorReason keeps this text on success too, and
            // a null assembly returns false with it.
            errorReason = "No manifest found.";
            if (currentAssembly != null)
            {
                try
                {
                    AssemblyConverter.ToFile(fileName, currentAssembly);
                    operationSucceeded = true;
                }
                catch (InvalidOperationException e)
                {
                    errorReason = e.Message;
                }
                catch (XmlException e)
                {
                    errorReason = e.Message;
                }
                catch (UnauthorizedAccessException e)
                {
                    errorReason = e.Message;
                }
            }
            return operationSucceeded;
        }

        /// <summary>
        /// Converts a manifest object model into a text representation
        /// </summary>
        /// <param name="currentAssembly">The manifest object model to convert.</param>
        /// <returns>a text representation</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if the serializer has probems converting.</exception>
        /// <exception cref="System.Xml.XmlException">Thrown if the serialized data is not valid xml.</exception>
        public static string ToString(assembly currentAssembly)
        {
            string assemblyAsText = null;

            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            MemoryStream stream = new MemoryStream();

            UTF8Encoding encoding = new UTF8Encoding();

            using (XmlTextWriter xmlWriter = new XmlTextWriter(stream, encoding))
            {
                serializer.Serialize(xmlWriter, currentAssembly);

                Byte[] resource = stream.ToArray();
                // Decoding with the same encoding, which has no byte order mark, gives text
                // without a leading U+FEFF character.
                assemblyAsText = encoding.GetString(resource);
            }

            return assemblyAsText;
        }

        /// <summary>
        /// Interprets a text representation of a manifest as an object model
        /// </summary>
        /// <param name="currentManifest">The text representation of a xml manifest</param>
        /// <returns>a manifest object model</returns>
        /// <exception cref="System.InvalidOperationException">Thrown if the manifest couldn't be deserialized.</exception>
        /// <exception cref="System.Xml.XmlException">Thrown if the string isn't a valid xml.</exception>
        public static assembly FromString(string currentManifest)
        {
            assembly manifest = null;

            XmlSerializer serializer = new XmlSerializer(typeof(assembly));

            // A null string makes StringReader throw ArgumentNullException, which is why
            // TryFromString checks for null first.
            using (StringReader reader = new StringReader(currentManifest))
            {
                manifest = (assembly)serializer.Deserialize(reader);
            }

            return manifest;
        }

        /// <summary>
        /// Interprets a text representation of a manifest as an object model. This will silently catch exceptions.
        /// </summary>
        /// <param name="currentManifest">The text representation of a xml manifest.</param>
        /// <param name="errorReason">Gets set to a description if a problem has occured.</param>
        /// <returns>A manifest objectmodel or null if an exception was thrown or the input was null.</returns>
        /// <remarks>If the input is a null refernce then null will be returned</remarks>
        public static assembly TryFromString(string currentManifest, out string errorReason)
        {
            assembly manifest = null;

            // Stays unchanged on success. A null string returns null with this text.
            errorReason = "No manifest found.";
            if (currentManifest != null)
            {
                try
                {
                    manifest = AssemblyConverter.FromString(currentManifest);
                }
                catch (InvalidOperationException e)
                {
                    errorReason = e.Message;
                }
                catch (XmlException e)
                {
                    errorReason = e.Message;
                }
            }
            return manifest;
        }

        /// <summary>
        /// Convert a manifest object model into a text representation. This will silently catch exceptions.
        /// </summary>
        /// <param name="currentAssembly">The assembly object model.</param>
        /// <param name="errorReason">Gets set to a description if a problem has occured.</param>
        /// <returns>a text representation of null if an exception was thrown or the input was null.</returns>
        /// <remarks>Exceptions that are silently caught are <see cref="System.InvalidOperationException"/>,
        /// <see cref="System.Xml.XmlException"/>.</remarks>
        public static string TryToString(assembly currentAssembly, out string errorReason)
        {
            string text = null;

            // Stays unchanged on success. A null assembly returns null with this text.
            errorReason = "No manifest found.";
            if (currentAssembly != null)
            {
                try
                {
                    text = AssemblyConverter.ToString(currentAssembly);
                }
                catch (InvalidOperationException e)
                {
                    errorReason = e.Message;
                }
                catch (XmlException e)
                {
                    errorReason = e.Message;
                }
            }
            return text;
        }

        /// <summary>
        /// Reindents manifest text and returns it as a string. Throws XmlException if the text is
        /// not well-formed XML.
        /// </summary>
        public static string FormatManifest(string xmlContents)
        {
            string formatedString = string.Empty;
            MemoryStream mStream = new MemoryStream();
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced in the
            // manifest text.
            xmlDoc.XmlResolver = null;

            // Encoding.Unicode makes the writer emit a UTF-16 byte order mark at the start of the
            // stream. The StreamReader below detects that mark and decodes the text as UTF-16
            // rather than its UTF-8 default.
            XmlTextWriter xmlFormatter = new XmlTextWriter(mStream, Encoding.Unicode);
            xmlFormatter.Formatting = System.Xml.Formatting.Indented;
            xmlDoc.LoadXml(xmlContents);
            xmlDoc.WriteContentTo(xmlFormatter);
            // Moves the writer's buffered output into the memory stream before it is read back.
            xmlFormatter.Flush();

            mStream.Flush();

            // The writer left the position at the end of the stream. Without rewinding, ReadToEnd
            // would return an empty string.
            mStream.Position = 0;

            StreamReader sReader = new StreamReader(mStream);
            // Extract the text from the StreamReader.
            formatedString = sReader.ReadToEnd();
           
            return formatedString;
        }
    }
}
