/*
 * Serves a server cursor's rows one at a time out of locally buffered blocks. Each fetch runs a
 * cursor-fetch command for BatchSize rows and wraps the result in a SqlFetchBlock read through a
 * SqlFetchBlockReader. Forward reads walk the block from the top and backward reads from the
 * bottom, and running off either end triggers the next fetch. Close, ReOpen and Dispose drop the
 * buffered reader.
 */
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlCursorBufferingManager : SqlCursorManager
    {
        private const int MaxPacketSize = 16383;

    #region Data

        private SqlFetchBlockReader m_currentReader;
        internal readonly int       m_blockFactor;
        private int?                m_batchSize;
        private bool                m_fetchedForward;

    #endregion

    #region Ctor

        public SqlCursorBufferingManager(SqlFileDataCommon file, ServerCursors cursorType, int blockingFactor, AccessMode mode, LockRequest lr) 
            : base(file, cursorType, mode, lr)
        {
            m_blockFactor = blockingFactor;
            // Zero is rejected. -1 or any other value below one selects the automatic batch size
            // computed in BatchSize.
            if (m_blockFactor == 0) throw new ApplicationException("omit blocking specified.");

            Init();
        }

        #endregion

        private void Init()
        {
            m_batchSize = null;
            m_currentReader = null;
        }

        private int BatchSize
        {
            get
            {
                // Computed once and cached. Init clears the cache so the next access recomputes
                // it.
                if (!m_batchSize.HasValue)
                {
                    m_batchSize = m_blockFactor;

                    // Automatic mode sizes the batch so one fetch fits a network packet. The
                    // column file subtracts protocol overhead from the session packet size and
                    // divides by the row length, giving at least one row.
                    if (m_blockFactor == -1
                     || m_blockFactor < 1) // automatic mode: optimal
                    {
                        var colFile   = FileData.ColumnAttributes;
                        var packSize  = CommandHelper.GetPacketSize(SqlSession, out var encrypted);
                        m_batchSize   = colFile.GetOptimalFetchBufferCount(packSize, encrypted);
                    }
                }

                return m_batchSize.Value;
            }
        }

        private SqlFetchBlockReader CurrentReader
        {
            get { return m_currentReader; }
            set
            {
                // Assigning disposes the previous reader, and with it its block's data reader and
                // command.
                m_currentReader?.Dispose();
                m_currentReader = value;
            }
        }

        private void FetchBatch(FetchType verb, ColumnConverters colConverters)
        {
            // First and Next place the reader above the new block so GetNext walks down. Last and
            // PrevNoAdjust place it below so GetPrev walks up.
            var reqPos = FetchBlockPosition.Top;
            switch (verb)
            {
                case FetchType.First:
                case FetchType.Next:
                    break;

                case FetchType.Last:
                case FetchType.PrevNoAdjust:
                    reqPos = FetchBlockPosition.Bottom;
                    break;
                
                default:
                    throw new ArgumentOutOfRangeException("verb");
            }

            // Lets GetNextRow tell a short forward block, which marks the end of the table, apart
            // from a block fetched backwards.
            m_fetchedForward = reqPos == FetchBlockPosition.Top;
            var cmdText = string.Format(SqlScript.Culture, SqlScript.CursorFetch, m_cursorHandle, (int)verb, 1, BatchSize);
            // Releases the previous block's open reader before the new command runs on the same
            // session.
            CurrentReader = null;
            var readerBlock = SqlFetchBlock.FromCommand(CommandHelper.GetDatabaseCommand(SqlSession, null, cmdText), BatchSize, colConverters);
            CurrentReader = new SqlFetchBlockReader(readerBlock, reqPos);
        }

        /// <summary>
        /// A null item array means no row was available, which is reported as false and leaves the
        /// row unchanged.
        /// </summary>
        private bool AssignValuesToRow(object[] items, DataRow row)
        {
            if (items == null)
                return false;

            row.ItemArray = items;

            return true;
        }
        
        private void EnsureReader(FetchType mode, ColumnConverters colConverters)
        {
            // First and Last always refetch from the server. Next and PrevNoAdjust reuse the
            // current block while one exists.
            if (CurrentReader == null
             || mode == FetchType.First || mode == FetchType.Last)
                FetchBatch(mode, colConverters);
        }

        /// <returns>
        /// Is true if we didn't go past End of File
        /// </returns>
        private bool GetNextRow(FetchType mode, DataRow row)
        {
            var colConverters = ColumnConverters.FromTable(FileData.ColumnAttributes.Format, row.Table);
            
            EnsureReader(mode, colConverters);
            
            object[] itemValues;
            // A reader left at Bottom, or one whose block has no further row, falls through to a
            // fresh Next fetch.
            if (CurrentReader.Position == FetchBlockPosition.Bottom
             || (itemValues = CurrentReader.GetNext()) == null)
            {
                // reached the end of our buffer
                if (m_fetchedForward && CurrentReader.Block.RowCount < CurrentReader.Block.MaxSize)
                    return false; // end of table

                // Only a full block can be followed by more rows. With a batch of 50, a forward
                // block holding 30 rows ends the table, while one holding 50 leads here.
                FetchBatch(FetchType.Next, colConverters);
                itemValues = CurrentReader.GetNext();
            }
            return AssignValuesToRow(itemValues, row);
        }

        /// <returns>
        /// Is true if we didn't go past End of File
        /// </returns>
        private bool GetPrevRow(FetchType mode, DataRow row)
        {
            var colConverters = ColumnConverters.FromTable(FileData.ColumnAttributes.Format, row.Table);
            
            EnsureReader(mode, colConverters);

            object[] itemValues;
            // At Top, or after stepping above the first row, the previous block is fetched and
            // read from its bottom.
            if (CurrentReader.Position == FetchBlockPosition.Top
             || (itemValues = CurrentReader.GetPrev()) == null)
            {
                FetchBatch(FetchType.PrevNoAdjust, colConverters);
                itemValues = CurrentReader.GetPrev();
            }
            return AssignValuesToRow(itemValues, row);
        }

        public override bool FetchRow(FetchType mode, DataRow row)
        {
            switch(mode)
            {
                case FetchType.First:
                case FetchType.Next:
                    return GetNextRow(mode, row);

                case FetchType.Last:
                case FetchType.PrevNoAdjust:
                    return GetPrevRow(mode, row);

                case FetchType.Refresh:
                    // Refresh serves the row the reader is on again without contacting the server.
                    // GetCurrent yields null when the reader is not on a row.
                    return AssignValuesToRow(CurrentReader.GetCurrent(), row);
            }

            throw new ArgumentException(Strings.SqlFileData_ReadSeqInvMode, "mode");
        }

        /// <summary>
        /// Close cursor. Default: invoked from ~client
        /// </summary>
        public override void Close(SqlCursorCloseReason closeReason = SqlCursorCloseReason.Normal)
        {
            CurrentReader = null;
            base.Close(closeReason);
        }
        public override void ReOpen(List<CursorFetchParameter> parms = null) 
        {
            CurrentReader = null;
            base.ReOpen(parms);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing) CurrentReader = null;
            base.Dispose(isDisposing);
        }

        public override SqlCursorManager Imitate(LockRequest lr) 
        {
            // Copies the cursor type, blocking factor and access mode under the given lock
            // request. The new manager starts with no buffered block.
            return new SqlCursorBufferingManager(FileData, CursorType, m_blockFactor, m_accessMode, lr);
        }
    }
}
