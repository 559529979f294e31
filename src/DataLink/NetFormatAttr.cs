namespace CYRIVO.DataGate.DataLink
{
	using System;
	using System.Collections;
	using System.IO;

	using CYRIVO.DataGate.Common;


	// *******************************************************************

	internal class NetFormatAttr : Serializeable
	{
		private readonly FormatAttr m_formatAttr;

		public NetFormatAttr(FormatAttr formatAttr)
		{
			this.m_formatAttr = formatAttr;
		}

		
		// *******************************************************************
		// *  Write
		// *******************************************************************
		public void Write(DataLink dl)
		{
			// Field order written here must match the order Materialize reads back, since the
			// stream carries no tags.
			Externalize(dl, this.m_formatAttr);
		}



		// *******************************************************************
		// *  Read
		// *******************************************************************
		public void Read(DataLink dl)
		{
			Materialize(dl, this.m_formatAttr);
		}



		// *******************************************************************
		// *  Materialize
		// *******************************************************************
		/// <summary>
		/// Revive a <see cref="FormatAttr"/> from <see cref="DataLink"/>.
		/// </summary>
		/// <param name="dl"><see cref="DataLink"/> instance to use.</param>
		/// <param name="attr"><see cref="FormatAttr"/> to be hydrated with data from the <paramref name="dl"/>.</param>
		public static void Materialize(DataLink dl, FormatAttr attr)
		{
			// first a set of scalars
			attr.Key				= new FieldRefs();				// Key Field Collection
			attr.Record				= new FieldRefs();				// Record Field Collection

			attr.DbRecordDataLength = dl.GetShort();				// length of a database record (data portion)
			attr.DbKeyLength		= dl.GetShort();				// length of a key

			attr.Record.Fields		= new FieldAttr[dl.GetShort()];	// number of (record) FIELDS
			attr.PrintFields		= new PrintFieldAttr[dl.GetShort()];
			attr.Key.Fields			= new FieldAttr[dl.GetShort()];
								

			ArrayList statusFields = new ArrayList(attr.Record.Fields.Length);
			ArrayList varyeLenFields = new ArrayList(attr.Record.Fields.Length);

			// Only peers newer than v171 send the 20-byte FormatID. For older peers it is neither
			// read nor written, and the field keeps whatever value it already had.
			if (dl.PeerVersion > ProtoLevel.v171)
			{ attr.FormatID = new byte[Constants.FormatIDLength]; dl.GetBytes(attr.FormatID, 0, Constants.FormatIDLength); }

			// Process Fields
			for (int f = 0; f < attr.Record.Fields.Length; f++)
			{
				FieldAttr fld = new FieldAttr();
				NetFieldAttr.Materialize(dl, fld);

				fld.ordinal = f;
				// Data offsets pack fields back to back, starting from RecordDataLength as it
				// stands. Starting at 0 with lengths 4, 10 and 2 gives offsets 0, 4 and 14, and a
				// RecordDataLength of 16.
				fld.valOffset = attr.RecordDataLength;
				attr.RecordDataLength += fld.fieldLength;
	
				// giving our field collection a field
				attr.Record.Fields[f] = fld;					// save to our collection
			}

			// Second Pass (status and varLen offsets are a bit tricky)
			for (int f = 0; f < attr.Record.Fields.Length; f++)
			{
				FieldAttr fld = attr.Record.Fields[f];

				if (fld.fieldUsage[(int)FieldUsages.NULLS])
				{
					int ordinal = statusFields.Add(fld);
					// Each status field gets a 4-byte slot after the data portion. With 16 data
					// bytes, two status fields sit at 16 and 20.
					fld.statusOffset = (4 * ordinal) + attr.RecordDataLength;
				}

				if (fld.fieldUsage[(int)FieldUsages.VARLEN])
				{
					int ordinal = varyeLenFields.Add(fld);
					// This is provisional. Variable-length slots come after all status slots, so
					// the block below shifts them once the status count is known.
					fld.varlenOffset = (4 * ordinal) + attr.RecordDataLength;
				}
			}

			attr.Record.StatusFields = (FieldAttr[])statusFields.ToArray(typeof(FieldAttr));
			attr.Record.VarlenFields = (FieldAttr[])varyeLenFields.ToArray(typeof(FieldAttr));

			int temp = attr.Record.StatusFields.Length * 4;

			// With 16 data bytes, two status fields and one variable-length field, the
			// variable-length slot moves from 16 to 24. FullRecordLength is then 16 + 8 + 4 = 28.
			if (temp > 0)
			{
				IEnumerator enu = varyeLenFields.GetEnumerator();
				while (enu.MoveNext())
					((FieldAttr)enu.Current).varlenOffset += temp;
			}

			attr.FullRecordLength = attr.RecordDataLength + (statusFields.Count * 4) + (varyeLenFields.Count * 4);
		
			// -- Fill up PRINTFIELD attrs
			
			for (int d = 0; d < attr.PrintFields.Length; d++)
			{
				// Print fields follow all record fields in the stream, matching Externalize.
				PrintFieldAttr pf = new PrintFieldAttr();
				NetPrintFieldAttr.Materialize(dl, pf);
				attr.PrintFields[d] = pf;
			}

			// -- Create the KEY section

			statusFields = new ArrayList(attr.Key.Fields.Length);
			varyeLenFields = new ArrayList(attr.Key.Fields.Length);

			// First Pass
			for (int f = 0; f < attr.Key.Fields.Length; f++)
			{
				// Each key field arrives as an index into Record.Fields. The index is
				// range-checked because it comes from the peer.
				int pos = dl.GetShort();

				if (pos < 0 || pos >= attr.Record.Fields.Length)
					throw new InvalidDataException("Key field position is outside the record field range.");

				// Key offsets are set on the copy, not on the entry in Record.Fields. A key
				// field's offsets are relative to the key buffer, not the record.
				FieldAttr fld = attr.Record.Fields[pos].Copy();
				fld.ordinal = f;
				fld.valOffset = attr.KeyLength;
				attr.KeyLength += fld.fieldLength;
				attr.Key.Fields[f] = fld;
			}

			// Second Pass (status and varLen offsets are a bit tricky)
			for (int f = 0; f < attr.Key.Fields.Length; f++)
			{
				FieldAttr fld = attr.Key.Fields[f];

				// This is the same slot layout as the record: key data, then 4-byte status slots,
				// then variable-length slots.
				if (fld.fieldUsage[(int)FieldUsages.NULLS])
				{
					int ordinal = statusFields.Add(fld);
					fld.statusOffset = (4 * ordinal) + attr.KeyLength;
				}

				if (fld.fieldUsage[(int)FieldUsages.VARLEN])
				{
					int ordinal = varyeLenFields.Add(fld);
					fld.varlenOffset = (4 * ordinal) + attr.KeyLength;
				}
			}

			attr.Key.StatusFields = (FieldAttr[])statusFields.ToArray(typeof(FieldAttr));
			attr.Key.VarlenFields = (FieldAttr[])varyeLenFields.ToArray(typeof(FieldAttr));

			temp = attr.Key.StatusFields.Length * 4;

			if (temp > 0)
			{
				IEnumerator enu = varyeLenFields.GetEnumerator();
				while (enu.MoveNext())
					((FieldAttr)enu.Current).varlenOffset += temp;
			}

			attr.FullKeyLength = attr.KeyLength + (statusFields.Count * 4) + (varyeLenFields.Count * 4);

			// -- and the Usage flags (ascending; descending; unique...)

			attr.KeyUsages = new KeyUsages[attr.Key.Fields.Length];

			// Peers at v11 or older send no usage bytes, so every key field gets 0xFF instead.
			// Externalize skips the bytes under the same condition.
			for (int k = 0; k < attr.KeyUsages.Length; k++)
				attr.KeyUsages[k] = (KeyUsages)(dl.PeerVersion > ProtoLevel.Ver11 ? dl.GetByte() : 0xFF);
		}

		
		// *******************************************************************
		// *  Externalize
		// *******************************************************************
		public static void Externalize(DataLink dl, FormatAttr attr)
		{
			dl.PutShort(attr.DbRecordDataLength);
			dl.PutShort(attr.DbKeyLength);

			// A null field array is sent as a count of 0.
			int numFields = attr.Record.Fields == null ? 0 : attr.Record.Fields.Length;
			int numPrintFields = attr.PrintFields == null ? 0 : attr.PrintFields.Length;
			int numKeyFields = attr.Key.Fields == null ? 0 : attr.Key.Fields.Length;

			dl.PutShort(numFields);
			dl.PutShort(numPrintFields);
			dl.PutShort(numKeyFields);

			// This must use the same version test as Materialize, or every byte after it is
			// misaligned.
			if (dl.PeerVersion > ProtoLevel.v171)
			{ dl.PutBytes(attr.FormatID, 0, Constants.FormatIDLength); }

			// -- Record Field section
			
			// Do the 'FieldAttr'  section. Since we have the object already in memory, we simply have
			//  a Serializable object write itself... (this goes for the print fields too)

			for (int f = 0; f < numFields; f++)
				NetFieldAttr.Externalize(dl, attr.Record.Fields[f]);

			// -- PrintField section

			for (int f = 0; f < numPrintFields; f++)
				NetPrintFieldAttr.Externalize(dl, attr.PrintFields[f]);


			// -- loop over KEY fields section. We need to put on the stream the order of the
			//     situation. Since we are using the POSITION in the field array of a KEY field, we
			//     need to find it in the ARR FldAttrs...

			int pos = 0;
			// The name search starts again at the first record field for each key field, so key
			// fields may come in any order. Names compare case-insensitively.
			for (int f = 0; f < numKeyFields; )
			{
				string fieldName = attr.Key.Fields[f].name;
				pos = 0;

				// Lets find the field location in that one we are about to send
				for (; !fieldName.Equals(attr.Record.Fields[pos].name, StringComparison.OrdinalIgnoreCase); pos++);

				// pos is the positional number of the field
				dl.PutShort(pos);

				// Let's step pass the repetative data
				f++;
				// This step moves past the matched record field.
				pos++;
			}

			// -- Key/Index attribute section
			
			if (dl.PeerVersion > ProtoLevel.Ver11)
			{
				// These bytes are written only for peers above v11, mirroring the read side.
				for (int k = 0; k < attr.KeyUsages.Length; k++)
					dl.PutByte((int)attr.KeyUsages[k]);
			}
		}
	}
}
