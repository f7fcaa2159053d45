using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Holding native functions for resource modification.
    /// </summary>
    internal partial class NativeMethods
    {
        #region Native methods constants as defined in Winbase.h, LibLoaderAPI.h and kernel32.dll

        internal const uint RT_MANIFEST = 24;

        /// <summary>
        /// Flag is used with LoadLibrary which opens a file without the DLL initialization. That file could be used to enumerate resources.
        /// </summary>
        internal const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;

        /// <summary>
        /// Winerror 1813 => error for no manifest resource found
        /// </summary>
        internal const uint ERROR_RESOURCE_TYPE_NOT_FOUND = 1813;

        /// <summary>
        /// Gets custom type for original manifest for the case that a manifest
        /// was already available.
        /// </summary>
        internal const string RT_ORIGINAL_MANIFEST_CUSTOM = "RT_ORIGINAL_MANIFEST_CUSTOM";

        /// <summary>
        /// Resource id constant for application manifests.
        /// </summary>
        internal const uint RESOURCE_ID_APPLICATION_MANIFEST = 1;

        /// <summary>
        /// Resource id constant for assembly manifests.
        /// </summary>
        internal const uint RESOURCE_ID_ASSEMBLY_MANIFEST = 2;

        /// <summary>
        /// This is not a defined constant, but required for additional language handling.
        /// </summary>
        internal const int LANGUAGE_ID_INVALID = -1;

        /// <summary>
        /// Default error code if a callback function will let the enumeration fail without
        /// providing the error code himself.
        /// </summary>
        internal const int DEFAULT_CALLBACK_ERROR_CODE = 1;

        /// <summary>
        /// Maximum length of a file or directory name (with full path)
        /// </summary>
        internal const int MAX_PATH = 260;

        /// <summary>
        /// Flag used when combining two path names (relative path)
        /// </summary>
        internal const int FILE_ATTRIBUTE_DIRECTORY = 0x0010;

        /// <summary>
        /// Flag used when combining two path names (relative path)
        /// </summary>
        internal const int FILE_ATTRIBUTE_NORMAL = 0x0080;

        /// <summary>
        /// Language constant for default constant (might be German or any other language, dependent on actual system)
        /// </summary>
        internal const int LANG_NEUTRAL = 0x00;

        /// <summary>
        /// Language constant for invariant language manifest (might be English or any other language, dependent on actual system)
        /// </summary>
        internal const int LANG_INVARIANT = 0x7F;

        /// <summary>
        /// Language constant for German.
        /// </summary>
        internal const int LANG_GERMAN = 0x07;

        /// <summary>
        /// Language constant for English.
        /// </summary>
        internal const int LANG_ENGLISH = 0x09;

        /// <summary>
        /// Sublanguage constant for neutral (valid for all languages).
        /// </summary>
        internal const int SUBLANG_NEUTRAL = 0x00;

        /// <summary>
        /// Sublanguage constant for default language. 
        /// </summary>
        internal const int SUBLANG_DEFAULT = 0x01;

        /// <summary>
        /// Sublanguage constant for system default language.
        /// </summary>
        internal const int SUBLANG_SYS_DEFAULT = 0x02;

        /// <summary>
        /// Sublanguage constant for custom default language
        /// </summary>
        internal const int SUBLANG_CUSTOM_DEFAULT = 0x03;

        /// <summary>
        /// Sublanguage constant for custom unspecified language.
        /// </summary>
        internal const int SUBLANG_CUSTOM_UNSPECIFIED = 0x04;

        /// <summary>
        /// Sublanguage constant for UI custom default language.
        /// </summary>
        internal const int SUBLANG_UI_CUSTOM_DEFAULT = 0x05;

        /// <summary>
        /// Sublanguage constant for US english (needed to find manifest created in native dialogs of VS.NET)
        /// </summary>
        internal const int SUBLANG_ENGLISH_US = 0x01;

        /// <summary>
        /// Sublanguage constant for UK english
        /// </summary>
        internal const int SUBLANG_ENGLISH_UK = 0x02;

        /// <summary>
        /// Sublanguage constant for german.
        /// </summary>
        internal const int SUBLANG_GERMAN = 0x01;

        #endregion Native methods constants as defined in Winbase.h, LibLoaderAPI.h and kernel32.dll

        #region native enumerations

        /// <summary>
        /// Describes known resource types for Windows.
        /// </summary>
        internal enum ResourceType
        {
            /// <summary>
            /// Cursor resource
            /// </summary>
            Cursor = 0x01,

            /// <summary>
            /// Bitmap resource
            /// </summary>
            Bitmap = 0x02,

            /// <summary>
            /// Icon resource
            /// </summary>
            Icon = 0x03,

            /// <summary>
            /// Menu resource 
            /// </summary>
            Menu = 0x04,

            /// <summary>
            /// Dialog resource
            /// </summary>
            Dialog = 0x05,

            /// <summary>
            /// String table resource
            /// </summary>
            String = 0x06,

            /// <summary>
            /// Font directory Resource
            /// </summary>
            FontDir = 0x07,

            /// <summary>
            /// Font resource
            /// </summary>
            Font = 0x08,

            /// <summary>
            /// Accelerator table
            /// </summary>
            Accelerator = 0x09,

            /// <summary>
            /// Application-defined resource (raw data)
            /// </summary>
            RcData = 0x0a,

            /// <summary>
            /// Message Table
            /// </summary>
            MessageTable = 0x0b,

            /// <summary>
            /// Cursor group resource
            /// </summary>
            CursorGroup = 0x0c,

            /// <summary>
            /// Icon group resource
            /// </summary>
            IconGroup = 0x0e,

            /// <summary>
            /// Version resource
            /// </summary>
            Version = 0x10,

            /// <summary>
            /// Dialog include
            /// </summary>
            DlgInclude = 0x11,

            /// <summary>
            /// Plug and play resource
            /// </summary>
            PlugPlay = 0x13,

            /// <summary>
            /// VXD resource
            /// </summary>
            Vxd = 0x14,

            /// <summary>
            /// Animated cursor
            /// </summary>
            AniCursor = 0x15,

            /// <summary>
            /// Animated icon
            /// </summary>
            AniIcon = 0x16,
        }

        #endregion native enumerations

        #region native methods defined in kernel32.dll

        /// <summary>
        /// Load Win32 module into current process address space and retrieve the handle as base for reading resources
        /// <para/>
        /// - Convert filename given to corresponding Win32 character set
        /// - Let the compiler compute the exact size of the resulting blockexport
        /// </summary>
        /// <param name="fileName">The filename of the Win32 module.</param>
        /// <returns>Handle to Win32 module</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(
            string fileName);

