using System;
using System.Collections;
using System.Runtime.Serialization;
using DG = CYRIVO.DataGate.Common;

#pragma warning disable 618

namespace CYRIVO.DataGate.Providers {
    /// <summary>
    /// The serialization constructor below is required because Hashtable implements ISerializable;
    /// without it a deserialized instance cannot be created.
    /// </summary>
    [Serializable]
    public class FileOpenAttr : Hashtable {
        public FileOpenAttr() { }
        protected FileOpenAttr(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext) { }

        /// <summary>
        /// Please use <see cref="Constants.OptimalBlockingFactor"/> instead.
        /// </summary>
        [Obsolete("Please use FileOpenAttr.Constants.OptimalBlockingFactor instead.")]
        public static readonly int OptimalBlockingFactor = Constants.OptimalBlockingFactor;
        /// <summary>
        /// Please use <see cref="Constants.OmitBlocking"/> instead.
        /// </summary>
        [Obsolete("Please use FileOpenAttr.Constants.OmitBlocking instead.")]
        public static readonly int OmitBlocking = Constants.OmitBlocking;

        /// <summary>
        /// Holds the constants as compile-time values, which the obsolete static readonly fields
        /// above copy.
        /// </summary>
        public sealed class Constants
        {
            public const int OptimalBlockingFactor = -1;
            public const int OmitBlocking = 0;
        }

        public int BulkCopyTimeout
        {
            // Throws if the key was never set, because casting null to int fails; the same holds
            // for every value-typed property here except BlockingFactor.
            get { return (int) this["BulkCopyTimeout"]; }
            set { this["BulkCopyTimeout"] = value; }
        }

        public DG.FileLocks FileLocks
        {
            get { return (DG.FileLocks) this["FileLocks"]; }
            set { this["FileLocks"] = value; }
        }

        public byte[][] FormatIDs
        {
            // Returns null when unset, since a cast to an array type accepts null.
            get { return (byte[][]) this["FormatIDs"]; }
            set { this["FormatIDs"] = value; }
        }
        public DG.ShareTypes ShareTypes
        {
            get { return (DG.ShareTypes) this["ShareTypes"]; }
            set { this["ShareTypes"] = value; }
        }
        public bool InhibitWrite
        {
            get { return (bool) this["InhibitWrite"]; }
            set { this["InhibitWrite"] = value; }
        }
        public DG.ServerCursors ServerCursor
        {
            get { return (DG.ServerCursors) this["ServerCursor"]; }
            set { this["ServerCursor"] = value; }
        }

        /// <summary>
        /// Gets or sets the blocking factor for the file open attributes.
        /// </summary>
        /// <remarks>
        /// A blocking factor of <see cref="Constants.OmitBlocking"/> means that no blocking is enabled; the
        /// stored setting is removed and this property returns <see cref="Constants.OmitBlocking"/>.
        /// A blocking factor of <see cref="Constants.OptimalBlockingFactor"/> means that the server will determine what
        /// the optimal factor is.
        /// Any other value explicitly sets the specified blocking factor, and the value
        /// of this property will be that value.
        /// </remarks>
        public int BlockingFactor
        {
            // A missing key reads as OmitBlocking, so an unset factor and an explicit zero behave
            // the same.
            get { return ContainsKey("BlockingFactor") ? (int) this["BlockingFactor"] : Constants.OmitBlocking; }
            set {
                // Zero is stored as an absent key, so the table never holds a BlockingFactor of
                // zero.
                if (value == Constants.OmitBlocking) // this is equivalent to setting it to <see langword="null"/>
                {
                    if (ContainsKey("BlockingFactor"))
                        Remove("BlockingFactor");
                    return;
                }
                // Any other value, including OptimalBlockingFactor (-1), is stored as given.
                this["BlockingFactor"] = value;
            }
        }

        public int WaitForFile
        {
            get { return (int) this["WaitForFile"]; }
            set { this["WaitForFile"] = value; }
        }
        public int WaitForRecord
        {
            get { return (int) this["WaitForRecord"]; }
            set { this["WaitForRecord"] = value; }
        }
        public int WaitForEOF
        {
            get { return (int) this["WaitForEOF"]; }
            set { this["WaitForEOF"] = value; }
        }
    }
}
