/*
 * Holds a format's fields along with the subsets that carry status and varlen data, and finds a
 * field by name or by position.
 */
using System;

namespace CYRIVO.DataGate.Common {
	internal class FieldRefs {
		public FieldAttr[] Fields { get; set; }
		public FieldAttr[] StatusFields { get; set; }
		public FieldAttr[] VarlenFields { get; set; }

		public FieldRefs() {
			Fields = null;
			StatusFields = null;
			VarlenFields = null;
		}

		public FieldAttr this[string Name] {
			get {
				// Case-insensitive linear scan where the first match wins and no match returns
				// null; a null Fields array throws.
				foreach (var fieldAttr in Fields) {
					if (string.Equals(fieldAttr.name, Name, StringComparison.OrdinalIgnoreCase)) {
						return fieldAttr;
					}
				}
				return null;
			}
		}
		public FieldAttr this[int iField] {
			get {
				return Fields[iField];
			}
		}
	}
}