#if !REGFREE_STUBS
        /// <summary>
        /// Load Win32 module into current process address space and retrieve the handle as base for reading resources
        /// <para/>
        /// - Convert filename given to corresponding Win32 character set
        /// - Let the compiler compute the exact size of the resulting block
        /// </summary>
        /// <param name="fileName">The filename of the Win32 module.</param>
        /// <param name="fileHandle">Unused, must be zero (<c>NULL</c>).</param>
        /// <param name="flags">Specifies the action to be taken when loading the module, e. g. <see cref="LOAD_LIBRARY_AS_DATAFILE"/>.</param>
        /// <returns>
        /// If the function succeeds, the return value is a handle to the module.
        /// <para/>If the function fails, the return value is <c>NULL</c>. To get extended error information, call GetLastError.        /// </returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr LoadLibraryEx(
            string fileName,
            IntPtr fileHandle,
            uint flags);

        /// <summary>
        /// Free usage of a handle for Win32 module.
        /// </summary>
        /// <param name="ptr">The handle of the Win32 module to close.</param>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern void FreeLibrary(IntPtr ptr);

        /// <summary>
        /// Find resource in given module.
        /// <para/>
        /// The function queries the loaded Win32 module for ressources. To be able to get the requested ressource
        /// at least the correct type of ressource, the correct name and the language have to been given.<para/>
        /// Ressource type and names are defined by the Win32 module. They could be defined by this native library if the idetifieres given is an integer smaller then 64K (High Word is zero).
        /// <para/>
        /// Typicaly languages are resources for German (1), English US (2) or UK (3). To get other languages or the default language for the system, the exact LCID of this language have to been used.
        /// </summary>
        /// <param name="module">Handle to module loaded previously, where the function tries to get the ressource.</param>
        /// <param name="name">Name if the resource to get.</param>
        /// <param name="resourceType">Ressource type of the ressource to get.</param>
        /// <returns>If the function succeeds, the return value is a handle to the resource that is to be loaded. If the function fails, the return value is <c>NULL</c>.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr resourceType);

        /// <summary>
        /// Load the resource identified by the handle.
        /// </summary>
        /// <param name="module">Handle to module loaded previously, where the function tries to get the ressource.</param>
        /// <param name="resInfo">Ressource to load identified by handle.</param>
        /// <returns>If the function succeeds, the return value is a handle to the data associated with the resource. If the function fails, the return value is <c>NULL</c></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr LoadResource(IntPtr module, IntPtr resInfo);

        /// <summary>
        /// Retrieve the size of a ressource identified by the given handle. 
        /// </summary>
        /// <param name="module">Handle to module loaded previously, where the function tries to get the ressource.</param>
        /// <param name="resInfo">Ressource to load identified by handle.</param>
        /// <returns>If the function succeeds, the return value is the number of bytes in the resource. If the function fails, the return value is zero. To get extended error information, call GetLastError.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int SizeofResource(IntPtr module, IntPtr resInfo);

        /// <summary>
        /// Retrieves a pointer to the specified resource in memory.
        /// </summary>
        /// <param name="resData">
        /// A handle to the resource to be accessed.
        /// The<see cref="LoadResource"/>(returns) this handle. An application does not have to unlock the resource because it is a non-swappable resource.
        /// </param>
        /// <returns>If the resource has been loaded, then the return value is a pointer to the first byte of the resource.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr LockResource(IntPtr resData);

        /// <summary>
        /// Begin update of the binaries exe/bin/dll/ocx, ...
        /// </summary>
        /// <param name="fileName">Filename to create dynamic ressource list for update of the ressources within the file specified.</param>
        /// <param name="deleteExistingResource">
        /// If this parameter is <c>true</c>, all existing resources are deleted and only resources added using UpdateResource appear in the updated executable image.
        /// <para/>If this parameter is <c>false</c>, all existing resources are left intact so that new resources are added. Existing resources may be replaced by UpdateResource.
        /// </param>
        /// <returns>Dynamic ressource list identified by handle.
        /// If the function fails, the return value is <c>NULL</c></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr BeginUpdateResource(string fileName, bool deleteExistingResource);

        /// <summary>
        /// Write back
        /// </summary>
        /// <param name="update">Handle of the dynamic ressource list </param>
        /// <param name="discard">Should the ressources be disarded instead of written back into the binary.</param>
        /// <returns>Success or not...</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool EndUpdateResource(
            IntPtr update,
            bool discard);

        /// <summary>
        /// Update or insert a binary resource identified by type, name and language.
        /// </summary>
        /// <param name="update">Instance of file ressources to update</param>
        /// <param name="ressourceType">Type of the ressource to update/insert</param>
        /// <param name="name">Name of the ressource to update/insert</param>
        /// <param name="language">Language of the ressource to update/insert</param>
        /// <param name="data">Data blob to update/insert into the ressource dynamic list identified before</param>
        /// <param name="dataBytes">Length of the ressource to update/insert</param>
        /// <returns>True if ressource was successfully updated/inserted into ressource dynamic list. Otherwise false</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool UpdateResource(
            IntPtr update,
            IntPtr ressourceType,
            IntPtr name,
            int language,
            Byte[] data,
            int dataBytes);
