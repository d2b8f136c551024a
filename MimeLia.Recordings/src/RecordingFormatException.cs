using System;
using System.Text.Json.Serialization;

namespace MimeLia.Recordings
{
    /// <summary>Thrown when recording bytes or manifest JSON are unparseable or an unsupported format version.</summary>
    public sealed class RecordingFormatException : Exception
    {
        public RecordingFormatException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying parser error as the inner exception so callers still see the
        /// original cause.
        /// </summary>
        public RecordingFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
