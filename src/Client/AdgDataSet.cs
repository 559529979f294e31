using CYRIVO.DataGate.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using KV = System.Collections.Generic.KeyValuePair<string, CYRIVO.DataGate.Client.AdgTable>;

namespace CYRIVO.DataGate.Client
{
    /// <summary>
    /// This class is for all other CYRIVO .NET Library classes to derive from
    /// so we can treat all these DataSets in generic form
    /// </summary>
    [Serializable()]
    [DesignerCategory("Code")]
    public abstract class AdgDataSet : DataSet, IDictionary<string, AdgTable>, IDictionary<int, AdgTable>
    {
        /// <summary>
        /// Sentinel meaning "no format selected". GetFormatName throws for it, and the m_adgTables
        /// lookups in ActiveRow and SetActive(rrn) miss, so they return null or false.
        /// </summary>
        internal const int FormatIndexReset = -1;
        private string[] m_aFormatStrings;
        private DataTable[] m_aKeyTablesTemplates;
        /// <summary>
        /// Tables keyed by the "iFormat" extended property. Each key is stored once; a second table
        /// with the same iFormat is ignored by RegisterAdgTable.
        /// </summary>
        private readonly Dictionary<int, AdgTable> m_adgTables;

        public abstract void Initialize();

        public abstract void InitializeFormats();

        [Obsolete("Use FormatIdentifiers property instead.")]
        public byte[][] FormatIDs
        {
            get
            {
                if (!FormatIdentifiers.Any())
                    return null;
                return FormatIdentifiers.ToArray();
            }
        }
        /// <summary>
        /// Gets the number of formats in the current dataset.
        /// This value is set on only when a valid dataset is first read from the database.  
        /// </summary>
        public int Formats { get; private set; }

        public AdgDataSet(string name)
            : base(name)
        {
            // Initialize is abstract and runs here from the base constructor, before any
            // derived-class field initializers or constructor bodies take effect, so overrides
            // must not depend on derived state.
            AdgTrace.Line(name);
            // Single-entry placeholder so GetFormatIndex has an array to search before
            // InitializeCommon replaces it; "" is then the only name that can match, at index 0.
            m_aFormatStrings = new string[] { "" };
            // Must exist before InitializeCommon, because each new AdgTable there is expected to
            // register itself into this dictionary.
            m_adgTables = new Dictionary<int, AdgTable>(5);
            LocalInitialize();
            InitializeCommon();
        }

        private void LocalInitialize()
        {
            Initialize();
        }

        /// <summary>
        /// Deserialization path: the base constructor has already restored Tables and
        /// ExtendedProperties, so only the format setup runs, not Initialize. m_adgTables starts
        /// empty on this path.
        /// </summary>
        protected AdgDataSet(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            AdgTrace.Line();
            m_adgTables = new Dictionary<int, AdgTable>(5);
            LocalInitializeFormats();
            InitializeCommon();
        }

        private void LocalInitializeFormats()
        {
            InitializeFormats();
        }

        protected void InitializeCommon()
        {
            // With no tables, Formats stays 0, m_aKeyTablesTemplates stays null and
            // CurrentFormatIndex stays 0. Every index check then fails, and NewKeyTable would
            // dereference null.
            if (this.Tables.Count == 0) // No tables defined in dataset
                return;

            string sFormats = ExtendedProperties["cFormats"] as string;
            var nfi = NumberFormatInfo.InvariantInfo;
            // Throws if "cFormats" is missing (null) or not an invariant integer. The invariant
            // culture keeps parsing independent of the machine locale.
            Formats = int.Parse(sFormats, nfi);

            m_aFormatStrings = new string[Formats];

            foreach (DataTable table in this.Tables)
            {
                PropertyCollection tableProps = table.ExtendedProperties;

                // Each "iFormat" must lie in 0..Formats-1, or the next assignment throws
                // IndexOutOfRangeException. For example, cFormats "3" allows iFormat values 0, 1
                // and 2 only.
                int iFormat = int.Parse(tableProps["iFormat"] as string, nfi);

                m_aFormatStrings[iFormat] = tableProps["format"] as string;
                // The AdgTable result is discarded; the object is kept only through
                // RegisterAdgTable, which the constructor is expected to call with this dataset.
                if (!m_adgTables.ContainsKey(iFormat))
                    new AdgTable(table, this);
            }
            // Allocated empty; NewKeyTable builds each template lazily, once per format.
            m_aKeyTablesTemplates = new DataTable[Formats];

            // Set last, so after any (re)initialization no format is active until SetActive
            // chooses one.
            CurrentFormatIndex = FormatIndexReset;
        }

