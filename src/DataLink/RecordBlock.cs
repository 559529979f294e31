namespace CYRIVO.DataGate.DataLink {
	using System;
    using Common;
    using DataType = Common.DataTypes;

    /**
     * These classes provide the buffering for DataGate I/O verbs.  The user provides an instance of RecordBlock
     * to the I/O verb and DataGate.Net will fill the buffers and return them to the user.
     * The RecordBlock type determines by the file AttrGet attributes reply buffer  
     */
    internal abstract class RecordBlock : IRecordBlock {
        /// <summary>
        /// Target bytes per block when no record count is given, e.g. 6144 / 100-byte records gives
        /// 61 records.
        /// </summary>
        private const int DEFAULT_BLOCKING_FACTOR = 6144;

        public abstract void FlushBuffer(DataLink dl);
        public abstract void FillBuffer(int cRecords, int cFirstKeyBytes, DataLink dl);

        public event EventHandler BufferFullHandler;
        
        /**
         * Create the correct type of RecordBlock depending on the file type.
         */
        public static RecordBlock NewRecordBlock(FileAttr fileAttr, int cRecords) {
			// Merge files hold several record formats, so each record carries a format index and a
			// per-format length.
			if (fileAttr.FileType == AdgSubTypes.Merge)
            {
                return new MFRecordBlock(fileAttr.FormatAttrs, (int)fileAttr.MaxFullRecordLength, (int)fileAttr.MaxFullKeyLength, cRecords);
            }
            // Single-format files use format 0 only; its data length may be shorter than the slot
            // size RecordLength.
            return new SFRecordBlock(fileAttr.FormatAttrs[0].FullRecordLength, (int)fileAttr.MaxFullRecordLength, (int)fileAttr.MaxFullKeyLength, cRecords);
        }

        /**
         * Create a new record block.
         */
        protected RecordBlock(int cRecordBytes, int cKeyBytes, int cRecords) {
            RecordLength = cRecordBytes;
            // If there is no block factor supplied, compute one
            if (cRecords < 1) cRecords = Math.Max(RecordBlock.DEFAULT_BLOCKING_FACTOR / cRecordBytes, 1);
            Bytes = new byte[RecordLength * cRecords];
            FirstKey = new byte[cKeyBytes];
            Formats = new int[cRecords];
            Rrns = new int[cRecords];
            RecordCount = 0;
            FirstKeyByteCount = 0;
            CurrentRecord = 0;
        }
        /// <summary>
        /// This constructor allocates no arrays, so Bytes, Formats and Rrns stay null and buffer
        /// members must not be used.
        /// </summary>
        protected RecordBlock(int cBytesInOneRecord) {
            RecordLength = cBytesInOneRecord;
        }

        public int CurrentWriteOffset { get { return RecordCount * RecordLength; } }
        public int CurrentReadOffset { get { return CurrentRecord * RecordLength; } }
    
        /**
         * This is the current record in this block that will be processed by DataGate.Net.
         * It is the index into the Bytes, Formats, and Rrns array to find the read record.
         */
        public int CurrentRecord { get; set; }
    
        /**
         * Buffers will use this for 1st key with a nested DataAccess.
         */
        public byte[] FirstKey { get; private set; }

        /**
         * Data Access uses this block to read (pre-loaded for write) records.
         */
        public byte[] Bytes { get; }

        /**
         * These apply to the all files opened at or beneath this accessor.
         * Used only during read access since records always belong to this view.
         */
        protected int[] Formats { get; } // Supplied for Multi-Format files only
        protected int[] Rrns { get; } // Relative record numbers for both read and write.
    
        protected int RecordLength { get; }

        /**
         * Sets a new buffer size for a new First Key length.  This is used by Sets that read
         * the FirstKey and by setting the record length.
         * @param cKeyBytes length of the First Key
         */
        public void SetNewKey(int cKeyBytes) {
            FirstKey = new byte[cKeyBytes];
        }

        public bool IsValidForRead { get { return RecordCount > 0; } }
        public bool IsValidForWrite { get { return RecordCount < RecordCapacity; } }
        /// <summary>
        /// CurrentRecord -1 makes CurrentRRN and CurrentFormatIndex throw until a new read sets it.
        /// </summary>
        public void Invalidate() { RecordCount = 0; CurrentRecord = -1; }

        public int RecordCapacity { get { return Bytes.Length / RecordLength; } }
        public int RecordCount { get; private set; } // Next available record to add

        /**
         * This is used only on write.  It adds an additional record to the buffer after we
         * have serialized it there.
         * @return the number of records now in the block.
         */
        public int RecordAdded(int iFormat) {
            // On write, Rrns holds each record's format index instead of a record number, which
            // MFRecordBlock.FlushBuffer relies on.
            Rrns[RecordCount++] = iFormat;
            // Fires as soon as the last slot fills, so a handler can flush before the next record
            // is added.
            if (RecordCount >= RecordCapacity) OnFull(EventArgs.Empty);
            return RecordCount;
        }
        protected virtual void OnFull(EventArgs e) {
            BufferFullHandler?.Invoke(this, e);
        }

        /**
         * These are the attributes of the buffer as it is assigned to the next LinkData Write or Read...
         */

        // RRN is the number of records to send for Write or the number received 
        public int SyncRRN {
            // Slot 0 doubles as the sync value, so setting SyncRRN overwrites the first record's
            // number or format.
            get { return Rrns[0]; }
            set { Rrns[0] = value; }
        }

        // Format index is for multi-format only and is only used when writes and reads start
        public int SyncFormat {
            get { return Formats[0]; }
            set { Formats[0] = value; }
        }

        // These are attributes of the current record in the block...
        public int CurrentFormatIndex { get { return Formats[CurrentRecord]; } }
        public int CurrentRRN { get { return Rrns[CurrentRecord]; } }

        /**
         * This is the number of bytes the Host sends in the First Key field in our buffer.
         * Only used in Reading.
         */
        public int FirstKeyByteCount { get; set; }

        /**
         * Use this function to prepare for the next round of I/O.  This is used when we are dealing
         * with a new key and when a Insert overflows the buffer.
         */
        public void NullFirstKeyBytes() {
            FirstKeyByteCount = 0;
            // Clears the shared slot 0 used by SyncRRN as well as the key byte count.
            Rrns[0] = 0;
        }

        private void CheckRecordCount(int cRecords) {
            // Guards against a host count larger than the buffers, which would otherwise write
            // past the arrays.
            if (cRecords < 0 || cRecords > RecordCapacity || cRecords > Rrns.Length || cRecords > Formats.Length) {
                throw new ArgumentOutOfRangeException("cRecords");
            }
        }

        /**
         * This is the buffer for Single format IO calls.
         */
        private class SFRecordBlock : RecordBlock {
            private readonly int m_cDataBytes;
            public SFRecordBlock(int cRecordDataBytes, int cRecordBytes, int cKeyBytes, int cRecords)
                : base(cRecordBytes, cKeyBytes, cRecords) {
                m_cDataBytes = cRecordDataBytes;
            }

            public override void FlushBuffer(DataLink dl) {
                // Each record sits in a RecordLength slot, but only the m_cDataBytes of data are
                // sent, e.g. slot 120 with data 100 sends 100 bytes per record.
                for (int i = 0; i < RecordCount; ++i) dl.PutBytes(Bytes, i * RecordLength, m_cDataBytes);
                Invalidate();
            }
            public override void FillBuffer(int cRecords, int cFirstKeyBytes, DataLink dl) {
                CheckRecordCount(cRecords);
                RecordCount = cRecords;
                FirstKeyByteCount = cFirstKeyBytes;

                for (int i = 0; i < cRecords; ++i) dl.GetBytes(Bytes, i * RecordLength, m_cDataBytes);
                // Record numbers follow all record data in the reply, one per record.
                dl.GetLongs(Rrns, 0, RecordCount);
            }
        }
        /**
        * This is the buffer for multi-format IO calls.
        */
        private class MFRecordBlock : RecordBlock {
            private readonly FormatAttr[] m_aFormatAttr;
            public MFRecordBlock(FormatAttr[] formatAttrs, int cRecordBytes, int cKeyBytes, int cRecords)
                : base(cRecordBytes, cKeyBytes, cRecords) {
                m_aFormatAttr = formatAttrs;
            }

            public override void FlushBuffer(DataLink dl) {
                for (int i = 0; i < RecordCount; ++i) {
                    int iFormat = Rrns[i];
                    // Each record is preceded by its format index byte, taken from Rrns as stored
                    // by RecordAdded.
                    dl.PutByte(iFormat);
                    FormatAttr att = m_aFormatAttr[iFormat];
                    dl.PutBytes(Bytes, i * RecordLength, att.FullRecordLength);
                }
                Invalidate();
            }
            public override void FillBuffer(int cRecords, int cFirstKeyBytes, DataLink dl) {
                CheckRecordCount(cRecords);
                RecordCount = cRecords;
                FirstKeyByteCount = cFirstKeyBytes;
                for (int i = 0; i < RecordCount; ++i) {
                    int iFormat = dl.GetByte();
                    // The index comes from the host, so it is checked before indexing the format
                    // table.
                    if (iFormat < 0 || iFormat >= m_aFormatAttr.Length) {
                        throw new System.IO.InvalidDataException("Record format index is out of range.");
                    }
                    Formats[i] = iFormat;
                    FormatAttr att = m_aFormatAttr[iFormat];
                    // A format longer than the slot would overflow into the next record or past
                    // the buffer.
                    if (att.FullRecordLength < 0 || att.FullRecordLength > RecordLength) {
                        throw new System.IO.InvalidDataException("Record length exceeds the record block size.");
                    }
                    dl.GetBytes(Bytes, i * RecordLength, att.FullRecordLength);
                }
                dl.GetLongs(Rrns, 0, RecordCount);
            }
        }

    }
}