#endif

        /// <summary>
        /// Add a relative path with a base path.
        /// </summary>
        /// <param name="path">Reference to result path</param>
        /// <param name="from">Base path</param>
        /// <param name="attrFrom">File attribute of base path</param>
        /// <param name="to">Relative path</param>
        /// <param name="attrTo">File attribute of relative path</param>
        /// <returns>True if path could be combined. Otherwise false.</returns>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int PathRelativePathTo(StringBuilder path, string from, int attrFrom, string to, int attrTo);

        #endregion native methods defined in kernel32.dll

        #region Enumeration methods defined in kernel32.dll

        #region callback delegate declarations

        /// <summary>
        /// Declaration of delegate used for ressource type enumeration functions.
        /// </summary>
        /// <param name="hModule">Handle to module where resource is within.</param>
        /// <param name="lpType">Ressource type.</param>
        /// <param name="lParam">Pointer to additional data.</param>
        /// <returns>If this function succeeds, it must return true. If the function fails, it must return false.</returns>
        internal delegate bool EnumResTypeDelegate(IntPtr hModule, IntPtr lpType, IntPtr lParam);

        /// <summary>
        /// Declaration of delegate used for ressource name enumeration functions.
        /// </summary>
        /// <param name="hModule">Handle to module where resource is within.</param>
        /// <param name="lpType">Ressource type.</param>
        /// <param name="lpName">Ressource name.</param>
        /// <param name="lParam">Pointer to additional data.</param>
        /// <returns>If this function succeeds, it must return true. If the function fails, it must return false.</returns>
        internal delegate bool EnumResNameDelegate(IntPtr hModule, IntPtr lpType, IntPtr lpName, IntPtr lParam);

        /// <summary>
        /// Declaration of delegate used for ressource local enumeration functions.
        /// </summary>
        /// <param name="hModule">Handle to module where resource is within.</param>
        /// <param name="lpType">Ressource type.</param>
        /// <param name="lpName">Ressource name.</param>
        /// <param name="wIDLanguage">Language Id of resource to enumerate.</param>
        /// <param name="lParam">Pointer to additional data.</param>
        /// <returns>If this function succeeds, it must return true. If the function fails, it must return false.</returns>
        internal delegate bool EnumResLangDelegate(IntPtr hModule, IntPtr lpType, IntPtr lpName, ushort wIDLanguage, IntPtr lParam);

        #endregion callback delegate declarations

