/*
 * Derives a format identifier by hashing, with DgSHA, a compact serialization of each field in
 * order. Each field contributes its type byte, a two-byte length, its usage byte, a two-byte value
 * offset and its upper-cased name in ASCII. The other overloads only turn a FormatAttr or a
 * file-definition field list into a FieldAttr array first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace CYRIVO.DataGate.Common {
	internal sealed class FormatSHA {
		public static byte[] GetFormatID(FieldAttr[] aFields) {
			using (var SHA = new DgSHA()) {
				SHA.Initialize();

				var avgCbFields = 38;
				var cbMemoryStream = avgCbFields * (1 + aFields.Length);

				using (var ms = new MemoryStream(cbMemoryStream)) {
					using (var sw = new StreamWriter(ms, Encoding.ASCII, 32)) {
						foreach (var fldAttr in aFields) {
							var byteLength = fldAttr.fieldLength;
							var dt = fldAttr.fieldType.DataType;

							if (dt == DataTypes.Packed || dt == DataTypes.Zoned || dt == DataTypes.Binary) {
								var scale = fldAttr.fieldType.Scale;
								// Decimal types hash digits rather than bytes, with integer digits
								// in the high byte and the scale in the low byte; for example,
								// precision 7 and scale 2 give (5 << 8) + 2 = 1282.
								byteLength = (((fldAttr.fieldType.Precision - scale) << 8) + scale);
							}


							ms.WriteByte((byte)dt);
							ms.WriteByte((byte)(byteLength >> 8));
							ms.WriteByte((byte)byteLength);
							// Only the low eight usage bits and the low sixteen offset bits reach
							// the hash.
							ms.WriteByte((byte)fldAttr.fieldUsage.Data);
							ms.WriteByte((byte)(fldAttr.valOffset >> 8));
							ms.WriteByte((byte)fldAttr.valOffset);
							sw.Write(fldAttr.name.ToUpperInvariant());
							// The flush pushes the buffered name into the stream before the next
							// field's raw bytes are written, which keeps names and bytes in order.
							sw.Flush();
						}

						ms.Position = 0;

						return SHA.ComputeHash(ms);
					}
				}
			}
		}

		public static byte[] GetFormatID(FormatAttr formatAttr) {
			return GetFormatID(formatAttr.Record.Fields);
		}

		public static byte[] GetFormatID(IEnumerable<FormatField> fileDefFields) {
			return GetFormatID(fileDefFields
				.Select(field => {
					var name = field.FieldAttr.Name;
					var fieldLength = field.Length;
					var dt = field.FieldAttr.DataType;
					var scale = field.FieldAttr.FieldType.Child.Scale;
					var prec = field.FieldAttr.FieldType.Child.Precision;
					// A field with no usage hashes as BOTH.
					var fieldUsage = field.FieldUsage.GetValueOrDefault(FieldUsages.BOTH);
					var offset = field.Offset;

					return new FieldAttr {
						name = name,
						fieldLength = fieldLength,
						fieldType = new FieldType {
							DataType = dt,
							Scale = scale,
							Precision = prec
						},
						fieldUsage = new System.Collections.Specialized.BitVector32((int)fieldUsage),
						valOffset = offset
					};
				}).ToArray());
		}
	}
}
