using System;
using System.Data;
using System.Xml;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink {
	/// <summary>
	/// Based upon the already past-existent AccessFile class,
	/// this is basically a DataGate cloud file handler class
	/// that is reponsibe for record blocked read/write operations.
	/// </summary>
	class BlockReadFile : BlockFile {
		//-------------------
		int m_senseOfLastRead;
		/// <summary>
		/// Stays true until the first block read succeeds; while true, ReadSequential never carries
		/// the last record over into the next request.
		/// </summary>
		bool m_firstFault;
		KeyProfile m_keyInfo;

		//-------
		public BlockReadFile(ClientDataLink dl, FileAttr fileAttr, int blFactor, KeyProfile keyPro)
			: base(dl, fileAttr, blFactor) {
			m_senseOfLastRead = 0; // Reset to unknown
			// The first block fetch sends a null-filled first key instead of one taken from a
			// buffered record.
			m_firstFault = true;		// Feed the right kind of first key to jumpstart reads
			m_keyInfo = keyPro;
		}
		// This version of Open serves AdgDataSet class
		public override void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr, string queryFile, string query, string[] queryKeys, KeyUsages[] queryUsages, AdgDataSet ds) {
			// Holding the Recs lock keeps reads on this file from seeing the key profile half
			// rebuilt.
			lock (Recs) {
				base.Open(filePath, memberName, mode, openAttr, fileAttr, queryFile, query, queryKeys, queryUsages, ds);
				if (queryKeys != null) {
					// A query with keys can change the key layout, so the profile is rebuilt from
					// the attributes in effect after the base open.
					m_keyInfo = new KeyProfile(CurrentFileAttr);
				}
			}
		}
		#region Private static helper methods

		static private void ExtractRecordKeyData(DataRow record, AdgKeyTable theKey) {
			foreach (DataColumn column in theKey.DataTable.Columns) {
				theKey.Row[column] = record[column.ColumnName];
			}
		}

		//-------
		private DataRow GetCurrentRecord(AdgDataSet userDs) {
			// Get active row
			DataRow currentRecord = userDs.PrepareRow(Recs.CurrentFormatIndex); // table data

			// Deserialize data into active row
			GetMarshaller(userDs).GetRecord(Recs.CurrentFormatIndex, currentRecord);

			return currentRecord;
		}
		//-------
		private AdgKeyTable GetCurrentRecordKey(AdgDataSet userDs) {
			DataRow currentRecord = GetCurrentRecord(userDs);

			AdgKeyTable currentKey = userDs.NewKeyTable(Recs.CurrentFormatIndex);
			ExtractRecordKeyData(currentRecord, currentKey);
			return currentKey;
		}
		//-------
		private static bool KeysEqual(AdgKeyTable lhs, AdgKeyTable rhs, int cKeyParts) {
			for (int i = 0; i < cKeyParts; i++) {
				object lhsField = lhs.Row[i];
				if (!(lhsField is Array)) {
					if (!lhsField.Equals(rhs.Row[i])) { return false; }
				}
				else {
					Array lhsArray = lhsField as Array;
					Array rhsArray = rhs.Row[i] as Array;
					for (int j = 0; j < lhsArray.Length; j++) {
						if (!lhsArray.GetValue(j).Equals(rhsArray.GetValue(j))) {
							return false;
						}
					}
				}

			}
			return true;
		}
		//-------
		private static int GetDbKeyLength(FormatAttr formatAttr, int cKeyParts) {
			int accLength = 0;

			// Calculate raw key length for the given format
			for (int i = 0; i < cKeyParts; i++) {
				accLength += formatAttr.Key.Fields[i].dbLength;
			}
			return accLength;
		}
		#endregion

		#region Overriding record level sequential access behavior

		//-------
		// To support read record level jumpstarting
		private void ReadSequentialEqualJumpstart(AdgDataSet ds, ReadEqualMode mode, LockRequest lockReq, AdgKeyTable keyTable
			, byte[] syncKey, int syncKeyLength, int syncRRN
			) {
			DataLink dl = AccessFile.CurrentDataLink;
			// Holding the link lock keeps the positioning request and the raw record transfer that
			// follows from interleaving with other traffic on the connection.
			lock (dl) { // Since this mechanism boosts up communication performance largely, this kind of lock access mechanism shold be used
				AccessFile.ReadSequentialEqual(mode, lockReq, keyTable, syncKey, syncKeyLength, syncRRN);
				Recs.Invalidate(); // Forget old stuff

				// Keep the current key for the next sync key
				FormatAttr curFormatAttr = CurrentFileAttr.FormatAttrs[base.CurrentFormatIndex];
				// The record found by the server is placed as the only entry of the block, at slot
				// 0.
				dl.GetBytes(Recs.Bytes, 0, curFormatAttr.FullRecordLength);
				Recs.RecordAdded(0);
				// Setting -1 makes the following ReadSequential step to slot 0, which lands on the
				// record just stored.
				Recs.CurrentRecord = -1;
				m_senseOfLastRead = mode == ReadEqualMode.PreviousEqual ? -1 : 1; // Save last direction
				Recs.SyncFormat = base.CurrentFormatIndex; // Save format
				Recs.SyncRRN = base.RRN; // save RRN

				// Read a records in the next/prev direction
				// Why do we need an extra read here? We have already read the records needed
				// We have to know which RRN the current record has. For read sequential generation is desiganed to be advanced automatically.
				// So in order to keep literaly the same behavior as the current RRN, we have to move one step before.
				ReadSequentialMode seq = mode == ReadEqualMode.NextEqual ? ReadSequentialMode.Next : ReadSequentialMode.Previous;
				// This read goes through the buffer and establishes the current RRN. Its key
				// becomes the sync key for later block requests.
				ReadSequential(ds, seq, lockReq); // Get a record to extract its key below and keep the RRN for sync
				// Generate a sync key from the record read above
				AdgKeyTable syncKeyTable = ds.NewKeyTable(Recs.SyncFormat); // where syncKeyFormat is the current buffered record format index
				// copy the full key
				foreach (DataColumn col in syncKeyTable.DataTable.Columns) {
					// Generate a sync key table from the record read above
					syncKeyTable.Row[col.ColumnName] = ds.ActiveRow[col.ColumnName];
				}
				// Every column of the key table is filled, so the sync key uses all key parts.
				syncKeyTable.KeyPartCount = syncKeyTable.DataTable.Columns.Count;

				// Serialise sync key without incrementing RRN
				KeyBlock kb = new KeyBlock(Recs.FirstKey);
				BlockDataLink origBlockProps = BlockProps;
				try {
					// Set buffer to fill and marshaller to use
					BlockProps = new BlockDataLink(kb, dl);
					NetKeyTable table = new NetKeyTable(GetMarshaller(ds));
					table.SetBufferAndFormat(syncKeyTable, Recs.SyncFormat);

					table.Write(dl);
				}
				finally {
					BlockProps = origBlockProps;
				}

				// Keep the key buffer length
				int kpCount = Math.Min(syncKeyTable.KeyPartCount, curFormatAttr.Key.Fields.Length);
				// The byte count cannot exceed the format's own key field count, even if the key
				// table has more columns.
				Recs.FirstKeyByteCount = GetDbKeyLength(curFormatAttr, kpCount);
			}
		}
		//-------
		// To support read record level jumpstarting
		private void ReadSequentialEqualCurrentKeySync(AdgDataSet ds, ReadEqualMode mode, LockRequest lockReq, AdgKeyTable keyTable) {
			// The sync key comes from the record currently positioned, limited to the key part
			// count of its format.
			AdgKeyTable currentKey = GetCurrentRecordKey(ds);
			currentKey.KeyPartCount = m_keyInfo.KeyPartCount(CurrentFormatIndex);

			// Keep the current key for the next sync key
			Recs.SyncFormat = CurrentFormatIndex; // Save format
			Recs.SyncRRN = RRN; // save RRN

			// Serialise sync key without incrementing RRN
			KeyBlock kb = new KeyBlock(Recs.FirstKey);
			BlockDataLink origBlockProps = BlockProps;
			try {
				DataLink dl = AccessFile.CurrentDataLink;
				lock (dl) {
					BlockProps = new BlockDataLink(kb, dl);
					NetKeyTable table = new NetKeyTable(GetMarshaller(ds));
					// Set buffer to fill and marshaller to use
					table.SetBufferAndFormat(currentKey, Recs.SyncFormat);
					table.Write(AccessFile.CurrentDataLink);
				}
			}
			finally {
				BlockProps = origBlockProps;
			}

			// Keep key length for sync key
			FormatAttr curFormatAttr = CurrentFileAttr.FormatAttrs[Recs.SyncFormat];
			int kpCount = m_keyInfo.KeyPartCount(Recs.SyncFormat);
			Recs.FirstKeyByteCount = GetDbKeyLength(curFormatAttr, kpCount);

			// Positions on the server with the key and RRN just serialized into FirstKey.
			ReadSequentialEqualJumpstart(ds, mode, lockReq, keyTable, Recs.FirstKey, Recs.FirstKeyByteCount, Recs.SyncRRN);
		}
		//-------
		// To support regular read equal mechanism
		private void ReadSequentialEqualKeyCompare(AdgDataSet ds, ReadEqualMode mode, LockRequest lockReq, AdgKeyTable keyTable, int iKeyFormat, int cKeyParts) {
			ReadSequentialMode seq = mode == ReadEqualMode.NextEqual ? ReadSequentialMode.Next : ReadSequentialMode.Previous;
			ReadSequential(ds, seq, lockReq);

			AdgKeyTable curKey = ds.NewKeyTable(Recs.CurrentFormatIndex);
			ExtractRecordKeyData(ds.ActiveRow, curKey);
			curKey.KeyPartCount = m_keyInfo.KeyPartCount(Recs.CurrentFormatIndex);

			// If there is a format-all request and the current record has different format, check the common factors
			if (FormatRequested == -1 && Recs.CurrentFormatIndex != iKeyFormat) {
				// We shall check only common key parts in this condition
				cKeyParts = Math.Min(cKeyParts, m_keyInfo.CommonKeyPartCount);
			}

			if (!KeysEqual(keyTable, curKey, cKeyParts)) {
				// A non-matching record must not stay in the data set, so the row just appended is
				// removed before end of file is reported.
				ds.DeleteRow(ds.GetFormatName(Recs.CurrentFormatIndex), ds.ActiveRow.Table.Rows.Count - 1);
				Recs.Invalidate(); // Forget old stuff
				throw new dgException(dgErrorNumber.dgEaEOF);
			}
		}
		#endregion

		#region IReadEqual Members

		//--------
		// Read equal counting the number of key parts
		public override void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lockReq, AdgKeyTable keyTable) {
			lock (Recs) { // lock Recs
				//
				// Since we need to take care of an indirection for read sequential cases, we want to know if this is kind of first case or not.
				//
				if (!Recs.IsValidForRead) {
					// If Recs is not valid, we simply calls jumpstart equal read nevertheless if rec lvl is enabled or dat lvl is enabled or not
					ReadSequentialEqualJumpstart(ds, mode, lockReq, keyTable, null, 0, 0);
				}
				else {
					const int tilKeyFound = -1; // all fields of keys to be compared present loop til found, throw exception if eof
					bool keyPassed = keyTable != null && keyTable.KeyPartCount > 0;
					int keyPartsToRead;
					int formatToUse;
					if (keyPassed) {
						keyPartsToRead = keyTable.KeyPartCount;
						formatToUse = FormatRequested;
					}
					else {
						keyPartsToRead = m_keyInfo.KeyPartCount(CurrentFormatIndex); // Fill up by current key
						formatToUse = CurrentFormatIndex;
					}
					// Convert from any to format #0
					int normalFormat = formatToUse == tilKeyFound ? 0 : formatToUse;

					// Is the current key parts length enough for the requested key?
					if (m_keyInfo.ComparableKeyPartCount(normalFormat) < keyPartsToRead) { // the number of key parts can not be compared
						ReadSequentialEqualCurrentKeySync(ds, mode, lockReq, keyTable);
					}
					else {
						// Keys for comparison will be setup
						if (!keyPassed) {
							keyTable = GetCurrentRecordKey(ds);
							keyTable.KeyPartCount = keyPartsToRead;
						}

						ReadSequentialEqualKeyCompare(ds, mode, lockReq, keyTable, formatToUse, keyPartsToRead);
					}
				} // is read layer valid
			} // lock Recs
		} // func ReadSequentialEqual
		#endregion
		#region IReadRange Members
		public override void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lockReq, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) {
			lock (Recs) { // lock Recs
				// A range replaces everything buffered; the block is refilled by the range
				// request.
				Recs.Invalidate(); // Forget everything
				AccessFile.ReadRangeRecordArray(Recs, mode, lockReq, firstKey, rangeFirst, lastKey, rangeLast);
				// For a Last range the block is walked backwards, so later steps subtract from the
				// slot index.
				m_senseOfLastRead = mode == RangeMode.Last ? -1 : 1; // Save last direction
				Recs.CurrentRecord = -1;

				ReadSequentialMode sequentialMode = mode == RangeMode.Last ? ReadSequentialMode.Previous : ReadSequentialMode.Next;
				ReadSequential(ds, sequentialMode, lockReq);
			} // lock Recs
		} // func ReadRange
		#endregion
		#region IReadSequential Members
		public override void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lockReq) {
			lock (Recs) { // lock Recs
				switch (mode) {
					case ReadSequentialMode.Next:
					case ReadSequentialMode.First:
					case ReadSequentialMode.Previous:
					case ReadSequentialMode.Last:
						ReadSequential(mode, lockReq);

						// Serialize record fileld values in Dgo's XML encoding for a specified format
						int formatIndex = Recs.CurrentFormatIndex;
						GetMarshaller(ds).GetRecord(formatIndex, xw);
						break;
					default:
						Recs.Invalidate(); // Forget old stuff
						AccessFile.ReadSequential(xw, ds, mode, lockReq);
						break;
				}
			} // lock Recs
		}
		//---------
		/// <summary>Read ra Record to DataSet Active Row in reference to indicators
		/// in Record Format Designator ((Ddf)-Dsf convention)</summary>
		public override void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lockReq) {
			lock (Recs) { // lock Recs
				switch (mode) {
					case ReadSequentialMode.Next:
					case ReadSequentialMode.First:
					case ReadSequentialMode.Previous:
					case ReadSequentialMode.Last:
						ReadSequential(mode, lockReq);

						// Get active row
						DataRow currentRecord = GetCurrentRecord(ds); // table data

						// Add current record which is prepared a bit earlier into the dataset
						ds.AddPreparedRowAndSetActive(Recs.CurrentFormatIndex);
						break;
					default:
						Recs.Invalidate(); // Forget old stuff
						AccessFile.ReadSequential(ds, mode, lockReq);
						break;
				}
			} // lock Recs
		}

		//--------
		private void ReadSequential(ReadSequentialMode mode, LockRequest lockReq) {
			// startOff is the direction in absolute terms. m_senseOfLastRead is the direction the
			// buffer was filled in, and their product gives the step in slot order.
			int startOff = (mode == ReadSequentialMode.Previous || mode == ReadSequentialMode.Last) ? -1 : 1;

			// Keep reading until a record of the requested format is found
			bool readAgain = true;
			// Loops until a record of the requested format turns up, because a block can contain
			// records of other formats.
			for (int searchOff = startOff; readAgain; )
			{
				int rec = Recs.CurrentRecord + m_senseOfLastRead * searchOff;

				// We may have to read anoter block
				// We need to read block if we have read a record which has different RRN
				bool recordOutOfBlock = (rec >= Recs.RecordCount || rec < 0);
				if (!Recs.IsValidForRead || mode == ReadSequentialMode.First || mode == ReadSequentialMode.Last || recordOutOfBlock) {
					bool copyLast;
					// When the read reverses direction past the block edge, the last record is
					// carried into the request as its starting point; the first read and
					// First/Last never do this.
					if (recordOutOfBlock && m_senseOfLastRead != searchOff
						&& Recs.IsValidForRead && mode != ReadSequentialMode.Last && mode != ReadSequentialMode.First && !m_firstFault) {
						copyLast = true;
					}
					else {
						// We cannot orocess the first key record so far, because the internal logic is not completed.
						// To escape this situation we need just null fill the first key mem block.
						Recs.NullFirstKeyBytes();
						copyLast = false;
					}

					// the record requested is not in the buffer
					try {
						AccessFile.ReadSequentialRecordArray(Recs, mode, lockReq, copyLast);
					}
					catch {
						// A failed fetch may leave a partly filled buffer, so it is invalidated
						// before the error propagates.
						Recs.Invalidate(); // Forget old stuff which partially gotten
						throw;
					}

					m_firstFault = false;
					m_senseOfLastRead = startOff; // Save last direction
					// A fresh block always starts at slot 0, in the direction the block was
					// requested.
					Recs.CurrentRecord = 0;
				}
				else {
					// read records from the buffer
					Recs.CurrentRecord = rec;
				}

				bool diffFormatRead = AccessFile.FormatRequested != -1 && AccessFile.FormatRequested != Recs.CurrentFormatIndex;
				readAgain = diffFormatRead;
			}
		}
		#endregion

		//---------
		#region Get Virtual File Offset
		public override int RRN {
			get {
				lock (Recs) { // lock Recs
					// While the buffer is valid, position comes from the buffered record and not
					// from the base file, which is ahead by a whole block.
					return Recs.IsValidForRead ? Recs.CurrentRRN : base.RRN;
				} // lock Recs
			}
		}
		//---------
		public override int CurrentFormatIndex { // read from current record
			get {
				lock (Recs) { // lock Recs
					return Recs.IsValidForRead ? Recs.CurrentFormatIndex : base.CurrentFormatIndex;
				} // lock Recs
			}
		}
		//---------
		public override int FormatRequested {
			get { return AccessFile.FormatRequested; }
		}
		//---------
		public override int FormatToUse {
			get {
				return AccessFile.FormatToUse;
			}
		}

		#endregion

		//#########################################################################
		private class KeyBlock : IRecordBlock {
			/// <summary>
			/// Wraps a key buffer so key serialization can reuse the block link. Offsets are always
			/// 0, and filling or flushing is not supported.
			/// </summary>
			public KeyBlock(byte[] keyBuffer) { Bytes = keyBuffer; }
			public KeyBlock(int cKeyBytes) : this(new byte[cKeyBytes]) { }
			public bool IsValidForRead { get { return true; } }

			public bool IsValidForWrite { get { return true; } }
			public byte[] Bytes { get; }
			public int CurrentReadOffset { get { return 0; } }
			public int CurrentWriteOffset { get { return 0; } }
			public void FlushBuffer (DataLink dl) { throw new NotSupportedException (); }
			public void FillBuffer (int cRecords, int cFirstKeyBytes, DataLink dl) { throw new NotSupportedException (); }
		} // class KeyBlock
	} // class BlockReadFile
} // namespace CYRIVO.DataGate.DataLink
