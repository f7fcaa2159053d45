using System.Collections.Generic;
using Microsoft.Manifest;


namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// Implements IEqualityComparer to create of dependecy being
  /// defined uniquely by name, architecture, version, token, type, language
  /// </summary>
  class DependencyComparer : IEqualityComparer<dependency>
  {
    #region IEqualityComparer<dependency> Members
    /// <summary>
    /// Check if two dependencies are equal
    /// </summary>
    /// <param name="x">First dependency</param>
    /// <param name="y">Second dependency</param>
    /// <returns>True if both are equal</returns>
    public bool Equals(dependency x, dependency y)
    {
      string a = this.GetIdentity(x);
      string b = this.GetIdentity(y);
      // Compares the joined identity strings case-sensitively using the current culture; two
      // dependencies without identity both yield null and count as equal.
      return 0 == string.Compare(a, b);
    }

    /// <summary>
    /// Calculate hash of dependency
    /// </summary>
    /// <param name="obj">Dependency to hashed</param>
    /// <returns>Hash of dependency</returns>
    public int GetHashCode(dependency obj)
    {
      // A null identity hashes to 0, consistent with Equals treating two null identities as equal.
      return this.GetIdentity(obj)?.GetHashCode() ?? 0;
    }
    /// <summary>
    /// Creates an instance of Dependency comparer
    /// </summary>
    public DependencyComparer() {}
    #endregion
    /// <summary>
    /// Build concatinated string out of assembly identity
    /// </summary>
    /// <param name="dependency">The dependency</param>
    /// <returns>Conncatinated identity</returns>
    private string GetIdentity(dependency dependency)
    {
      string id = null;
      if ((null != dependency) && (null != dependency.dependentAssembly))
      {
        if (null != dependency.dependentAssembly.assemblyIdentity)
        {
          assemblyIdentity identity = dependency.dependentAssembly.assemblyIdentity;
          id = string.Format("{0};{1};{2};{3};{4};{5}",
              identity.name, identity.processorArchitecture, identity.version,
              identity.publicKeyToken, identity.type, identity.language);
        }
      }
      return id;
    }
  }
}
