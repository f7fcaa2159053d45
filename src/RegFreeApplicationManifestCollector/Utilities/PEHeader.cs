using System;
using System.IO;
using System.Reflection.PortableExecutable;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// The size and flags of the CLI header (IMAGE_COR20_HEADER) of a file.
    /// </summary>
    struct ClrHeaderInfo
    {
        /// <summary>
        /// Size of the CLI header, 0 where the file has none.
        /// </summary>
        public uint cb;

        /// <summary>
        /// Runtime flags, e.g. IL only, strong name signed.
        /// </summary>
        public CorFlags Flags;
    }

    /// <summary>
    /// Reads the PE headers (PE32 and PE32+) of a file.
    /// </summary>
    class PEHeader : IDisposable
    {
        private readonly PEReader reader;

        /// <summary>
        /// Reads the headers of the file.
        /// </summary>
        /// <param name="fileName">The file to read.</param>
        public PEHeader(string fileName)
        {
            // PEReader takes over the stream and closes it in Dispose. File.OpenRead is outside
            // the try, so a missing or locked file throws from the constructor instead of leaving
            // IsValid false.
            this.reader = new PEReader(File.OpenRead(fileName));
            try
            {
                PEHeaders headers = this.reader.PEHeaders;
                // Files without a CLI header keep the default ClrHeader, whose cb of 0 marks them
                // as native.
                if (null != headers.CorHeader)
                {
                    // cb is read as the first 4 bytes at the CLI header offset of the raw image.
                    this.ClrHeader = new ClrHeaderInfo
                    {
                        cb = this.reader.GetEntireImage().GetReader(headers.CorHeaderStartOffset, 4).ReadUInt32(),
                        Flags = headers.CorHeader.Flags
                    };
                }
                this.IsValid = true;
            }
            catch (BadImageFormatException)
            {
                // The reader stays open here as well, so Dispose is still needed when IsValid is
                // false.
                this.IsValid = false;
            }
        }

        /// <summary>
        /// Gets whether the file is a PE image.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets the CLI header of the file.
        /// </summary>
        public ClrHeaderInfo ClrHeader { get; private set; }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            this.reader.Dispose();
        }
    }
}
