/*
 * Converts a field description between a FieldAttr and the wire in a fixed order: type byte,
 * type-specific size bytes, a type-specific extra byte or long, database length, value offset,
 * usage flags and name. Materialize and Externalize walk the same order, and Read and Write just
 * delegate to them.
 */
using System;
using System.Collections.Specialized;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
	class NetFieldAttr : Serializeable
	{
		private readonly FieldAttr m_attr;

		public NetFieldAttr(FieldAttr attr)
		{
			m_attr = attr;
		}

		public void Write(DataLink dl)
		{
			Externalize(dl, m_attr);
		}

		public void Read(DataLink dl)
		{
			Materialize(dl, m_attr);
		}

		internal static void Materialize(DataLink dl, FieldAttr attr)
		{
			// The first switch builds the type from its size bytes, the second reads the per-type
			// extra, and the third derives the byte length; this order must match Externalize.
			var dtype = (DataTypes) dl.GetByte();
			switch(dtype)
			{
				case DataTypes.Hex:
					attr.fieldType = FieldType.NewHex(dl.GetShort());
					break;
				case DataTypes.Integer:
					attr.fieldType = FieldType.NewInteger(dl.GetShort());
					break;
				case DataTypes.Float:
					attr.fieldType = FieldType.NewFloat(dl.GetShort());
					break;
				case DataTypes.DBCS:
					attr.fieldType = FieldType.NewDBCS(dl.GetShort(), DbcsFormat.Open);
					break;
				case DataTypes.Char:
					attr.fieldType = FieldType.NewChar(dl.GetShort());
					break;
				case DataTypes.Binary:
					attr.fieldType = FieldType.NewBinary(dl.GetByte(), dl.GetByte());
					break;
				case DataTypes.Packed:
					attr.fieldType = FieldType.NewPacked(dl.GetByte(), dl.GetByte());
					break;
				case DataTypes.Zoned:
					attr.fieldType = FieldType.NewZoned(dl.GetByte(), dl.GetByte());
					break;
				default:
					attr.fieldType = new FieldType() {DataType = dtype};
					break;
			}
			switch(dtype)
			{
				case DataTypes.Date:
				case DataTypes.Time:
					// Peers at V4_3 or below send no format byte, so ISO is assumed. The Date or
					// Time type is then rebuilt with this format, replacing the type set in the
					// first switch.
					var dtFormat = DateTimeFormat.ISO;
					if (dl.PeerVersion > ProtoLevel.V4_3)
						dtFormat = (DateTimeFormat)dl.GetByte();
					attr.fieldType = dtype == DataTypes.Date ? FieldType.NewDate(dtFormat) : FieldType.NewTime(dtFormat);
					break;
				case DataTypes.DBCS:
					attr.fieldType.Dbcs = (DbcsFormat)dl.GetByte();
					break;
				case DataTypes.Binary:
				case DataTypes.Float:
				case DataTypes.Integer:
				{
					// A placeholder byte is read and discarded; Externalize writes 0 here.
					dl.GetByte();
					break;
				}
				case DataTypes.Packed:
				case DataTypes.Zoned:
					attr.zpNumericFormat = new DecNumZPRep(dl.GetLong());
					break;
			}
			attr.dbLength = dl.GetShort();
			switch(dtype)
			{
				case DataTypes.Char:
				case DataTypes.Date:
				case DataTypes.Time:
				case DataTypes.Timestamp:
				case DataTypes.DBCS:
					var charField = new CharField(attr.dbLength, 0);
					// Char-like fields take their byte length from a CharField built over the
					// database length, which consults the DataLink; zoned fields do the same with
					// precision and scale. Unicode uses the database length for both values.
					attr.fieldLength = charField.GetByteLength(dl);
					break;
				case DataTypes.Zoned:
					var zpField = new ZonedField(attr.fieldType.Precision, attr.fieldType.Scale, 0);
					attr.fieldLength = zpField.GetByteLength(dl);
					break;
				case DataTypes.Unicode:
					attr.fieldType.ByteLength = attr.dbLength;
					attr.fieldLength = attr.dbLength;
					break;
				default:
					attr.fieldLength = attr.dbLength;
					break;
			}
			attr.valOffset = dl.GetShort();

			attr.fieldUsage = new BitVector32(dl.GetByte());
			NameBufWrap name = new NameBufWrap();
			name.Read(dl);
			attr.name = new string(name.Value);
		}

		internal static void Externalize(DataLink dl, FieldAttr attr)
		{
			dl.PutByte((byte)attr.fieldType.DataType);

			switch(attr.fieldType.DataType)
			{
				case DataTypes.Char:
				case DataTypes.Float:
				case DataTypes.Integer:
				case DataTypes.Hex:
				case DataTypes.DBCS:
					// Only these types write the database length as the size short that
					// Materialize reads back. Packed, Zoned and Binary send precision and then
					// scale instead, and the remaining types send nothing here.
					dl.PutShort((short) attr.dbLength);
					break;
				case DataTypes.Packed:
				case DataTypes.Zoned:
				case DataTypes.Binary:
					dl.PutByte((byte) attr.fieldType.Precision);
					dl.PutByte((byte) attr.fieldType.Scale);
					break;
			}

			switch(attr.fieldType.DataType)
			{
				case DataTypes.Date:
				case DataTypes.Time:
					if(dl.PeerVersion > ProtoLevel.V4_3 )
						dl.PutByte((byte)attr.fieldType.DateTime);
					break;
				case DataTypes.DBCS:
					dl.PutByte((byte)attr.fieldType.Dbcs);
					break;
				case DataTypes.Binary:
				case DataTypes.Float:
				case DataTypes.Integer:
					dl.PutByte((byte)0x00);
					break;
				case DataTypes.Packed:
				case DataTypes.Zoned:
					// The numeric format value is narrowed through UInt32 to an int, filling the
					// long that Materialize reads.
					dl.PutLong((int)((UInt32)(attr.zpNumericFormat.Value)));
					break;
			}			

			dl.PutShort((short)attr.dbLength);
			dl.PutShort((short)attr.valOffset);
			dl.PutByte((byte)attr.fieldUsage.Data);
			var name = new NameBufWrap(attr.name);
			name.Write(dl);
		}
	}
}
