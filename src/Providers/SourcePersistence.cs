/*
 * Saves and restores source profile settings as a name-to-value table encoded in Base64. To save,
 * Serialize has a profile externalize its values into a fresh SourcePersisterBase64, then
 * serializes the table with BinaryFormatter. To load, Deserialize decodes the string through a
 * binder that admits only a few types, materializes a new SourceProfile, and then marks it
 * read-only. In both directions, the StreamingContext's Context object is handed to the profile as
 * its IDataProtector. DefaultDeserializer answers every lookup with the caller's default.
 * NullNonDisposingDataProtector returns copies of the bytes unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using ClrStringHelpers = CYRIVO.DataGate.Common.Util.ClrStringHelpers;

namespace CYRIVO.DataGate.Providers
{
    internal abstract class SourceProfilePersister : ISourceProfilePersister
    {
        public SourceProfilePersister(StreamingContext context) { Context = context; }
        /// <summary>
        /// SourcePersisterBase64 passes this context to BinaryFormatter, so its Context object
        /// reaches any serialization callbacks.
        /// </summary>
        protected StreamingContext Context { get; private set; }
        public abstract object GetValue(string valName, object defaultVal);
        public abstract void SetValue(string valName, object valObj);
        public abstract bool HasValue(string valName);
        public abstract bool SupportsValue(string valName);

        public virtual bool IsStarPubImplied
        {
            get { return false; }
        }
        public virtual bool IsValid
        {
            get { return true; }
        }

        public abstract string GetDbName();
    }

    /// <summary>
    /// Returns the requested region unchanged, so data passes through with no protection. Its
    /// Dispose does nothing.
    /// </summary>
    internal class NullNonDisposingDataProtector : DataProtectorBase
    {
        private static NullNonDisposingDataProtector s_default;
        public static NullNonDisposingDataProtector Default
        {
            // Created on first access, then reused.
            get { return s_default ?? (s_default = new NullNonDisposingDataProtector()); }
        }

        private NullNonDisposingDataProtector() { }

        public void Dispose()
        {
        }

        #region overrides of DataProtectorBase
        public override byte[] ProtectData(byte[] unprotectedData, int offset, int length)
        {
            ValidateParameters(unprotectedData, offset, length);
            // ToArray copies the region, so the result does not share storage with the input;
            // offset 2 and length 3 on a 5-byte array return bytes 2 through 4.
            return new ArraySegment<byte>(unprotectedData, offset, length).ToArray();
        }

        public override byte[] UnprotectData(byte[] protectedData, int offset, int length)
        {
            ValidateParameters(protectedData, offset, length);
            return new ArraySegment<byte>(protectedData, offset, length).ToArray();
        }
        #endregion
    }

    /// <summary>
    /// Reports every value as present and supported but returns the caller's default for each one,
    /// so a profile read through it takes all defaults. Its context carries the pass-through
    /// protector.
    /// </summary>
    internal class DefaultDeserializer : SourceProfilePersister
    {
        private readonly string m_dbName;
        public DefaultDeserializer(string dbName)
            : base(new StreamingContext(StreamingContextStates.All, NullNonDisposingDataProtector.Default))
        {
            m_dbName = dbName;
        }

        public override string GetDbName()
        {
            return m_dbName;
        }

        public override object GetValue(string valName, object defaultVal)
        {
            return defaultVal;
        }

        public override bool HasValue(string valName)
        {
            return true;
        }

        public override bool SupportsValue(string valName)
        {
            return true;
        }
        public override void SetValue(string valName, object valObj)
        {
            // This persister is read-only, so every write attempt throws.
            throw new ApplicationException(); //does not make write-access available
        }
    }

    internal class SourcePersisterBase64 : SourceProfilePersister
    {
        private readonly Hashtable m_ht;
        private readonly string m_dbName;
        private SourcePersisterBase64(Hashtable ht, string dbName, StreamingContext sc)
            : base(sc)
        {
            m_ht = ht;
            m_dbName = dbName;
        }
        public SourcePersisterBase64(string dbName, StreamingContext sc)
            : this(new Hashtable(), dbName, sc)
        {
        }
        /// <summary>
        /// If decoding fails quietly, the table is null and IsValid reports false.
        /// </summary>
        public SourcePersisterBase64(string encSp, string dbName, StreamingContext sc)
            : this(GetHashTableFromEncodedString(encSp, sc), dbName, sc)
        {
        }
        public string Value
        {
            get
            {
                using (var memStream = new MemoryStream(256))
                {
                    // Value also serializes through the context, so serialization callbacks see
                    // the same protector on save and on load.
                    var format = new BinaryFormatter(null, Context);
                    try
                    {
                        format.Serialize(memStream, m_ht);
                    }
                    catch (SystemException)
                    {
                        Debug.Assert(false, "should not get here: unable to serialize object into Base64");
                        /* continue anyway */
                        return string.Empty;
                    }
                    // GetBuffer can be longer than the data written, so Position limits the output
                    // to the serialized bytes.
                    return Convert.ToBase64String(memStream.GetBuffer(), 0, (int) memStream.Position);
                }
            }
        }

        private class SecureBinder : SerializationBinder
        {
            /// <summary>
            /// Stands in for any string comparer found in the data. It is Serializable so it can
            /// appear in the deserialized graph.
            /// </summary>
            [Serializable]
            private class Comparer : StringComparer
            {
                #region overrides of StringComparer
                public override int Compare(string x, string y)
                {
                    // Null sorts before every non-null string, and two nulls compare equal.
                    if (ReferenceEquals(x, y)) return 0;
                    if (x == null) return -1;
                    if (y == null) return 1;
                    return string.CompareOrdinal(x, y);
                }

                public override bool Equals(string x, string y)
                {
                    return Compare(x, y) == 0;
                }

                /// <summary>
                /// The case-insensitive hash stays consistent with the ordinal Equals, because
                /// strings that are equal ordinally also hash equally. "a" and "A" share a hash but
                /// compare unequal.
                /// </summary>
                public override int GetHashCode(string obj)
                {
                    if (obj == null) throw new ArgumentNullException("obj");
                    return ClrStringHelpers.GetHashCodeOrdinalIgnoreCase(obj);
                }
                /// <summary>
                /// All instances are equal to each other, and the hash below is a fixed value to
                /// match.
                /// </summary>
                public override bool Equals(object obj)
                {
                    return obj is Comparer;
                }
                public override int GetHashCode()
                {
                    // "Comparer" is an arbitrary fixed seed for the hash code
                    return ClrStringHelpers.GetHashCodeOrdinalIgnoreCase("Comparer");
                }
                #endregion
            }

            #region overrides of SerializationBinder
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for an unresolvable name. Null fails both checks
                // below, so such a name throws.
                string qtn = typeName + ", " + assemblyName;
                Type t = Type.GetType(qtn);
                // Hashtable and Dictionary<string, object> bind as themselves. Any
                // IEqualityComparer<string> type is replaced by the ordinal Comparer, and every
                // other type throws a SerializationException.
                if (t != typeof(Hashtable) && t != typeof(Dictionary<string, object>))
                {
                    if (!typeof(IEqualityComparer<string>).IsAssignableFrom(t))
                        throw new SerializationException("Unknown type: '" + qtn + "'");
                    t = typeof(Comparer);
                }
                return t;
            }
            #endregion
        }

        /// <summary>
        /// Returns null for null or empty input and for input that fails with a non-serialization
        /// error, such as bad Base64. It also returns null when the root object is not a Hashtable,
        /// since the cast uses "as".
        /// </summary>
        private static Hashtable GetHashTableFromEncodedString(string encHT, StreamingContext context)
        {
            if (!string.IsNullOrEmpty(encHT))
            {
                using (var memStream = new MemoryStream())
                {
                    // The binder limits which types deserialization may create.
                    var format = new BinaryFormatter(null, context) { Binder = new SecureBinder() };
                    try
                    {
                        byte[] data = Convert.FromBase64String(encHT);
                        memStream.Write(data, 0, data.Length);
                        // The stream has to be rewound after writing, or Deserialize would start
                        // reading at the end.
                        memStream.Seek(0, SeekOrigin.Begin);
                        return format.Deserialize(memStream) as Hashtable;
                    }
                        // do not silence this one, so we bubble something up instead of making the user think there was no prior setting
                    catch (SerializationException)
                    {
                        throw;
                    }
                    catch (SystemException)
                    {
                        // we silence this exception, whatever it is, as they are not specific enough to distinguish explicitly
                    }
                }
            }
            return null;  // we took no action above in the exception-handler
        }

        public override string GetDbName()
        {
            return m_dbName;
        }

        public override object GetValue(string valName, object defaultVal)
        {
            // Checking HasValue first means a stored null is returned as null rather than replaced
            // by the default.
            return HasValue(valName) ? m_ht[valName] : defaultVal;
        }

        public override void SetValue(string valName, object valObj)
        {
            m_ht[valName] = valObj;
        }

        public override bool HasValue(string valName)
        {
            return m_ht.Contains(valName);
        }

        public override bool SupportsValue(string valName)
        {
            return true;
        }

        #region IsValid
        /// <summary>
        /// False when decoding produced no table, which includes an empty input string.
        /// </summary>
        public override bool IsValid
        {
            get { return m_ht != null; }
        }
        #endregion

        /// <summary>
        /// If ctx.Context is not an IDataProtector, the profile receives null as its protector.
        /// </summary>
        public static string Serialize(SourceProfile sp, StreamingContext ctx)
        {
            var ser = new SourcePersisterBase64(sp.DatabaseName, ctx);
            ((IPersistentSourceProfile) sp).Externalize(ser, ctx.Context as IDataProtector);
            return ser.Value;
        }

        public static SourceProfile Deserialize(string dbname, string serialized, StreamingContext ctx)
        {
            var ser = new SourcePersisterBase64(serialized, dbname, ctx);
            // Null, empty or undecodable input ends here with NoDbNameException, before any
            // profile is built.
            if (!ser.IsValid) throw new NoDbNameException(dbname);
            var sp = new SourceProfile();
            // The database name is set before Materialize, so it is in place while values are
            // read.
            sp.SetDbName(dbname);
            ((IPersistentSourceProfile) sp).Materialize(ser, ctx.Context as IDataProtector);
            // The profile is marked read-only only after all values are loaded.
            sp.MakeReadOnly();
            return sp;
        }
    }
}
