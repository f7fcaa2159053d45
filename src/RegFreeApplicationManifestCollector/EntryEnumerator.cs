using System;
using System.Collections;
using System.Collections.Generic;

namespace Tornetec.Regfree.Utilities
{
  /// <summary>
  /// An enumerator to return an <see cref="EntryMapping"/> object,
  /// matching to key of a dictionary
  /// </summary>
  /// <remarks>
  /// As this class implements the IEnumerator
  /// generics interface and, it is feasable to use LINQ
  /// </remarks>
  class EntryEnumerator : IEnumerator<EntryMapping>
  {
    /// <summary>
    /// To store the enumerator
    /// </summary>
    private Dictionary<string, List<string>>.Enumerator enumerator;

    /// <summary>
    /// Create an instance with the
    /// matching dictionary
    /// </summary>
    /// <param name="usedMapping">the mapping to enumerate</param>
    public EntryEnumerator(Dictionary<string, List<string>> usedMapping)
    {
      // Dictionary.Enumerator is a struct and must stay in this mutable field; MoveNext on a copy,
      // e.g. through a readonly field, would never advance. Reset does nothing, so iterating again
      // needs a new instance.
      this.enumerator = usedMapping.GetEnumerator();
    }

    #region IEnumerator<EntryMapping> Members

    /// <summary>
    /// Retrieves the current <see cref="EntryMapping"/>
    /// </summary>
    public EntryMapping Current
    {
      get
      {
        KeyValuePair<string, List<string>> keyValuePair = this.enumerator.Current;
        // Builds a new EntryMapping on every access to Current.
        return new EntryMapping(keyValuePair.Key, keyValuePair.Value);
      }
    }

    #endregion

    #region IEnumerator Members
    /// <summary>
    /// See IEnumerator
    /// </summary>
    object IEnumerator.Current
    {
      get
      {
        return this.Current;
      }
    }
    /// <summary>
    /// See IEnumerator
    /// </summary>
    public bool MoveNext()
    {
      // Throws InvalidOperationException once the dictionary was modified after this enumerator
      // was created.
      return this.enumerator.MoveNext();
    }
    /// <summary>
    /// See IEnumerator
    /// </summary>
    public void Reset()
    {
      //Currently not implemented
    }
    #endregion

    #region IDisposable Members
    /// <summary>
    /// Cleanup of the enumerator
    /// </summary>
    public void Dispose()
    {
      this.enumerator.Dispose();
    }
    #endregion
  }
}
