/*
 * Runs one cursor-fetch command and buffers its rows as object arrays, converting each column
 * through the supplied converters. The constructor reads all the requested rows at once, and
 * GetRow then serves them by index. The data reader and command are closed when the rows run out,
 * when a fetch status fails, or when the block is disposed.
 */
using System;
using System.Data.SqlClient;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlFetchBlock : IDisposable
    {
        private readonly SqlCommand                m_cmd;
        private readonly SqlDataReader             m_reader;
        private readonly object[][]                m_rows;
        private readonly ColumnConverters          m_converters;
        private          int                       m_lastRowRead;

        public static SqlFetchBlock FromCommand(SqlCommand cmd, int cRowsExpected, ColumnConverters converters)
        {
            // The reader is disposed as soon as the constructor returns, so every row must already
            // be preloaded by then.
            using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                return new SqlFetchBlock(reader, cRowsExpected, cmd, converters);
        }

        public SqlFetchBlock(SqlDataReader reader, int cRowsExpected, SqlCommand readerCmd, ColumnConverters converters)
        {
            if (cRowsExpected < 1) throw new ArgumentOutOfRangeException("cRowsExpected");

            m_lastRowRead     = -1;
            m_reader          = reader;
            m_rows            = new object[cRowsExpected][];
            // Set to the requested count first so that GetRow's range check admits the preload,
            // then narrowed to the rows actually read. Requesting 50 and receiving 30 gives Size
            // 30, MaxSize 50 and RowCount 30.
            Size              = cRowsExpected;
            m_cmd             = readerCmd;
            m_converters      = converters;

            GetRow(cRowsExpected - 1); // try to preload
            Size = m_lastRowRead + 1;
        }

        public int  Size         { get; }
        public int  MaxSize      { get { return m_rows.Length; } }
        public int  RowCount     { get { return m_lastRowRead+1; } }
        public bool Busy         { get { return !m_reader.IsClosed; } }
        /// <summary>
        /// True once the reader has closed on a block that came back short of its capacity.
        /// </summary>
        public bool IsAtEOT      { get { return !Busy && MaxSize > RowCount; } }

        /// <returns>
        /// Nore null if something doesnt correctly come back.
        /// </returns>
        public object[] GetRow(int i)
        {
            if (!(0 <= i && i <= Size - 1)) throw new IndexOutOfRangeException();

            while (m_lastRowRead < i)
            {
                var row = ReadRow();
                if (row == null) return null;
                m_rows[++m_lastRowRead] = row;
            }

            return m_rows[i];
        }

        private object[] ReadRow()
        {
            var allowFetch = m_reader.Read();

            // Error results are checked only while no row has been stored. On failure the reader
            // is closed before the exception propagates.
            if (RowCount < 1)
            {
                try
                {
                    SqlCursorManager.ThrowIfErrorResult(m_reader, "SqlFetchBlock.ReadRow");
                }
                catch
                {
                    CloseReader();
                    throw;
                }
            }

            if (!allowFetch || !SqlCursorManager.VerifyRowFetchSuccess(m_reader))
            {
                CloseReader();
                return null;
            }

            var currentRow = new object[m_reader.VisibleFieldCount];

            var j = 0;
            foreach (ISqlColumnData colData in m_converters)
                currentRow[j++] = colData.Reader(m_reader);

            return currentRow;
        }

        public void CloseReader()
        {
            m_reader.Close();
            (m_cmd as IDisposable)?.Dispose();
        }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool bIsDisposing)
        {
            CloseReader();
        }
    }
}