        /// <summary>
        /// Yields one entry per table in Tables order, not in iFormat order. An entry is null when
        /// the table has neither "binaryFormatID" nor a non-empty "formatID".
        /// </summary>
        public IEnumerable<byte[]> FormatIdentifiers
        {
            get
            {
                foreach (var table in Tables.OfType<DataTable>())
                {
                    var tableProps = (PropertyCollection)table.ExtendedProperties;

                    var binaryFormatIDObj = tableProps["binaryFormatID"];
                    var typedFormatID = binaryFormatIDObj as byte[];
                    if (typedFormatID == null)
                    {
                        var formatID = table.ExtendedProperties["formatID"] as string;
                        if (!string.IsNullOrEmpty(formatID))
                        {
                            typedFormatID = Convert.FromBase64String(formatID);
                            // Caches the decoded bytes on the table so later enumerations skip the
                            // Base64 decode. This means reading the property writes to
                            // ExtendedProperties.
                            tableProps["binaryFormatID"] = typedFormatID;
                        }
                    }
                    yield return typedFormatID;
                }
            }
        }

        /// <summary>
        /// Gets or sets the format index for the RunFileIO call. In the generated file IO method.
        /// </summary>
        public int CurrentFormatIndex { get; private set; }

        /// <summary>
        /// Gets the format name for the record I/O operation in progress. 
        /// </summary>
        public string CurrentFormatName
        {
            get
            {
                return GetFormatName(CurrentFormatIndex);
            }
        }

        /// <summary>
        /// Returns the DataTable object for the given internal format ID (an index over the built-in formats).
        /// </summary>
        /// <param name="iFormat">The format ID for which to locate the corresponding data table.</param>
        /// <returns>DataTable object corresponding to the given format ID.</returns>
        public DataTable GetFormatTable(int iFormat)
        {
            // Out-of-range indexes are turned into dgException with dgEINVARG instead of a
            // KeyNotFoundException from the dictionary.
            if (iFormat < 0 || iFormat >= Formats)
                throw new dgException(dgErrorNumber.dgEINVARG, new ArgumentOutOfRangeException("iFormat"));
            return m_adgTables[iFormat].DataTable;
        }


        public DataTable GetFormatTable(string strFormat)
        {
            return GetFormatTable(GetFormatIndex(strFormat));
        }

        public string GetFormatName(int iFormat)
        {
            // This check also rejects FormatIndexReset (-1), so CurrentFormatName throws
            // dgEaNOCURR whenever no format is active.
            if (0 > iFormat || iFormat >= Formats)
                throw new dgException(dgErrorNumber.dgEaNOCURR, new ArgumentOutOfRangeException("iFormat"));
            return m_aFormatStrings[iFormat];
        }

        /// <summary>
        /// Case-insensitive ordinal match. An unknown name returns m_aFormatStrings.Length rather
        /// than -1, so callers see it as out of range: for example, 3 formats and an unknown name
        /// give 3. GetFormatTable then throws dgException, while the PrepareRow and AddRow
        /// overloads throw KeyNotFoundException.
        /// </summary>
        public int GetFormatIndex(string strFormat)
        {
            if (strFormat == null) throw new ArgumentNullException("strFormat");
            int i = 0;
            for (; i < m_aFormatStrings.Length; i++)
            {
                if (strFormat.Equals(m_aFormatStrings[i], StringComparison.OrdinalIgnoreCase))
                    break;
            }
            return i;
        }

        internal int NewFormatIndex
        {
            set
            {
                CurrentFormatIndex = value;
            }
        }

        public void DeleteRow(string strFormat, int rrn)
        {
            AdgTrace.Line(strFormat, rrn);

            // Also makes strFormat the current format. If SetActive fails, nothing is deleted and
            // dgEaNOCURR is thrown; an unknown name throws at the dictionary lookup.
            if (!SetActive(strFormat, rrn))
                throw new dgException(dgErrorNumber.dgEaNOCURR);
            AdgTable adgTable = m_adgTables[CurrentFormatIndex];
            adgTable.Delete(adgTable.Row);
        }

        /// <summary>
        /// Get the row for the active format.
        /// </summary>
        public System.Data.DataRow ActiveRow
        {
            get
            {
                AdgTable base_info;
                // Returns null instead of throwing when no format is active (-1) or the index has
                // no table.
                if (!m_adgTables.TryGetValue(CurrentFormatIndex, out base_info))
                {
                    return null;
                }
                return base_info.Row;
            }
        }

