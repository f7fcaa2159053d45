using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Manifest;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// Retrieves the physical file behind a manifest name
  /// </summary>
  static class AssemblyFinder
  {
    /// <summary>
    /// Find the physical assembly / file for a dependency
    /// </summary>
    /// <param name="dependency">dependency to retrieve assembly for</param>
    /// <param name="assemblyDirectory">directory to search in</param>
    /// <returns>absoulte path to assembly</returns>
    public static string Find(dependency dependency, string assemblyDirectory)
    {
      // Stays null for dependencies that carry a publicKeyToken, so only dependencies without one
      // are ever resolved to a file.
      string file = null;
      string name = dependency.dependentAssembly.assemblyIdentity.name;

      if (null == dependency.dependentAssembly.assemblyIdentity.publicKeyToken)
      {
        file = RetrieveDllFileName(assemblyDirectory, name);
      }

      return file;
    }
    /// <summary>
    /// Find dll in manifest of assembly or by assembly name
    /// </summary>
    /// <param name="assemblyDirectory">assemblies physical directoy</param>
    /// <param name="name">The assembly name</param>
    /// <returns></returns>
    private static string RetrieveDllFileName(string assemblyDirectory, string name)
    {
      string fileName = null;
      // A manifest named after the dependency takes precedence over a plain dll, e.g. name 'foo'
      // looks for '<dir>\foo.manifest' first and only then '<dir>\foo.dll'.
      string filePath = Path.Combine(assemblyDirectory, name + ".manifest");
      FileInfo file = new FileInfo(filePath);
      if (file.Exists)
      {
        //
        // open manifiest and search for dll with/wihout path
        //
        assembly manifest = AssemblyConverter.FromFile(file.FullName);
        if ((null != manifest) && (null != manifest.file))
        {
          foreach (Microsoft.Manifest.file field in manifest.file)
          {
            string path = Path.Combine(assemblyDirectory, field.name);
            // Avoid <file> with <hash>, extract it
            Regex regex = new Regex(@"\.dll\\\d+$");
            // A path ending in '.dll\<digits>' is cut back to the dll, e.g. '<dir>\foo.dll\1'
            // becomes '<dir>\foo.dll'.
            if (regex.IsMatch(path))
            {
              int pos = path.LastIndexOf("\\");
              path = path.Substring(0, pos);
            }

            FileInfo fileCheck = new FileInfo(path);
            // Only existing files with a .dll extension (any case) count; if several entries
            // match, the last one in the manifest wins.
            if (fileCheck.Exists && (".DLL" == fileCheck.Extension.ToUpper()))
            {
              fileName = path;
            }
          }
        }
      }
      else
      {
        //
        // if there is not even a manifest, try to open the dll itself
        //
        fileName = Path.Combine(assemblyDirectory, name + ".dll");
        FileInfo fileCheck = new FileInfo(fileName);
        // Null means nothing was found under either name.
        if (!fileCheck.Exists)
          fileName = null;
      }
      return fileName;
    }
  }
}
