/*
 * Describes a file's record formats and its file-wide size limits, and converts them to ADO.NET
 * form. SetNewKeys rebuilds the key of the first format and copies that key's sizes into the
 * file-level maximums. ToDataSet emits one DataTable per format and attaches the key schema to it.
 * The other methods look up a format by name or measure the leading part of a key.
 */
using System.Collections;
using System.Data;
using System.Globalization;

namespace CYRIVO.DataGate.Common {
	internal class FileAttr {
		public FileAttr() {
			FileType = AdgSubTypes.Unknown;
			MaxFullRecordLength = 0;
			MaxRecordDataLength = 0;
			MaxFieldCount = 0;
			MaxKeyStatusFieldCount = 0;
			MaxKeyVarlenFieldCount = 0;
			MaxRecStatusFieldCount = 0;
			MaxRecVarlenFieldCount = 0;
			MaxKeyDataLength = 0;
			MaxFullKeyLength = 0;
			CommonKeyLength = 0;
			FormatAttrs = null;
			FormatProps = null;
			PrintUserData = null;
		}

		public AdgSubTypes FileType { get; set; }
		public int MaxFullRecordLength { get; set; }
		public int MaxRecordDataLength { get; set; }
		public int MaxFieldCount { get; set; }
		public int MaxKeyStatusFieldCount { get; set; }
		public int MaxKeyVarlenFieldCount { get; set; }
		public int MaxRecStatusFieldCount { get; set; }
		public int MaxRecVarlenFieldCount { get; set; }
		public int MaxKeyDataLength { get; set; }
		public int MaxFullKeyLength { get; set; }
		public int CommonKeyLength { get; set; }
		public FormatAttr[] FormatAttrs { get; set; }
		public FormatProp[] FormatProps { get; set; }
		public Hashtable PrintUserData { get; set; }

		public void SetNewKeys(string[] aKeyNames, KeyUsages[] aKeyUsages) {
			bool Resorted;
			FormatAttr DfltFormatAttr;

			// Only the first format's key is rebuilt, and the file-level key sizes then mirror it;
			// with "*FILE" the key stays as it was, but the sizes are still copied.
			DfltFormatAttr = FormatAttrs[0];
			DfltFormatAttr.SetNewKeys(aKeyNames, aKeyUsages, out Resorted);
			MaxFullKeyLength = DfltFormatAttr.FullKeyLength;
			MaxKeyDataLength = DfltFormatAttr.KeyLength;
			CommonKeyLength = DfltFormatAttr.KeyLength;
			MaxKeyStatusFieldCount = DfltFormatAttr.Key.StatusFields.Length;
			MaxKeyVarlenFieldCount = DfltFormatAttr.Key.VarlenFields.Length;
		}
		public int FormatIndexOf(string formatName) {
			int iReturn = -1;
			if (FormatAttrs != null) {
				for (int iFormat = 0; iFormat < FormatAttrs.Length; iFormat++) {
					// Names are matched ignoring case; the result is -1 when nothing matches or
					// FormatAttrs is null.
					if (FormatAttrs[iFormat].Name.Equals(formatName, System.StringComparison.OrdinalIgnoreCase)) {
						iReturn = iFormat;
						break;
					}
				}
			}
			return iReturn;
		}
		public int GetPartialKeyLength(int iFormat, int cKeyParts) {
			int Length = 0;
			FormatAttr fmtAttr = FormatAttrs[iFormat];
			// For example, key fields with dbLength 4 and 6 and cKeyParts 2 give 10; a cKeyParts
			// above the key field count throws.
			for (int iKey = 0; iKey < cKeyParts; iKey++) {
				Length += fmtAttr.Key[iKey].dbLength;
			}
			return Length;
		}
		public DataSet ToDataSet(DataSet ds, DataSetOptions opts) {
			ds.Tables.Clear();

			var cFormats = FormatAttrs.Length;
			ds.ExtendedProperties.Add("cFormats", cFormats.ToString(CultureInfo.InvariantCulture));

			for (var i = 0; i < cFormats; ++i) {
				var fmt = FormatAttrs[i];
				
				var dt = ds.Tables.Add();
				fmt.RecordToDataTable(dt, opts, i);

				// The key schema is built in a throwaway DataSet, and only its XML schema text is
				// kept on the record table under "key".
				if ((opts & DataSetOptions.OmitKeys) == 0 && fmt.KeyLength > 0) {
					using (var ks = new DataSet(dt.TableName + "_key")) {
						fmt.KeyToDataTable(ks.Tables.Add(), opts, i);
						dt.ExtendedProperties.Add("key", ks.GetXmlSchema());
					}
				}
			}

			return ds;
		}
	}
}
