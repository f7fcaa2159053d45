using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Tool class to write ressources to a portable executable file.
    /// </summary>
    internal class ResourceSerializer
    {
        #region fields

        /// <summary>
        /// Contains the current language id of a ressource to write back. 
        /// </summary>
        private static int currentLanguageID = NativeMethods.LANGUAGE_ID_INVALID;

        #endregion fields

        /// <summary>
        /// Gets or sets the current language id of a resource to write back.
        /// </summary>
        /// <value>The current language id of a resource to write back.</value>
        // ------------------------------------------------------------------------
        public static int CurrentLanguageID
        {
            // The value is static and shared by every write. It is set by
            // HandleResourceLanguageCallBack during WriteRessource and never reset here, so a
            // language detected for one file is reused by later writes until it is reassigned.
            get
            {
                return currentLanguageID;
            }

            set
            {
                currentLanguageID = value;
            }
        }

        #region static write methods

        #region write methods without detecting existing localized ressources

        /// <summary>
        /// Write the given ressource (byte array) to the given file (adress PE executable) with the given resource arguments.
        /// </summary>
        /// <param name="fileName">File name of file (PE executable) where ressource should be written to.</param>
        /// <param name="resource">Ressource to write back.</param>
        /// <param name="resourceId">Resource id of resource to add.</param>
        /// <param name="ressourceType">Resource type of resource to add.</param>
        // ------------------------------------------------------------------------
        public static void WriteRessource(string fileName, byte[] resource, uint resourceId, uint ressourceType)
        {
            WriteRessource(fileName, resource, new System.IntPtr(resourceId), new System.IntPtr(ressourceType));
        }

        /// <summary>
        /// Write the given ressource (byte array) to the given file (adress PE executable) with the given resource arguments.
        /// </summary>
        /// <param name="fileName">File name of file (PE executable) where ressource should be written to.</param>
        /// <param name="resource">Ressource to write back.</param>
        /// <param name="resourceId">Resource id of resource to add.</param>
        /// <param name="ressourceType">Resource type of resource to add.</param>
        // ------------------------------------------------------------------------
        public static void WriteRessource(string fileName, byte[] resource, uint resourceId, string ressourceType)
        {
            IntPtr customResourceType = new IntPtr(0);

            try
            {
                // The custom type is passed as a pointer to a UTF-16 string, matching the Unicode
                // entry points that CharSet.Auto selects. The buffer is freed in finally even when
                // the write throws.
                customResourceType = Marshal.StringToHGlobalUni(ressourceType);
                WriteRessource(fileName, resource, (IntPtr)resourceId, customResourceType);
            }
            finally
            {
                if (customResourceType != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(customResourceType);
                }
            }
        }

        /// <summary>
        /// Write the given ressource (byte array) to the given file (adress PE executable) with the given resource arguments.
        /// </summary>
        /// <param name="fileName">File name of file (PE executable) where ressource should be written to.</param>
        /// <param name="resource">Ressource to write back.</param>
        /// <param name="resourceIdPtr">Resource id of resource to add.</param>
        /// <param name="ressourceTypePtr">Resource type of resource to add.</param>
        // ------------------------------------------------------------------------
        public static void WriteRessource(string fileName, byte[] resource, IntPtr resourceIdPtr, IntPtr ressourceTypePtr)
        {
            IntPtr peHandle = IntPtr.Zero;

            try
            {
                bool result;
                IntPtr resInfo = IntPtr.Zero;
                // The read-only flag is cleared before anything else so the update can open the
                // file, and it stays cleared afterwards.
                MakeWriteable(fileName);
                DateTime lastWrite = File.GetLastWriteTime(fileName);

                // 1. Load W32 PE executable
                peHandle = NativeMethods.LoadLibraryEx(fileName, IntPtr.Zero, NativeMethods.LOAD_LIBRARY_AS_DATAFILE);
                NativeMethods.HandleResourceResult(peHandle);

                // Detect given language as ressource to use the correct language to update - ressources could be also available for other languages
                try
                {
                    // A non-zero result means the resource already exists. Only then is its
                    // language looked up and the old copy deleted.
                    resInfo = NativeMethods.FindResource(peHandle, resourceIdPtr, ressourceTypePtr);

                    if (IntPtr.Zero != resInfo)
                    {
                        // The SUBLANG_DEFAULT marker in lParam makes the callback store each
                        // enumerated language. Because it keeps returning true, the last language
                        // enumerated is the one kept.
                        result = NativeMethods.EnumResourceLanguages(peHandle, ressourceTypePtr, resourceIdPtr, HandleResourceLanguageCallBack, (IntPtr)NativeMethods.SUBLANG_DEFAULT);
                        NativeMethods.HandleResourceResult(result);
                    }
                }
                finally
                {
                    // The data file module is freed before BeginUpdateResource, so the loader no
                    // longer holds the file when it is opened for update.
                    NativeMethods.FreeLibrary(peHandle);
                }

                // 2. Open Binary for Update
                // > Written ressource will be best found, when using startup language to identify langauge for update/write
                IntPtr ressourceList = IntPtr.Zero;

                // default language is neutal, because invariant might not be available anywhere
                int langId = NativeMethods.MAKELANGID(NativeMethods.LANG_NEUTRAL, NativeMethods.SUBLANG_NEUTRAL);
                // Without a detected language, LANG_NEUTRAL with SUBLANG_NEUTRAL gives language id
                // 0.
                if (currentLanguageID != NativeMethods.LANGUAGE_ID_INVALID)
                {
                    // use default startup language
                    langId = currentLanguageID;
                }

                // The deletion and the write use separate update sessions. The delete is committed
                // first, so a failure in the write below leaves the file without the resource.
                if (IntPtr.Zero != resInfo)
                {
                    // remove existing ressource with previous language id
                    ressourceList = NativeMethods.BeginUpdateResource(fileName, false);
                    NativeMethods.HandleResourceResult(ressourceList);

                    try
                    {
                        // Null data with size 0 removes the entry for this type, name and
                        // language.
                        result = NativeMethods.UpdateResource(ressourceList, ressourceTypePtr, resourceIdPtr, langId, null, 0);
                        NativeMethods.HandleResourceResult(result);
                    }
                    catch (Win32Exception)
                    {
                        // release the update handle without writing, so the file is not left locked
                        NativeMethods.EndUpdateResource(ressourceList, true);
                        throw;
                    }

                    result = NativeMethods.EndUpdateResource(ressourceList, false);
                    NativeMethods.HandleResourceResult(result);
                }

                // provide ressource using startup language
                ressourceList = NativeMethods.BeginUpdateResource(fileName, false);
                NativeMethods.HandleResourceResult(ressourceList);

                try
                {
                    // resource must not be null, because its Length is read here.
                    result = NativeMethods.UpdateResource(ressourceList, ressourceTypePtr, resourceIdPtr, langId, resource, resource.Length);
                    NativeMethods.HandleResourceResult(result);
                }
                catch (Win32Exception)
                {
                    // release the update handle without writing, so the file is not left locked
                    NativeMethods.EndUpdateResource(ressourceList, true);
                    throw;
                }

                result = NativeMethods.EndUpdateResource(ressourceList, false);
                NativeMethods.HandleResourceResult(result);
            }
            catch (Win32Exception ex)
            {
                // Only error 1813, resource type not found, is tolerated; it drops the write
                // without an error. Every other Win32 error is rethrown. An error raised after the
                // delete was committed still leaves the file changed.
                if (ex.NativeErrorCode != NativeMethods.ERROR_RESOURCE_TYPE_NOT_FOUND)
                {
                    throw;
                }

                // manifest not found, ignore all write back, because if there is no manifest, it should also not be written back
            }
        }

        /// <summary>
        /// Removes the read-only flag for a given file (in Folder with not write access...)
        /// </summary>
        /// <param name="fileName">File name of file that have to be made writeable.</param>
        // ------------------------------------------------------------------------
        public static void MakeWriteable(string fileName)
        {
            // Throws if the file does not exist. All other attributes are kept.
            FileAttributes fileAttributes = File.GetAttributes(fileName);
            if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(fileName, fileAttributes & ~FileAttributes.ReadOnly);
            }
        }

        #endregion write methods without detecting existing localized ressources

        #endregion static write methods

        #region static read methods

        /// <summary>
        /// Reads the specified resource from a specific file.
        /// </summary>
        /// <param name="fileName">The file to read the resource from.</param>
        /// <param name="resourceId">The resource id to read.</param>
        /// <param name="ressourceType">The resource type to read.</param>
        /// <returns>Byte array of the read ressource.</returns>
        // ------------------------------------------------------------------------
        public static byte[] ReadResource(string fileName, uint resourceId, string ressourceType)
        {
            byte[] resultResource = null;
            IntPtr customResourceType = new IntPtr(0);

            try
            {
                // Uses the same UTF-16 marshalling as WriteRessource. The buffer lives only for
                // the duration of the read.
                customResourceType = Marshal.StringToHGlobalUni(ressourceType);
                resultResource = ReadResource(fileName, (IntPtr)resourceId, customResourceType);
            }
            finally
            {
                if (customResourceType != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(customResourceType);
                }
            }

            return resultResource;
        }

        /// <summary>
        /// Reads the specified resource from a specific file.
        /// </summary>
        /// <param name="fileName">The file to read the resource from.</param>
        /// <param name="resourceId">The resource id to read.</param>
        /// <param name="ressourceType">The resource type to read.</param>
        /// <returns>Byte array of the read ressource.</returns>
        // ------------------------------------------------------------------------
        public static byte[] ReadResource(string fileName, uint resourceId, uint ressourceType)
        {
            return ReadResource(fileName, (IntPtr)resourceId, (IntPtr)ressourceType);
        }

        /// <summary>
        /// Reads the specified resource from a specific file.
        /// </summary>
        /// <param name="fileName">The file to read the resource from.</param>
        /// <param name="resourceId">The resource id to read.</param>
        /// <param name="ressourceType">The resource type to read.</param>
        /// <returns>Byte array of the read ressource.</returns>
        // ------------------------------------------------------------------------
        public static byte[] ReadResource(string fileName, IntPtr resourceId, IntPtr ressourceType)
        {
            IntPtr peHandle = IntPtr.Zero;
            byte[] resultResource = null;

            // 1. Load W32 PE executable
            peHandle = NativeMethods.LoadLibraryEx(fileName, IntPtr.Zero, NativeMethods.LOAD_LIBRARY_AS_DATAFILE);
            NativeMethods.HandleResourceResult(peHandle);

            // Use previous enumerated potential startup language to write back current ressources into the same place as they were before if possible.
            // This is important for native Windows Forms libraries, because they do not provide invarient as default language for manifest...
            try
            {
                // Returns null when the resource is missing or has size 0, so callers must handle
                // null.
                IntPtr resInfo = NativeMethods.FindResource(peHandle, resourceId, ressourceType);
                if (IntPtr.Zero != resInfo)
                {
                    int resSize = NativeMethods.SizeofResource(peHandle, resInfo);

                    if (0 < resSize)
                    {
                        IntPtr resData = NativeMethods.LoadResource(peHandle, resInfo);
                        NativeMethods.HandleResourceResult(resData);

                        // The pointer is valid only while the module is loaded, so the bytes are
                        // copied before FreeLibrary runs in finally.
                        IntPtr resDataPtr = NativeMethods.LockResource(resData);
                        NativeMethods.HandleResourceResult(resDataPtr);

                        resultResource = new byte[resSize];
                        Marshal.Copy(resDataPtr, resultResource, 0, resSize);
                    }

                    // There is no need to release ressource handle (it doesn't be locked!)
                }
            }
            finally
            {
                NativeMethods.FreeLibrary(peHandle);
            }

            return resultResource;
        }

        #endregion static read methods

        #region Callback-Functions

        /// <summary>
        /// Will be called if Windows loads a resource - only if interfaced enshured with <see cref="WriteRessource"/>.<para/>
        /// If language is detected, the detected language identifier will be stored in global defined variable.<para/>
        /// Resource will be searched for neutral or invariant language resource, so manifest will be written back to the correct language (invariant
        /// for English any the detected language for native Windows.Forms DLL/EXE.
        /// </summary>
        /// <param name="moduleHandle">Handled to module where ressource was found.</param>
        /// <param name="resourceType">Type of ressource to update/write back.</param>
        /// <param name="name">Name of resource to update/write back.</param>
        /// <param name="languageId">Language id of resource detect.</param>
        /// <param name="additionalParam">Additional parameter for callback.</param>
        /// <returns>True if a language was detected. Else return false</returns>
        // ------------------------------------------------------------------------
        public static bool HandleResourceLanguageCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr name, ushort languageId, IntPtr additionalParam)
        {
            // Only calls carrying the SUBLANG_DEFAULT marker record the language, e.g.
            // MAKELANGID(LANG_ENGLISH, SUBLANG_ENGLISH_US) = 1 << 10 | 9 = 1033. The return stops
            // the enumeration only while no language is stored. That makes EnumResourceLanguages
            // return false and WriteRessource throw.
            if ((IntPtr.Zero != additionalParam) && ((uint)additionalParam == NativeMethods.SUBLANG_DEFAULT))
            {
                // store detected language - might be also default language, if no resource was available or another language
                // store identified language for writing back later on
                currentLanguageID = languageId;
            }

            // continue enumeration as long as a language was detected
            return NativeMethods.LANGUAGE_ID_INVALID != currentLanguageID;
        }

        #endregion Callback-Functions
    }
}
