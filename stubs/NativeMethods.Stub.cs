// Stand-in for the Windows DLLs that NativeMethods.cs imports, for machines that are not Windows:
// kernel32.dll's resource functions (LoadLibraryEx, FreeLibrary, FindResource, LoadResource,
// SizeofResource, LockResource, BeginUpdateResource, UpdateResource, EndUpdateResource and the
// EnumResource* functions) and mscoree.dll's StrongNameSignatureVerificationEx.
// The resources of PE files are read and written with AsmResolver; strong-name signatures are verified
// with System.Reflection.Metadata and System.Security.Cryptography (ECMA-335 II.6.2.1.3; assemblies
// signed with the neutral ECMA key are not verified and give false).
// Compiled only where REGFREE_STUBS is defined (see the project file); on Windows the real DLLs are used.
#if REGFREE_STUBS
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Builder;
using AsmResolver.PE.Win32Resources;

namespace Tornetec.Regfree.Utilities
{
    internal partial class NativeMethods
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_BAD_EXE_FORMAT = 193;
        private const int ERROR_RESOURCE_NAME_NOT_FOUND = 1814;
        private const int ERROR_RESOURCE_LANG_NOT_FOUND = 1815;
        private const int ERROR_RESOURCE_ENUM_USER_STOP = 15106;

        /// <summary>
        /// A PE image opened by LoadLibraryEx or BeginUpdateResource.
        /// </summary>
        private class OpenImage
        {
            public string FileName;
            public PEImage Image;
            public readonly List<IntPtr> Memory = new List<IntPtr>();
        }

        private static readonly Dictionary<IntPtr, OpenImage> openImages = new Dictionary<IntPtr, OpenImage>();
        private static readonly Dictionary<IntPtr, ResourceData> foundResources = new Dictionary<IntPtr, ResourceData>();
        private static readonly Dictionary<IntPtr, string> enumeratedNames = new Dictionary<IntPtr, string>();
        private static long lastHandle = 0x10000;

        internal static IntPtr LoadLibraryEx(string fileName, IntPtr fileHandle, uint flags)
        {
            return Open(fileName);
        }

        internal static void FreeLibrary(IntPtr ptr)
        {
            lock (openImages)
            {
                OpenImage image;
                if (openImages.TryGetValue(ptr, out image))
                {
                    image.Memory.ForEach(Marshal.FreeHGlobal);
                    openImages.Remove(ptr);
                }
            }
        }

        internal static IntPtr FindResource(IntPtr module, IntPtr name, IntPtr resourceType)
        {
            ResourceDirectory names = FindDirectory(Image(module).Resources, resourceType);
            ResourceDirectory languages = FindDirectory(names, name);
            if (null == languages)
            {
                Marshal.SetLastPInvokeError(null == names ? (int)ERROR_RESOURCE_TYPE_NOT_FOUND : ERROR_RESOURCE_NAME_NOT_FOUND);
                return IntPtr.Zero;
            }
            ResourceData data = languages.Entries.OfType<ResourceData>().OrderBy(entry => entry.Id != LANG_NEUTRAL).FirstOrDefault();
            if (null == data)
            {
                Marshal.SetLastPInvokeError(ERROR_RESOURCE_LANG_NOT_FOUND);
                return IntPtr.Zero;
            }
            return NewHandle(foundResources, data);
        }

        internal static IntPtr LoadResource(IntPtr module, IntPtr resInfo)
        {
            byte[] contents = Contents(resInfo);
            IntPtr memory = Marshal.AllocHGlobal(Math.Max(1, contents.Length));
            Marshal.Copy(contents, 0, memory, contents.Length);
            lock (openImages)
            {
                Opened(module).Memory.Add(memory);
            }
            return memory;
        }

        internal static int SizeofResource(IntPtr module, IntPtr resInfo)
        {
            return Contents(resInfo).Length;
        }

        internal static IntPtr LockResource(IntPtr resData)
        {
            return resData;
        }

        internal static IntPtr BeginUpdateResource(string fileName, bool deleteExistingResource)
        {
            IntPtr update = Open(fileName);
            if (IntPtr.Zero != update && deleteExistingResource)
            {
                Image(update).Resources = null;
            }
            return update;
        }

        internal static bool UpdateResource(IntPtr update, IntPtr ressourceType, IntPtr name, int language, Byte[] data, int dataBytes)
        {
            PEImage image = Image(update);
            if (null == image.Resources)
            {
                image.Resources = new ResourceDirectory(0u);
            }
            ResourceDirectory names = SubDirectory(image.Resources, ressourceType, null != data);
            ResourceDirectory languages = SubDirectory(names, name, null != data);
            if (null == data)
            {
                if (null == languages || !languages.Entries.Any(entry => entry.Id == (uint)language))
                {
                    Marshal.SetLastPInvokeError(ERROR_RESOURCE_LANG_NOT_FOUND);
                    return false;
                }
                languages.RemoveEntry((uint)language);
                if (0 == languages.Entries.Count)
                {
                    names.Entries.Remove(languages);
                }
                if (0 == names.Entries.Count)
                {
                    image.Resources.Entries.Remove(names);
                }
                return true;
            }
            languages.InsertOrReplaceEntry(new ResourceData((uint)language, new DataSegment(data.Take(dataBytes).ToArray())));
            return true;
        }

