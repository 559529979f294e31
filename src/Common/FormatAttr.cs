using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;

using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Common {
	/// <summary>
	/// Layout of one record format: record and key fields, their lengths, print fields and the
	/// format hash.
	/// </summary>
	internal class FormatAttr {
		public string Name { get; set; }
		public int DbRecordDataLength { get; set; }
		public int RecordDataLength { get; set; }
		public int FullRecordLength { get; set; }
		public int DbKeyLength { get; set; }
		public int KeyLength { get; set; }
		public int FullKeyLength { get; set; }
		public FieldRefs Key { get; set; }
		public FieldRefs Record { get; set; }
		public PrintFieldAttr[] PrintFields { get; set; }
		public KeyUsages[] KeyUsages { get; set; }
		public byte[] FormatID { get; set; }

		public FormatAttr() {
			Name = null;
			DbRecordDataLength = 0;
			RecordDataLength = 0;
			FullRecordLength = 0;
			DbKeyLength = 0;
			KeyLength = 0;
			FullKeyLength = 0;
			Key = null;
			Record = null;
			PrintFields = null;
			KeyUsages = null;
			FormatID = null;
		}

		/// <summary>
		/// Builds the key from the named record fields in the given order. The key names and usages
		/// arrays must be the same length. The layout is key data, then 4 bytes per status field,
		/// then 4 bytes per varlen field.
		/// </summary>
		public void SetNewKeys(string[] aNewKeyNames, KeyUsages[] aNewKeyUsages, out bool bIsReSorted) {
			int KeyCount = aNewKeyNames.Length;
			bIsReSorted = (KeyCount > 0);
			if (KeyCount == 1 && "*FILE".Equals(aNewKeyNames[0], StringComparison.OrdinalIgnoreCase)) {
				//
				// SetNewKeys was called with ["*FILE"] to trigger re-constructing the 
				// full key from the existing key.
				// Since the FORMAT. has already been processed, all that's really 
				// needed is already there.
				bIsReSorted = false;
				return;
			}
			//
			// We need to create a new FIELDREF for the key.
			Key = new FieldRefs();
			KeyUsages = new KeyUsages[KeyCount];
			//
			// Get the FieldAttr from the Record and copy them to the new Key 
			// in the specified order
			Key.Fields = new FieldAttr[KeyCount];
			KeyLength = 0;
			for (int iKey = 0; iKey < KeyCount; iKey++) {
				FieldAttr fieldAttr = GetFieldAttr(aNewKeyNames[iKey], false);
				if (fieldAttr == null) {
					throw new dgException(dgErrorNumber.dgEaKEYNOTFND);
				}
				// A copy is used so that the key's ordinal and offset do not change the record's
				// field.
				FieldAttr keyFld = fieldAttr.Copy();
				keyFld.ordinal = iKey;
				keyFld.valOffset = KeyLength;
				KeyLength += keyFld.fieldLength;

				Key.Fields[iKey] = keyFld;
				KeyUsages[iKey] = aNewKeyUsages[iKey];
			}
			//
			// Now we need to calculate the value offsets for the STATUS and the VARLEN fields
			var alStatus = new ArrayList(KeyCount);
			var alVarLen = new ArrayList(KeyCount);
			// Status offsets follow the key data. For example, with KeyLength 10 and two status
			// fields, they sit at 10 and 14.
			for (int iKey = 0; iKey < KeyCount; iKey++) {
				FieldAttr KeyField = Key.Fields[iKey];
				if (KeyField.fieldUsage[8]) {
					var iStatus = alStatus.Add(KeyField);
					KeyField.statusOffset = (4 * iStatus) + KeyLength;
				}
				if (KeyField.fieldUsage[16]) {
					var iVarLen = alVarLen.Add(KeyField);
					KeyField.varlenOffset = (4 * iVarLen) + KeyLength;
				}
			}
			Key.StatusFields = alStatus.Cast<FieldAttr>().ToArray();
			Key.VarlenFields = alVarLen.Cast<FieldAttr>().ToArray();
			var cStatus = Key.StatusFields.Length;
			//
			// Patch the varlenOffset values of the VarlenFields, the status offsets are not affected.
			if (cStatus > 0) {
				int cbStatus = cStatus * 4;
				foreach (FieldAttr VarlenField in alVarLen) {
					VarlenField.varlenOffset += cbStatus;
				}
			}
			//
			// Calculate the Full Key length and set the MaxFullKeyLength.
			FullKeyLength = KeyLength + (alStatus.Count * 4) + (alVarLen.Count * 4);
		}
		public FieldAttr GetFieldAttr(string FieldName, bool IsKey) {
			if (IsKey) {
				return Key[FieldName];
			} else {
				return Record[FieldName];
			}
		}
		public DataTable RecordToDataTable(DataTable dt, DataSetOptions opts, int iFormat) {
			dt.ExtendedProperties.Add("iFormat", iFormat.ToString(CultureInfo.InvariantCulture));
			dt.TableName = Name;

			// Print fields are matched to record fields by position, so the two arrays must line
			// up one to one.
			if (PrintFields == null || PrintFields.Length == 0) {
				FieldsToDataTable(dt, Record.Fields, opts);
			} else {
				PrintFieldsToDataTable(dt, Record.Fields, PrintFields, opts);
			}

			return dt;
		}
		public DataTable KeyToDataTable(DataTable dt, DataSetOptions opts, int iFormat) {
			dt.ExtendedProperties.Add("iFormat", iFormat.ToString(CultureInfo.InvariantCulture));
			dt.TableName = Name + "_key";

			FieldsToDataTable(dt, Key.Fields, opts);

			return dt;
		}

		/// <summary>
		/// FormatID must be set, or the Base64 conversion throws.
		/// </summary>
		private void FieldsToDataTable(DataTable dt, FieldAttr[] fmt, DataSetOptions opts) {
			dt.ExtendedProperties.Add("formatID", Convert.ToBase64String(FormatID, 0, FormatID.Length));
			dt.ExtendedProperties.Add("format", Name);
			dt.Columns.Clear();
			foreach (var fieldAttr in fmt) {
				fieldAttr.ToNewColumn(dt.Columns, opts, null);
			}
		}
		private void PrintFieldsToDataTable(DataTable dt, FieldAttr[] fmt, PrintFieldAttr[] printFmt, DataSetOptions opts) {
			dt.ExtendedProperties.Add("formatID", Convert.ToBase64String(FormatID, 0, FormatID.Length));
			dt.ExtendedProperties.Add("format", Name);
			dt.Columns.Clear();

			for (var i = 0; i < fmt.Length; ++i) {
				var fieldAttr = fmt[i];
				var printFieldAttr = printFmt[i];
				fieldAttr.ToNewColumn(dt.Columns, opts, printFieldAttr);
			}
		}
	}
}
