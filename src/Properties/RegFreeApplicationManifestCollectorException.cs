/*
 * Defines the exception type for command-line errors, with the standard constructors for no
 * message, a message, a wrapped inner exception, and serialization.
 */
using System;

namespace torneTec.RegFreeApplicationManifestCollector {
    [Serializable]
    public class CommandLineException : Exception {
        public CommandLineException() { }
        public CommandLineException(string message) : base(message) { }
        public CommandLineException(string message, Exception inner) : base(message, inner) { }
        protected CommandLineException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