        public DataRow PrepareRow(string strFormat)
        {
            return PrepareRow(GetFormatIndex(strFormat));
        }

        public void PrepareRow(string strFormat, DataRow row)
        {
            m_adgTables[GetFormatIndex(strFormat)].PrepareRow(row);
        }

        public DataRow PrepareRow(int iFormat)
        {
            return m_adgTables[iFormat].PrepareRow();
        }

        public void AddRow(string strFormat)
        {
            AddRow(GetFormatIndex(strFormat));
        }

        public void InsertRow(string strFormat, int rrn)
        {
            InsertRow(GetFormatIndex(strFormat), rrn);
        }

        public void AddRow(int iFormat)
        {
            AdgTrace.Line(iFormat);
            m_adgTables[iFormat].AddRow();
        }

        public void InsertRow(int iFormat, int rrn)
        {
            AdgTrace.Line(iFormat);
            m_adgTables[iFormat].InsertRow(rrn);
        }

        public Boolean AddPreparedRowAndSetActive(int iFormat)
        {
            AdgTrace.Line(iFormat);
            var adgTable = m_adgTables[iFormat];
            adgTable.AddRow();
            // The format must be made current before SetActive(rrn), which acts on
            // CurrentFormatIndex. The rrn passed is the zero-based position of the row just added,
            // Rows.Count - 1.
            NewFormatIndex = iFormat;
            return SetActive(adgTable.DataTable.Rows.Count - 1);
        }

        public bool SetActive(int iFormat, int rrn)
        {
            // A negative iFormat, including FormatIndexReset, keeps the current format and only
            // changes the row.
            if (iFormat < 0)
            {
                return SetActive(rrn);
            }
            return SetActiveInternal(m_adgTables[iFormat], iFormat, rrn);
        }


        public bool SetActive(string strFormat, int rrn)
        {
            // A null or empty name likewise keeps the current format.
            if (strFormat == null || strFormat.Length == 0)
            {
                return SetActive(rrn);
            }
            return SetActive(GetFormatIndex(strFormat), rrn);
        }

        public AdgKeyTable NewKeyTable(int iFormat)
        {
            AdgTrace.Line(iFormat);

            // The template is parsed from the table's "key" XML schema only once, and every
            // AdgKeyTable is then built from that shared template. A format with no "key" property
            // throws dgEaKEYNOTFND on every call.
            if (m_aKeyTablesTemplates[iFormat] == null)
            {
                var keyDefinition = m_adgTables[iFormat].DataTable.ExtendedProperties["key"] as string;
                if (keyDefinition == null)
                    throw new dgException(dgErrorNumber.dgEaKEYNOTFND);
                using (DataSet dataSet = new DataSet())
                using (var strReader = new StringReader(keyDefinition))
                using (XmlReader xmlReader = XmlReader.Create(strReader))
                {
                    dataSet.ReadXmlSchema(xmlReader);
                    // Only the first table in the key schema is kept. The DataSet is disposed
                    // right after, but the DataTable reference stays in the templates array.
                    m_aKeyTablesTemplates[iFormat] = dataSet.Tables[0];
                }
            }
            return new AdgKeyTable(m_aKeyTablesTemplates[iFormat]);
        }

        public AdgKeyTable NewKeyTable(string strFormat)
        {
            AdgTrace.Line(strFormat);
            return NewKeyTable(GetFormatIndex(strFormat));
        }

        internal void RegisterAdgTable(AdgTable adgTable)
        {
            // Uses the same key as InitializeCommon, so table registration and format-name lookup
            // line up.
            int iFormat = int.Parse(adgTable.DataTable.ExtendedProperties["iFormat"] as string, NumberFormatInfo.InvariantInfo);
            if (!m_adgTables.ContainsKey(iFormat))
                m_adgTables.Add(iFormat, adgTable);
        }

        private bool SetActiveInternal(AdgTable adgTable, int iFormat, int rrn)
        {
            if (adgTable == null)
            {
                return false;
            }
            // The current format changes before the row is activated, even when adgTable.SetActive
            // returns false.
            this.NewFormatIndex = iFormat;
            return adgTable.SetActive(rrn);
        }

        internal bool SetActive(int rrn)
        {
            if (!m_adgTables.ContainsKey(CurrentFormatIndex))
            {
                return false;
            }
            return m_adgTables[CurrentFormatIndex].SetActive(rrn);
        }

