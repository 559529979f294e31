/*
 * Tracks a position inside one SqlFetchBlock. -1 is above the first row, indexes below RowCount
 * are on a row, and any higher index is below the last row. GetNext and GetPrev move one step and
 * return null when they step off an end, leaving the position at that end.
 */
using System;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlFetchBlockReader : IDisposable
    {
        private int m_position;

        public SqlFetchBlockReader(SqlFetchBlock block, FetchBlockPosition pos)
        {
            // Starting at Size places the reader below the last row, so the first GetPrev returns
            // that row.
            m_position = pos == FetchBlockPosition.Bottom 
                       ? block.Size
                       : -1;
            Block      = block;
        }

        public SqlFetchBlock Block { get; }
        public FetchBlockPosition Position
        {
            get
            {
                if (m_position < 0)
                    return FetchBlockPosition.Top;

                if (m_position < Block.RowCount)
                    return FetchBlockPosition.OnRow;

                return FetchBlockPosition.Bottom;
            }
        }

        public object[] GetCurrent()
        {
            if (Position != FetchBlockPosition.OnRow)
                return null;

            return Block.GetRow(m_position);
        }

        public object[] GetNext()
        {
            if (Position == FetchBlockPosition.Bottom)
                return null;

            m_position++;

            if (m_position == Block.Size)
                return null; // position is bottom -- in this block -- do a refresh (or send FIRST or NEXT at the db end?)

            return Block.GetRow(m_position);
        }

        public object[] GetPrev()
        {
            m_position = Math.Max(-1, m_position - 1);

            if (Position == FetchBlockPosition.Top)
                return null;

            // Coming up from below the block, the index is clamped to RowCount - 1 so it lands on
            // the last row actually loaded.
            if (m_position + 1 == Block.Size)
            {
                //-V3005
                Block.GetRow(m_position); // try to read it -- it might be available
                m_position = Block.RowCount - 1;
                if (Position == FetchBlockPosition.Top)
                    return null; // position is bottom -- in this block---
            }

            return Block.GetRow(m_position); // return last row in block.
        }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool bDisposing)
        {
            // Disposing the reader also closes its block's data reader and command.
            Block.Dispose();
        }
    }
}
