/*
 * Lists every resource of a Win32 module as type, name and language entries. The constructor
 * stores the path, loads the module as a data file and walks its resources through three nested
 * enumerations: the type callback enumerates names, and the name callback enumerates languages.
 * The list travels down this chain as a GCHandle cast to IntPtr, so the static callbacks can reach
 * it, and the language callback appends one entry per resource.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Description of ressource for ressource enumeration.
    /// </summary>
    internal struct Ressource
    {
        /// <summary>
        /// Gets or sets type of ressource type to enumerate.
        /// </summary>
        public string RessourceType { get; set; }

        /// <summary>
        /// Gets or sets name of ressource type to enumerate.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets langauge of ressource type to enumerate.
        /// </summary>
        public uint Language { get; set; }
    }

    class RessourceEnumerator
    {
        private const uint LoadLibraryAsDatafile = 0x00000002;

        /// <summary>
        /// Filled only during construction; Resources returns a new array on each call, so callers
        /// cannot change this list.
        /// </summary>
        List<Ressource> resources = new List<Ressource>();

        public RessourceEnumerator(string dllName)
        {
            this.DllName = dllName;
            this.ReadResources();
        }

        public string DllName { get; private set; }

        public Ressource[] Resources
        {
            get
            {
                return this.resources.ToArray();
            }
        }

        private static bool ResourceTypeCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr additionalParam)
        {
            return NativeMethods.EnumResourceNames(moduleHandle, resourceType, ResourceNameCallBack, additionalParam);
        }

        private static bool ResourceNameCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr resourceName, IntPtr additionalParam)
        {
            return NativeMethods.EnumResourceLanguages(moduleHandle, resourceType, resourceName, ResourceLanguageCallBack, additionalParam);
        }

        private static bool ResourceLanguageCallBack(IntPtr moduleHandle, IntPtr resourceType, IntPtr resourceName, ushort languageId, IntPtr additionalParam)
        {
            // additionalParam is the handle allocated in ReadResources, and casting it back
            // recovers the list it refers to.
            GCHandle handle = (GCHandle)additionalParam;

            List<Ressource> resources = (List<Ressource>)handle.Target;

            String name = "Not defined";

            // Integer IDs arrive as pointer values: a numeric name becomes its decimal text, so 1
            // gives "1", while a numeric type becomes the name of its NativeMethods.ResourceType
            // member.
            if (NativeMethods.IsIntResource(resourceName))
            {
                name = ((int)resourceName).ToString();
            }
            else
            {
                name = Marshal.PtrToStringAuto(resourceName);
            }

            String type = "Not defined";

            if (NativeMethods.IsIntResource(resourceType))
            {
                type = ((NativeMethods.ResourceType)(int)resourceType).ToString();
            }
            else
            {
                type = Marshal.PtrToStringAuto(resourceType);
            }

            resources.Add(new Ressource() { Name = name, RessourceType = type, Language = languageId });

            // Returning true lets the native enumeration continue with the next language.
            return true;
        }

        private void ReadResources()
        {
            IntPtr libraryHandle = NativeMethods.LoadLibraryEx(this.DllName, IntPtr.Zero, LoadLibraryAsDatafile);
            NativeMethods.HandleResourceResult(libraryHandle);

            GCHandle handle = GCHandle.Alloc(this.resources);

            try
            {
                NativeMethods.EnumResourceTypes(libraryHandle, ResourceTypeCallBack, (IntPtr)handle);

            }
            finally
            {
                // Runs even if enumeration throws, so the module is unloaded and the GCHandle
                // freed; the handle must stay allocated until EnumResourceTypes returns.
                NativeMethods.FreeLibrary(libraryHandle);
                handle.Free();
            }
        }
    }
}