        internal static bool EndUpdateResource(IntPtr update, bool discard)
        {
            OpenImage image = Opened(update);
            try
            {
                if (!discard)
                {
                    image.Image.ToPEFile(new TemplatedPEFileBuilder()).Write(image.FileName);
                }
                return true;
            }
            finally
            {
                FreeLibrary(update);
            }
        }

        internal static bool EnumResourceTypes(IntPtr moduleHandle, EnumResTypeDelegate lpEnumFunc, IntPtr lParam)
        {
            return Enumerate(Image(moduleHandle).Resources, (int)ERROR_RESOURCE_TYPE_NOT_FOUND, type => lpEnumFunc(moduleHandle, type, lParam));
        }

        internal static bool EnumResourceNames(IntPtr moduleHandle, IntPtr ressourceType, EnumResNameDelegate enumFunc, IntPtr param)
        {
            return Enumerate(FindDirectory(Image(moduleHandle).Resources, ressourceType), (int)ERROR_RESOURCE_TYPE_NOT_FOUND,
                name => enumFunc(moduleHandle, ressourceType, name, param));
        }

        internal static bool EnumResourceLanguages(IntPtr moduleHandle, IntPtr ressourceType, IntPtr resourceName, EnumResLangDelegate enumFunc, IntPtr param)
        {
            ResourceDirectory names = FindDirectory(Image(moduleHandle).Resources, ressourceType);
            return Enumerate(FindDirectory(names, resourceName), null == names ? (int)ERROR_RESOURCE_TYPE_NOT_FOUND : ERROR_RESOURCE_NAME_NOT_FOUND,
                language => enumFunc(moduleHandle, ressourceType, resourceName, (ushort)language, param));
        }

        internal static bool StrongNameSignatureVerificationEx(string wszFilePath, bool fForceVerification, ref bool pfWasVerified)
        {
            pfWasVerified = false;
            try
            {
                byte[] file = File.ReadAllBytes(wszFilePath);
                using (PEReader reader = new PEReader(new MemoryStream(file)))
                {
                    PEHeaders headers = reader.PEHeaders;
                    DirectoryEntry signature = null == headers.CorHeader ? default(DirectoryEntry) : headers.CorHeader.StrongNameSignatureDirectory;
                    if (0 == signature.Size || !reader.HasMetadata)
                    {
                        return false;
                    }
                    MetadataReader metadata = reader.GetMetadataReader();
                    byte[] publicKey = metadata.GetBlobBytes(metadata.GetAssemblyDefinition().PublicKey);
                    // PublicKeyBlob: SigAlgID, HashAlgID, cbPublicKey, then BLOBHEADER (8), RSAPUBKEY (12) and the modulus
                    if (publicKey.Length < 32 || BitConverter.ToUInt32(publicKey, 20) != 0x31415352)
                    {
                        return false;
                    }
                    int modulusLength = BitConverter.ToInt32(publicKey, 24) / 8;
                    RSAParameters key = new RSAParameters
                    {
                        Exponent = BitConverter.GetBytes(BitConverter.ToUInt32(publicKey, 28)).Reverse().SkipWhile(b => 0 == b).ToArray(),
                        Modulus = publicKey.Skip(32).Take(modulusLength).Reverse().ToArray()
                    };
                    HashAlgorithmName hashName = BitConverter.ToUInt32(publicKey, 4) switch
                    {
                        0x800c => HashAlgorithmName.SHA256,
                        0x800d => HashAlgorithmName.SHA384,
                        0x800e => HashAlgorithmName.SHA512,
                        _ => HashAlgorithmName.SHA1
                    };
                    int signatureOffset;
                    headers.TryGetDirectoryOffset(signature, out signatureOffset);
                    byte[] signatureBlob = file.Skip(signatureOffset).Take(signature.Size).Reverse().ToArray();

                    // hashed: all headers with the checksum and the certificate table entry zeroed, then the
                    // raw data of every section but the signature blob
                    int optionalHeader = headers.PEHeaderStartOffset;
                    int headersEnd = headers.SectionHeaders.Length * 40 + optionalHeader + headers.CoffHeader.SizeOfOptionalHeader;
                    byte[] hashedHeaders = file.Take(headersEnd).ToArray();
                    Array.Clear(hashedHeaders, optionalHeader + 64, 4);
                    Array.Clear(hashedHeaders, optionalHeader + (headers.PEHeader.Magic == PEMagic.PE32Plus ? 144 : 128), 8);
                    using (IncrementalHash hash = IncrementalHash.CreateHash(hashName))
                    {
                        hash.AppendData(hashedHeaders);
                        foreach (SectionHeader section in headers.SectionHeaders)
                        {
                            int start = section.PointerToRawData;
                            int end = start + section.SizeOfRawData;
                            if (signatureOffset >= start && signatureOffset < end)
                            {
                                hash.AppendData(file, start, signatureOffset - start);
                                start = signatureOffset + signature.Size;
                            }
                            hash.AppendData(file, start, end - start);
                        }
                        using (RSA rsa = RSA.Create(key))
                        {
                            pfWasVerified = rsa.VerifyHash(hash.GetHashAndReset(), signatureBlob, hashName, RSASignaturePadding.Pkcs1);
                        }
                    }
                }
            }
            catch (Exception eThrown) when (eThrown is IOException || eThrown is BadImageFormatException || eThrown is CryptographicException || eThrown is UnauthorizedAccessException || eThrown is InvalidOperationException)
            {
                pfWasVerified = false;
            }
            return pfWasVerified;
        }

