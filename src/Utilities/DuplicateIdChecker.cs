/*
 * Groups string items under string ids and finds the ids that received more than one item. Callers
 * feed pairs through Add, which sets a flag as soon as any id holds two items. CheckResult and the
 * enumerator then rebuild the duplicates map from the full mapping, so the map reflects every Add
 * made before the call. Results come out either as formatted text or as EntryMapping values
 * produced by EntryEnumerator over the duplicates map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tornetec.Regfree.Utilities {
    /// <summary>
    /// Pairs one checked value with the items recorded for it. Results builds a new array on each
    /// read, so changing that array does not change the stored list.
    /// </summary>
    class EntryMapping {
        private String checkedValue;
        private List<String> entries;

        public EntryMapping(String newValue, List<String> newEntries) {
            checkedValue = newValue;
            entries = newEntries;
        }

        public String CheckedValue {
            get { return( checkedValue); }
        }

        public String[] Results {
            get { return( entries.ToArray()); }
        }
    }

    class DuplicateIdChecker : IEnumerable<EntryMapping> {
        String name;
        private Dictionary<String, List<String>> idMapping = new Dictionary<string, List<string>>();
        private Dictionary<String, List<String>> duplicatesMapping = new Dictionary<string, List<string>>();
        /// <summary>
        /// Appended after every line of CheckResult and Content. Defaults to a bare newline.
        /// </summary>
        private String lineEnding = "\n";
        private bool hasInconsitency;

        public DuplicateIdChecker(String name) {
            this.name = name;
        }

        public String Name {
            get { return( name); }
        }

        public String LineEnding {
            get { return( lineEnding); }
            set { lineEnding = value;  }
        }

        public bool HasInconsistency {
            get { return hasInconsitency; }
            private set { hasInconsitency = value; }
        }

        /// <summary>
        /// Returns an empty string when no id has two items. Otherwise it refreshes the duplicates
        /// map and lists each duplicated id followed by its items, one per line.
        /// </summary>
        public String CheckResult {
            get {
                if (HasInconsistency) {
                    StringBuilder result = new StringBuilder();

                    CheckDoubleEntries();

                    result.AppendFormat("Duplicates check {0}{1}", name, LineEnding);
                    foreach (var item in duplicatesMapping) {
                        result.AppendFormat("Double definition of '{0}' in{1}", item.Key, LineEnding);
                        foreach (var innerValue in item.Value) {
                            result.AppendFormat("{0}{1}", innerValue, LineEnding);
                        }
                    }

                    return result.ToString();
                }
                else {
                    return String.Empty;
                }
            }
        }

        public String Content {
            get {
                StringBuilder builder = new StringBuilder();

                builder.AppendFormat("All {0}{1}", name, LineEnding);

                // Keys are copied and sorted with the default string comparer, so the listing does
                // not depend on insertion order.
                List<String> keys = new List<String>(idMapping.Keys);
                keys.Sort();
                foreach (var key in keys) {
                    builder.AppendFormat("'{0}': ", key);
                    foreach (var innerValue in idMapping[key]) {
                        // Each item is treated as a path and only its file name is printed, e.g.
                        // C:\App\a.dll prints as a.dll.
                        FileInfo fileInfo = new FileInfo(innerValue);

                        builder.AppendFormat("{0} ", fileInfo.Name);
                    }
                    builder.Append(LineEnding);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Null keys are ignored. Once the flag is set it stays set: Add("x","a") leaves it false,
        /// then Add("x","b") raises the count to 2 and sets it.
        /// </summary>
        public void Add(String key, String item) {
            if(key != null) {
                if (!idMapping.ContainsKey(key))
                    idMapping.Add(key, new List<string>());

                idMapping[key].Add(item);

                if (!HasInconsistency)
                    HasInconsistency = !(idMapping[key].Count == 1);
            }
        }

        #region ---- IEnumerable<EntryMapping> ----

        public IEnumerator<EntryMapping> GetEnumerator() {
            // Rebuilds the duplicates map first. When no duplicate was ever seen the map is left
            // as it was, initially empty.
            CheckDoubleEntries();
            return( new EntryEnumerator(duplicatesMapping));
        }

        #endregion

        #region ---- IEnumerable ----

        IEnumerator IEnumerable.GetEnumerator() {
            return ( GetEnumerator());
        }

        #endregion

        /// <summary>
        /// Runs only after the flag is set and starts from a new dictionary, so ids are not listed
        /// twice across repeated calls. Any id whose count is not one, which after Add means two or
        /// more, is copied with all its items.
        /// </summary>
        private void CheckDoubleEntries() {
            if (HasInconsistency) {
                duplicatesMapping = new Dictionary<string, List<string>>();

                foreach (KeyValuePair<String, List<String>> entry in idMapping) {
                    if (entry.Value.Count != 1) {
                        if (!duplicatesMapping.ContainsKey(entry.Key))
                            duplicatesMapping[entry.Key] = new List<string>();
                        foreach (var item in entry.Value) {
                            duplicatesMapping[entry.Key].Add(item);
                        }
                    }
                }
            }
        }
    }
}