        private static void EnsureNotNull<T>(T obj)
            where T : class
        {
            // The object cast keeps the null test a plain reference comparison, whatever operator
            // overloads T has.
            if ((object) obj == null)
            {
                throw new ArgumentNullException("obj");
            }
        }

        #region ICollection<> Implementation

        /// <summary>Gets the number of elements contained in the dataset.</summary>
        /// <value>The number of elements contained in the dataset.</value>
        /// <returns>The number of elements contained in the dataset.</returns>
        public int Count { get { return m_adgTables.Count; } }

        /// <summary>Indicates the dataset content access is read-only.</summary>
        public bool IsReadOnly { get { return true; } }

        /// <summary>
        /// Gets the element 
        /// that has the specified key in the dataset.  
        /// </summary>
        /// <param name="key">The key of the element to get.</param>
        /// <returns>The element that has the specified key in the dataset.</returns>
        public AdgTable this[int key]
        {
            get { return m_adgTables[key]; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets the element with the specified key
        /// from the dataset where the AdgTable's <see cref="System.Data.DataTable.TableName">DataTable.TableName</see> property
        /// matches a case-insensitive comparison of the key given here.
        /// </summary>
        /// <param name="key">The key of the element to get.</param>
        /// <returns>The element that has the specified key in the dataset.</returns>

        public AdgTable this[string key]
        {
            // Linear scan returning the first case-insensitive TableName match, or null when there
            // is none. A missing string key never throws, unlike the int indexer.
            get { return m_adgTables.FirstOrDefault(kv => String.Equals(kv.Value.DataTable.TableName, key, StringComparison.OrdinalIgnoreCase)).Value; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets an <see cref="System.Collections.Generic.ICollection<T>"/> of the
        /// integer keys in the dataset.  The integer keys are the same values that are 
        /// found in the <see cref="System.Data.DataTable.ExtendedProperties">DataTable.ExtendedProperties</see>
        /// "iFormat"
        /// element within each element of this dataset.
        /// </summary>
        /// <value>A <see cref="System.Collections.Generic.ICollection<T>"/> containing the keys.</value>
        /// <returns>An <see cref="System.Collections.Generic.ICollection<T>"/> containing the integer keys.</returns>
        ICollection<int> IDictionary<int, AdgTable>.Keys { get { return IntKeys; } }
        protected ICollection<int> IntKeys { get { return m_adgTables.Keys; } }

        /// <summary>
        /// Gets an <see cref="System.Collections.Generic.ICollection<T>"/> of the
        /// string keys in the dataset.
        /// The string keys are the case-insensitive values 
        /// that are found the <see cref="System.Data.DataTable.TableName">DataTable.TableName</see>
        /// property
        /// within each element of this dataset.
        /// </summary>
        /// <value>A <see cref="System.Collections.Generic.ICollection<T>"/> containing the keys.</value>
        /// <returns>An <see cref="System.Collections.Generic.ICollection<T>"/> containing the string keys.</returns>
        ICollection<string> IDictionary<string, AdgTable>.Keys { get { return StringKeys; } }
        protected ICollection<string> StringKeys
        {
            get
            {
                // Returns a new snapshot list each time, so later table changes do not show up in
                // a list already taken.
                return m_adgTables.Select(kv => kv.Value.DataTable.TableName).ToList();
            }
        }

        /// <summary>
        /// Gets an <see cref="System.Collections.Generic.ICollection<T>"/> of the
        /// elements in the dataset.
        /// </summary>
        /// <value>A <see cref="System.Collections.Generic.ICollection<T>"/> containing the values.</value>
        /// <returns>An <see cref="System.Collections.Generic.ICollection<T>"/> containing the elements in the dataset.</returns>
        public ICollection<AdgTable> Values
        {
            get { return m_adgTables.Select(kv => kv.Value).ToList(); }
        }

        void IDictionary<string, AdgTable>.Add(string key, AdgTable value)
        {
            EnsureNotNull(key);
            throw new NotSupportedException();
        }

        bool IDictionary<string, AdgTable>.ContainsKey(string key)
        {
            // Treats a null lookup result as absent.
            return this[key] != null;
        }

        bool IDictionary<string, AdgTable>.Remove(string key)
        {
            EnsureNotNull(key);
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out AdgTable value)
        {
            EnsureNotNull(key);
            value = this[key];
            return value != null;
        }

        void ICollection<KV>.Add(KV item)
        {
            throw new NotSupportedException();
        }

        void ICollection<KV>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<KV>.Contains(KV item)
        {
            // Reference equality with the table found by name. A KeyValuePair whose value is null
            // matches any name that is not present.
            return (object)this[item.Key] == (object)item.Value;
        }

        void ICollection<KV>.CopyTo(KV[] array, int arrayIndex)
        {
            EnsureNotNull(array);
            // Same bounds rules as the BCL collections: the whole dictionary must fit from
            // arrayIndex on. For example, 3 tables, array length 5 and arrayIndex 2 fit, but
            // arrayIndex 3 throws.
            if (m_adgTables.Count > array.Length)
                throw new ArgumentOutOfRangeException("array");
            if (arrayIndex < 0 || m_adgTables.Count > array.Length - arrayIndex)
                throw new ArgumentOutOfRangeException("arrayIndex");
            foreach (var t in m_adgTables.Select(kv => kv.Value))
            {
                array[arrayIndex] = new KeyValuePair<string, AdgTable>(t.DataTable.TableName, t);
                ++arrayIndex;
            }
        }

        bool ICollection<KV>.Remove(KV item)
        {
            throw new NotSupportedException();
        }

        IEnumerator<KV> IEnumerable<KV>.GetEnumerator()
        {
            return m_adgTables.Select(kv => kv.Value).Select(t => new KeyValuePair<string, AdgTable>(t.DataTable.TableName, t)).GetEnumerator();
        }

        /// <summary>
        /// Determines whether this dataset contains the specified key.
        /// </summary>
        /// <param name="key">The key to locate in the <see cref="System.Collections.Generic.IDictionary<TKey, TValue>"/>.</param>
        /// <returns>true if this dataset contains a format element with the
        /// key specified by key; otherwise, false.</returns>
        public bool ContainsKey(int key)
        {
            return m_adgTables.ContainsKey(key);
        }

        void IDictionary<int, AdgTable>.Add(int key, AdgTable value)
        {
            throw new NotSupportedException();
        }

        bool IDictionary<int, AdgTable>.Remove(int key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the element that has the specified key, using the AdgTable’s
        /// <see cref="System.Data.DataTable.ExtendedProperties">DataTable.ExtendedProperties</see>"iFormat" value.
        /// </summary>
        /// <param name="key">The key of the element to return.</param>
        /// <param name="value">When this method returns, contains the element that has the specified key, using
        /// the AdgTable’s DataTable.ExtendedProperties"iFormat” value;
        /// otherwise, null, if the key was not found.</param>
        /// <returns>
        /// true if this dataset contains an element that has the specified key; otherwise, false.
        /// </returns>
        public bool TryGetValue(int key, out AdgTable value)
        {
            return m_adgTables.TryGetValue(key, out value);
        }

        void ICollection<KeyValuePair<int, AdgTable>>.Add(KeyValuePair<int, AdgTable> item)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Determines whether the dataset contains a specific format element.
        /// </summary>
        /// <param name="item">
        /// The integer key paired
        /// with the object to locate in the dataset.
        /// </param>
        /// <returns>
        /// true if item is found in the dataset; otherwise false.
        /// </returns>
        public bool Contains(KeyValuePair<int, AdgTable> item)
        {
            return m_adgTables.Contains(item);
        }


        /// <summary>
        /// Copies the elements of the <see cref="System.Collections.Generic.ICollection<T>"/> to an <see cref="System.Array"/>,
        /// starting at a particular <see cref="System.Array"/> index.
        /// </summary>
        /// <param name="array"><see cref="System.Array">Array</see> that is the destination
        /// of the elements copied from the dataset.
        /// The <see cref="System.Array"/> must have
        /// zero-based indexing.
        /// </param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public void CopyTo(KeyValuePair<int, AdgTable>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<int, AdgTable>>)m_adgTables).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<int, AdgTable>>.Remove(KeyValuePair<int, AdgTable> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns an enumerator that can iterate through a dataset.
        /// </summary>
        /// <returns>
        /// An <see cref="System.Collections.Generic.IEnumerator<T>"/> object that can be used
        /// to iterate through the dataset.
        /// </returns>
        public IEnumerator<KeyValuePair<int, AdgTable>> GetEnumerator()
        {
            return m_adgTables.GetEnumerator();
        }

        #endregion
        #region IEnumerable Implementation
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void ICollection<KeyValuePair<int, AdgTable>>.Clear()
        {
            // This calls DataSet.Clear, which removes the rows in every table; the format
            // dictionary itself is left unchanged, unlike the other mutators, which throw.
            this.Clear();
        }
        #endregion
    }
}