        private static IntPtr Open(string fileName)
        {
            if (!File.Exists(fileName))
            {
                Marshal.SetLastPInvokeError(ERROR_FILE_NOT_FOUND);
                return IntPtr.Zero;
            }
            OpenImage image = new OpenImage { FileName = fileName };
            try
            {
                image.Image = PEImage.FromBytes(File.ReadAllBytes(fileName), new PEReaderParameters());
            }
            catch (BadImageFormatException)
            {
                Marshal.SetLastPInvokeError(ERROR_BAD_EXE_FORMAT);
                return IntPtr.Zero;
            }
            return NewHandle(openImages, image);
        }

        private static IntPtr NewHandle<T>(Dictionary<IntPtr, T> handles, T value)
        {
            lock (openImages)
            {
                IntPtr handle = new IntPtr(++lastHandle);
                handles[handle] = value;
                return handle;
            }
        }

        private static OpenImage Opened(IntPtr handle)
        {
            lock (openImages)
            {
                OpenImage image;
                if (!openImages.TryGetValue(handle, out image))
                {
                    Marshal.SetLastPInvokeError(ERROR_INVALID_HANDLE);
                    throw new System.ComponentModel.Win32Exception(ERROR_INVALID_HANDLE);
                }
                return image;
            }
        }

        private static PEImage Image(IntPtr handle)
        {
            return Opened(handle).Image;
        }

        private static byte[] Contents(IntPtr resInfo)
        {
            lock (openImages)
            {
                return foundResources[resInfo].CreateReader().ReadToEnd();
            }
        }

        /// <summary>
        /// The sub directory of an integer id, or of a UTF-16 name as the callers allocate it.
        /// </summary>
        private static ResourceDirectory FindDirectory(ResourceDirectory directory, IntPtr idOrName)
        {
            if (null == directory)
            {
                return null;
            }
            if (IsIntResource(idOrName))
            {
                return directory.Entries.OfType<ResourceDirectory>().FirstOrDefault(entry => null == entry.Name && entry.Id == (uint)idOrName);
            }
            string name = NameOf(idOrName);
            return directory.Entries.OfType<ResourceDirectory>().FirstOrDefault(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The name behind a pointer that is no integer id: a name being enumerated, or a UTF-16 name as the callers allocate it.
        /// </summary>
        private static string NameOf(IntPtr name)
        {
            lock (openImages)
            {
                string enumerated;
                return enumeratedNames.TryGetValue(name, out enumerated) ? enumerated : Marshal.PtrToStringUni(name);
            }
        }

        private static ResourceDirectory SubDirectory(ResourceDirectory directory, IntPtr idOrName, bool create)
        {
            ResourceDirectory found = FindDirectory(directory, idOrName);
            if (null == found && create)
            {
                found = IsIntResource(idOrName) ? new ResourceDirectory((uint)idOrName) : new ResourceDirectory(NameOf(idOrName));
                directory.InsertOrReplaceEntry(found);
            }
            return found;
        }

        /// <summary>
        /// Calls back once an entry: integer ids as integer pointers, names as strings for Marshal.PtrToStringAuto.
        /// </summary>
        private static bool Enumerate(ResourceDirectory directory, int notFoundError, Func<IntPtr, bool> callBack)
        {
            if (null == directory)
            {
                Marshal.SetLastPInvokeError(notFoundError);
                return false;
            }
            foreach (IResourceEntry entry in directory.Entries.ToList())
            {
                IntPtr idOrName = null == entry.Name ? new IntPtr(entry.Id) : Marshal.StringToHGlobalAuto(entry.Name);
                if (null != entry.Name)
                {
                    lock (openImages)
                    {
                        enumeratedNames[idOrName] = entry.Name;
                    }
                }
                try
                {
                    if (!callBack(idOrName))
                    {
                        Marshal.SetLastPInvokeError(ERROR_RESOURCE_ENUM_USER_STOP);
                        return false;
                    }
                }
                finally
                {
                    if (null != entry.Name)
                    {
                        lock (openImages)
                        {
                            enumeratedNames.Remove(idOrName);
                        }
                        Marshal.FreeHGlobal(idOrName);
                    }
                }
            }
            return true;
        }
    }
}
#endif
