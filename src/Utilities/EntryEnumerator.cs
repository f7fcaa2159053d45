using System.Collections;
using System.Collections.Generic;

namespace torneTec.Regfree.Utilities {
    /// <summary>
    /// Enumerator class of the EntryEnumerable
    /// <seealso cref="EntryMapping"/>
    /// </summary>
    class EntryEnumerator : IEnumerator<EntryMapping> {

        #region ---- Private class members ----------------------------------------------------------------

        /// <summary>
        /// Must stay a non-readonly field. Dictionary's enumerator is a struct, and a readonly copy
        /// would never advance on MoveNext.
        /// </summary>
        private Dictionary<string, List<string>>.Enumerator enumerator;

        #endregion


        /// <summary>
        /// Constructor with a mapping to enumerate
        /// </summary>
        /// <param name="usedMapping"> Mapping to enumerate</param>
        public EntryEnumerator(Dictionary<string, List<string>> usedMapping) {
            enumerator = usedMapping.GetEnumerator();
        }

        /// <summary>
        /// Member of the <see cref="System.Collections.Generic.IEnumerator{T}"/> Interface.
        /// </summary>
        public EntryMapping Current
        {
            get
            {
                // Before the first MoveNext, or after the end, this yields the default pair, so
                // the mapping gets a null key and value.
                KeyValuePair<string, List<string>> current = enumerator.Current;
                return new EntryMapping(current.Key, current.Value);
            }
        }

        /// <summary>
        /// Member of the <see cref="System.Collections.IEnumerator"/> Interface 
        /// </summary>
        object IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }

        /// <summary>
        /// Moves to the next entry
        /// </summary>
        /// <returns>true if next entry is available, otherwise fals</returns>
        public bool MoveNext() {
            // Throws if the dictionary was changed after this enumerator was created.
            return (enumerator.MoveNext());
        }

        /// <summary>
        /// Resets the enumerator. Not implemented
        /// </summary>
        public void Reset() {
        }

        /// <summary>
        /// Disposes the enumerator
        /// </summary>
        public void Dispose() {
            enumerator.Dispose();
        }
    }
}
