using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace torneTec.Regfree.Utilities
{
    /// <summary>
    /// Enumerator for binary resources within given file.
    /// </summary>
    internal class RessourceEnumerator
    {
        /// <summary>
        /// Binary ressource of assembly
        /// </summary>
        private List<Ressource> resources = new List<Ressource>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RessourceEnumerator"/> class.
        /// </summary>
        /// <param name="dllName">Name of executable/dll to open for ressource enumeration.</param>
        // ------------------------------------------------------------------------
        public RessourceEnumerator(string dllName)
        {
            this.DllName = dllName;

            // Enumeration runs inside the constructor, so a file that cannot be loaded makes the
            // constructor throw Win32Exception.
            this.ReadResources();
        }

        /// <summary>
        /// Gets name of executable/dll to open for ressource enumeration.
        /// </summary>
        /// <value>Name of executable/dll.</value>
        // ------------------------------------------------------------------------
        public string DllName { get; private set; }

        /// <summary>
        /// Gets collected ressource information from PE module.
        /// </summary>
        /// <value>The resources.</value>
        // ------------------------------------------------------------------------
        public Ressource[] Resources
        {
            get
            {
                // Returns a copy, so callers cannot change the collected list.
                return this.resources.ToArray();
            }
        }

        /// <summary>
        /// Callback for ressource type enumeration
        /// </summary>
        /// <param name="moduleHandle">Handle to module where resource is within.</param>
        /// <param name="resourceType">Ressource type.</param>
        /// <param name="additionalParam">Pointer to additional data.</param>
        /// <returns>If this function succeeds, it must return true. If the function fails, it must return false.</returns>
        private static bool ResourceTypeCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr additionalParam)
        {
            // Each type enumerates its names and each name its languages, passing the same lParam
            // down. A false result from a nested enumeration stops the outer one.
            return NativeMethods.EnumResourceNames(moduleHandle, resourceType, ResourceNameCallBack, additionalParam);
        }

        /// <summary>
        /// Callback for resource names enumeration.
        /// </summary>
        /// <param name="moduleHandle">Handle to module where resource is within.</param>
        /// <param name="resourceType">Ressource type.</param>
        /// <param name="resourceName">Ressource name.</param>
        /// <param name="additionalParam">Pointer to additional data.</param>
        /// <returns>If this function succeeds, it must return true. If the function fails, it must return false.</returns>
        private static bool ResourceNameCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr resourceName, IntPtr additionalParam)
        {
            return NativeMethods.EnumResourceLanguages(moduleHandle, resourceType, resourceName, ResourceLanguageCallBack, additionalParam);
        }

        /// <summary>
        /// Callback for resource languages enumeration.
        /// </summary>
        /// <param name="moduleHandle">Handle to module where resource is within.</param>
        /// <param name="resourceType">Ressource type.</param>
        /// <param name="resourceName">Ressource name.</param>
        /// <param name="languageId">Language that is enumerated</param>
        /// <param name="additionalParam">Pointer to additional data.</param>
        /// <returns>If this function succeeds, it must return true. If the function fails, it must return false.</returns>
        private static bool ResourceLanguageCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr resourceName, ushort languageId, IntPtr additionalParam)
        {
            // lParam carries the GCHandle from ReadResources. It is valid only until that method
            // frees it after the enumeration.
            GCHandle handle = (GCHandle)additionalParam;
            List<Ressource> myRessources = (List<Ressource>)handle.Target;

            // Castil is only for 32 Bit platforms valid (smallest common denominator, because long is Int32 on 32 Bit to and can only be casted to 64 Bit)
            string name = "Not defined";
            if (NativeMethods.IsIntResource(resourceName))
            {
                name = ((int)resourceName).ToString();
            }
            else
            {
                name = Marshal.PtrToStringAuto(resourceName);
            }

            // Type of resource evaluation
            string type = "Not defined";
            if (NativeMethods.IsIntResource(resourceType))
            {
                // Integer types without a ResourceType member print as their number, e.g.
                // RT_MANIFEST (24) gives "24".
                type = ((NativeMethods.ResourceType)(int)resourceType).ToString();
            }
            else
            {
                type = Marshal.PtrToStringAuto(resourceType);
            }

            myRessources.Add(new Ressource() { Name = name, RessourceType = type, Language = languageId });
            // Always continues, so every language of every resource is collected.
            return true;
        }

        /// <summary>
        /// Trigger enumerating and collecting ressource within the given PE module.
        /// </summary>
        // ------------------------------------------------------------------------
        private void ReadResources()
        {
            IntPtr peHandle = IntPtr.Zero;

            // 1. Load W32 PE executable
            peHandle = NativeMethods.LoadLibraryEx(this.DllName, IntPtr.Zero, NativeMethods.LOAD_LIBRARY_AS_DATAFILE);
            NativeMethods.HandleResourceResult(peHandle);

            // The handle keeps the list reachable for the native callbacks. It is freed in
            // finally, after the module.
            GCHandle handle = GCHandle.Alloc(this.resources);

            try
            {
                // The result is not checked, so a failed enumeration leaves whatever was collected
                // so far.
                NativeMethods.EnumResourceTypes(peHandle, ResourceTypeCallBack, (IntPtr)handle);
            }
            finally
            {
                NativeMethods.FreeLibrary(peHandle);
                handle.Free();
            }
        }
    }
}
