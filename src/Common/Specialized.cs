/*
 * Holds three internal helpers: a keyed stack whose entries can be popped newest-first or removed
 * from anywhere, and two ITypeOf implementations that turn type names into Type objects.
 * DefaultTypeDictionary answers from a fixed name table before falling back to Type.GetType.
 * TypeDictionaryWrapper asks another ITypeOf or a delegate, and throws when neither finds the
 * type.
 */
namespace CYRIVO.DataGate.Common {
	using System;
	using System.IO;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlTypes;
	using System.Runtime.Serialization;
	using CYRIVO.DataGate.Client;

	/// <summary>
	/// Specialized Hashstack class. A fast push/pop dictionary of transient objects.
	/// </summary>
	internal class Hashstack {
		#region Fields
		/// <summary>
		/// Keys in push order. Remove leaves its key here, so this stack can hold keys with no live
		/// entry, which Pop skips.
		/// </summary>
		private readonly Stack m_stack = new Stack();			// A stack of keys
		readonly Hashtable m_table = new Hashtable();		// A hashtable of Data
		#endregion

		#region Constructors
		public Hashstack() {
		}
		#endregion

		#region Methods
		public void Push(object key, object data) {		// Note: no valid data or key is null
			// A key that is still live cannot be pushed twice, but one removed earlier may be
			// pushed again.
			if (m_table.ContainsKey(key))
				throw new ArgumentException(string.Empty, nameof(key));
			m_stack.Push(key);
			// Null data is refused because Pop reads a null lookup as a removed entry.
			m_table[key] = data ?? throw new ArgumentNullException(nameof(data));
		}
		/// <summary>
		/// Pops the last keyed data, removing both key and data from the stack
		/// </summary>
		public object Pop() {
			object key = null;
			object data = null;
			// Pops keys until one still has data, discarding keys removed earlier. Example: push
			// a, b, c, then Remove(c); Pop discards c and returns b's data. Stack.Pop throws
			// InvalidOperationException once no keys are left.
			while (data == null) {
				key = m_stack.Pop();
				data = m_table[key];
			}
			Remove(key);
			return data;
		}
		/// <summary>
		/// Remove a keyed data (from the top or middle of the stack)
		/// </summary>
		public void Remove(object key) {
			// Deletes only the table entry; the key stays stacked until Pop reaches it.
			m_table.Remove(key);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gives null for a key never pushed or already removed; Count likewise counts live
		/// entries, not stacked keys.
		/// </summary>
		public object this[object key] { get { return m_table[key]; } }
		public int Count { get { return m_table.Count; } }
		#endregion
	}
	internal class DefaultTypeDictionary : ITypeOf {
		public Type GetTypeOf(string typeName) {
			// Table hits need no reflection. Other names go to Type.GetType, which returns null
			// when nothing matches, and lookups are exact and case-sensitive.
			Type type = s_ht[typeName] as Type;
			if (type == null)
				type = Type.GetType(typeName);
			return type;
		}
		static readonly Hashtable s_ht = new Hashtable() {
			{ "System.Data.DataSet", typeof(DataSet) },
			{ "CYRIVO.DataGate.Client.AdgDataSet", typeof(AdgDataSet) },
			{ "System.IO.StringReader", typeof(StringReader) },
			{ "System.Data.DataTableCollection", typeof(DataTableCollection) },
			{ "System.Data.DataTable", typeof(DataTable) },
			{ "System.Data.DataColumn", typeof(DataColumn) },
			{ "System.Data.DataRowCollection", typeof(DataRowCollection) },
			{ "System.Data.DataRow", typeof(DataRow) },
			{ "System.Data.DataColumnCollection", typeof(DataColumnCollection) },
			{ "System.Decimal", typeof(Decimal) },
			{ "System.Boolean", typeof(Boolean) },
			{ "System.DateTime", typeof(DateTime) },
			{ "System.Int32", typeof(Int32) },
			{ "System.Int64", typeof(Int64) },
			{ "System.Object", typeof(Object) },
			{ "System.IO.TextReader", typeof(TextReader) },
			{ "System.String", typeof(String) },
			{ "System.Byte", typeof(Byte) },
			{ "System.Single", typeof(Single) },
			{ "System.Double", typeof(Double) },
			{ "System.Int16", typeof(Int16) },
			{ "System.Void", typeof(void) },
			{ "CYRIVO.DataGate.Common.DataTypes", typeof(DataTypes) },
			{ "CYRIVO.DataGate.Common.DateTimeFormat", typeof(DateTimeFormat) },
			{ "CYRIVO.DataGate.Common.DbcsFormat", typeof(DbcsFormat) },
			{ "CYRIVO.DataGate.Client.AdgTable", typeof(AdgTable) },
			{ "CYRIVO.DataGate.Client.AdgKeyTable", typeof(AdgKeyTable) },
			{ "System.Runtime.Serialization.SerializationInfo", typeof(SerializationInfo) },
			{ "System.Runtime.Serialization.StreamingContext", typeof(StreamingContext) },
			{ "CYRIVO.DataGate.Client.FixedDecimalAttribute", typeof(FixedDecimalAttribute) },
			{ "CYRIVO.DataGate.Client.DateTimeFormatAttribute", typeof(DateTimeFormatAttribute) },
			{ "CYRIVO.DataGate.Client.FieldTypeAttribute", typeof(FieldTypeAttribute) },
			{ "CYRIVO.DataGate.Client.PrintTypeAttribute", typeof(PrintTypeAttribute) },
			{ "CYRIVO.DataGate.Client.DbcsFormatAttribute", typeof(DbcsFormatAttribute) },
			{ "CYRIVO.DataGate.Client.VectorLengthAttribute", typeof(VectorLengthAttribute) },
			{ "CYRIVO.DataGate.Client.VariableLengthAttribute", typeof(VariableLengthAttribute) },
			{ "CYRIVO.DataGate.Client.AllowNullAttribute", typeof(AllowNullAttribute) },
			{ "CYRIVO.DataGate.Client.DirectionAttribute", typeof(DirectionAttribute) },
			{ "System.SerializableAttribute", typeof(SerializableAttribute) },
			{ "System.DBNull", typeof(DBNull) }
		};
	}
	/// <summary>
	/// Reconciles between 'System.Type GetTypeOf(string)' v 'System.Type GetType(string, IEnumerable&lt;string&gt;)'
	/// </summary>
	internal class TypeDictionaryWrapper : ITypeOf {
		#region "Fields"
		private readonly ITypeOf m_td;
		/// <summary>
		/// Only one of these two is set, depending on the constructor used, and GetTypeOf calls the
		/// delegate only when m_td is null.
		/// </summary>
		private readonly GetTypeOf m_typeOfDelegate;
		#endregion
 
		#region "Constructors"
		public TypeDictionaryWrapper(ITypeOf tdInner) {
			m_td = tdInner;
			m_typeOfDelegate = null;
		}
		public TypeDictionaryWrapper(GetTypeOf typeOfDelegate) {
			m_td = null;
			m_typeOfDelegate = typeOfDelegate;
		}
		#endregion
		#region "Methods"
		public Type GetTypeOf(string typeName) {
			Type type;
			if (m_td == null)
				type = m_typeOfDelegate(typeName, new List<string>());
			else
				type = m_td.GetTypeOf(typeName);
			// Turns a null from either source into an exception, so callers never receive null.
			if (type == null) throw new AdgDataSetGeneratorTypeNotFoundException(typeName);
			return type;
		}
		#endregion
	}
}
