/*
 * Records which names are requested and by whom, and which names are known sources, then reports
 * requested names that have no matching source. AddReference and AddSource fill two maps. The
 * first read of HasInconsistency, CheckResult or the enumerator runs the comparison once and
 * caches the outcome in a nullable flag, filling the missing-mapping map. Output is either aligned
 * text or EntryMapping values over the missing names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Tornetec.Regfree.Utilities {
    class ReferenceChecker : IEnumerable<EntryMapping> {
        private String name;
        private String refrenceName;
        private String referencerName;

        private Dictionary<String, List<String>> refrenceMapping = new Dictionary<string, List<string>>();
        /// <summary>
        /// Only the keys matter; every value is stored as null, so this works as a set of source
        /// names.
        /// </summary>
        private Dictionary<String, Object> sources = new Dictionary<string, object>();
        private Dictionary<String, List<String>> missingMappings = new Dictionary<string, List<string>>();

        private String lineEnding = "\n";

        /// <summary>
        /// Null until the first check runs; after that the stored result is returned without
        /// comparing again.
        /// </summary>
        private Nullable<bool> hasInconsistency;

        /// <summary>
        /// The column headings default to Source and Reference.
        /// </summary>
        public ReferenceChecker(String name) {
            this.name = name;
            this.refrenceName = "Source";
            this.referencerName = "Reference";
        }

        public ReferenceChecker(String name, String refrenceName, String referencerName) {
            Name = name;
            this.refrenceName = refrenceName;
            this.referencerName = referencerName;
        }

        public String Name {
            get {
                return( name);
            }

            private set {
                name = value;
            }
        }

        public String LineEnding {
            get {
                return (lineEnding);
            }

            set {
                lineEnding = value;
            }
        }

        /// <summary>
        /// Runs the comparison on first read only; later reads return the cached value.
        /// </summary>
        public bool HasInconsistency {
            get {
                if (! hasInconsistency.HasValue) {
                    CheckMissingEntries();
                }

                return (hasInconsistency.Value);
            }

            private set {
                hasInconsistency = value;
            }
        }

        public String CheckResult {
            get {
                if (HasInconsistency) {
                    var result = new StringBuilder();

                    result.AppendFormat("Reference check {0}{1}", Name, LineEnding);
                    // Pads the first column to 40 characters, left-aligned, so the heading and
                    // every row line up at the colon.
                    result.AppendFormat("{0,-40} : {1}{2}",
                                        refrenceName, referencerName, LineEnding);

                    foreach (var entry in missingMappings) {
                        foreach (var value in entry.Value) {
                            result.AppendFormat("{0,-40} : {1}{2}", entry.Key, value, LineEnding);
                        }
                    }

                    return (result.ToString());
                }
                else {
                    return (String.Empty);
                }
            }
        }

        /// <summary>
        /// Pairs with a null side are dropped. One name can collect many requesters, duplicates
        /// included.
        /// </summary>
        public void AddReference(String requested, String requestedby) {
            if (requested != null && requestedby != null) {
                if (!refrenceMapping.ContainsKey(requested)) {
                    refrenceMapping.Add(requested, new List<string>());
                }

                refrenceMapping[requested].Add(requestedby);
            }
        }

        /// <summary>
        /// Null names are ignored, and adding the same name twice keeps one entry.
        /// </summary>
        public void AddSource(String requested) {
            if (requested != null) {
                if (!sources.ContainsKey(requested)) {
                    sources.Add(requested, null);
                }
            }
        }

        #region ---- IEnumerable<EntryMapping> ----

        /// <summary>
        /// When nothing is missing, an empty map is enumerated, so callers get no entries.
        /// </summary>
        public IEnumerator<EntryMapping> GetEnumerator() {
            if (HasInconsistency) {
                return (new EntryEnumerator(missingMappings));
            }
            else {
                return (new EntryEnumerator(new Dictionary<string, List<string>>()));
            }
        }

        #endregion

        #region ---- IEnumerable ----

        IEnumerator IEnumerable.GetEnumerator() {
            return (GetEnumerator());
        }

        #endregion

        /// <summary>
        /// A requested name counts as missing when it is not among the sources. For example,
        /// AddReference("A","X") and AddReference("A","Y") without AddSource("A") map A to X and Y
        /// and set the flag to true.
        /// </summary>
        void CheckMissingEntries() {
            HasInconsistency = false;

            foreach (KeyValuePair<String, List<String>> entry in refrenceMapping) {
                String origin = entry.Key;
                if (!sources.ContainsKey(origin)) {
                    HasInconsistency = true;
                    if (!missingMappings.ContainsKey(origin)) {
                        missingMappings[origin] = new List<String>();
                    }

                    foreach (var item in entry.Value) {
                        missingMappings[origin].Add(item);
                    }
                }
            }
        }
    }
}