#if !REGFREE_STUBS
        /// <summary>
        /// Enumerate ressource types of given module .
        /// </summary>
        /// <param name="moduleHandle">Handle to module where resources are within.</param>
        /// <param name="lpEnumFunc">Callback for resource types.</param>
        /// <param name="lParam">Additional data to hand over.</param>
        /// <returns>True if function successfully execute. Otherwise false.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool EnumResourceTypes(
            IntPtr moduleHandle,
            EnumResTypeDelegate lpEnumFunc,
            IntPtr lParam);

        /// <summary>
        /// Enumerate ressource names of given module .
        /// </summary>
        /// <param name="moduleHandle">Handle to module where resources are within.</param>
        /// <param name="ressourceType">Resource type to enumerate.</param>
        /// <param name="enumFunc">Callback for resource names.</param>
        /// <param name="param">Additional data to hand over.</param>
        /// <returns>True if function successfully execute. Otherwise false.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool EnumResourceNames(IntPtr moduleHandle, IntPtr ressourceType, EnumResNameDelegate enumFunc, IntPtr param);

        /// <summary>
        /// Enumerate local ressources of given module.
        /// </summary>
        /// <param name="moduleHandle">Handle to module where resources are within.</param>
        /// <param name="ressourceType">Resource type to enumerate.</param>
        /// <param name="resourceName">Resource name to enumerate.</param>
        /// <param name="enumFunc">Callback for resource local.</param>
        /// <param name="param">Additional data to hand over.</param>
        /// <returns>True if function successfully execute. Otherwise false.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool EnumResourceLanguages(IntPtr moduleHandle, IntPtr ressourceType, IntPtr resourceName, EnumResLangDelegate enumFunc, IntPtr param);
#endif

        #endregion Enumeration methods defined in kernel32.dll

        #region mscoree.dll

#if !REGFREE_STUBS
        /// <summary>
        /// Verifies the strong name signature for the specified strong-named assembly.
        /// </summary>
        /// <param name="wszFilePath">The path to the strong-named assembly.</param> 
        /// <param name="fForceVerification">If true, verification will be performed even if the configuration indicates verification should be skipped.</param> 
        /// <param name="pfWasVerified">If true, the assembly was verified prior to the call.</param>
        /// <returns>Returns true for success or false for failure.</returns>
        // ------------------------------------------------------------------------
        [DllImport("mscoree.dll")]
        internal static extern bool StrongNameSignatureVerificationEx(
          [MarshalAs(UnmanagedType.LPWStr)] string wszFilePath,
          [MarshalAs(UnmanagedType.Bool)] bool fForceVerification,
          [MarshalAs(UnmanagedType.Bool)] ref bool pfWasVerified);
#endif

        #endregion mscoree.dll

        /// <summary>
        /// Check resource to be part of Win32 resource table or integer resource.
        /// </summary>
        /// <param name="Value">Resource to check to be an integer resource.</param>
        /// <returns>True if id resource is integer resource. Otherwise false.</returns>
        internal static bool IsIntResource(IntPtr Value)
        {
            return ((ulong)Value >> 16) == 0;
        }

        #region native helpers

        /// <summary>
        /// Handle resource call back result. If resource is zero (<c>NULL</c>) last error is evaluated and <see cref="Win32Exception"/> is thrown.
        /// </summary>
        /// <param name="hr">Result of resource call back.</param>
        internal static void HandleResourceResult(IntPtr hr)
        {
            if (IntPtr.Zero == hr)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Handle resource call back result. If resource is zero (<c>NULL</c>) last error is evaluated and <see cref="Win32Exception"/> is thrown.
        /// </summary>
        /// <param name="result">Result of resource call back.</param>
        internal static void HandleResourceResult(bool result)
        {
            if (!result)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Create language id out of primary language and sub language.
        /// </summary>
        /// <param name="primary">Primary language code.</param>
        /// <param name="sub">Sub language code.</param>
        /// <returns>Language id consisting of primary and sub language.</returns>
        internal static int MAKELANGID(int primary, int sub)
        {
            return (((UInt16)(sub)) << 10) | (UInt16)(primary);
        }

        /// <summary>
        /// Retrieve Primary language of language id.
        /// </summary>
        /// <param name="lcid">Language id.</param>
        /// <returns>Primary language out of language id.</returns>
        internal static int PRIMARYLANGID(int lcid)
        {
            return ((UInt16)(lcid) & 0x3ff);
        }

        /// <summary>
        /// Retrieve sub language of language id.
        /// </summary>
        /// <param name="lcid">Language id.</param>
        /// <returns>Sub language out of language id.</returns>
        internal static int SUBLANGID(int lcid)
        {
            return ((UInt16)(lcid) >> 10);
        }

        #endregion native helpers
    }
}
