/*
 * Opens its connection around a unit of work and closes it when the Prepare that opened it is
 * matched by Complete, with m_autoClose counting the nesting.
 */
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Client
{
    class AutoCloseConnectionHandler : ConnectionHandler
    {
        int m_autoClose;

        # region Constructors
        protected AutoCloseConnectionHandler(AdgConnection cn) 
        {
            Connection = cn;
            m_autoClose = 0;
        }
        ~AutoCloseConnectionHandler()
        {
            Dispose(false);
        }
        # endregion

        public override AdgConnection Connection { get; }

        public override bool EnsureConnectionOpened()
        {
            bool connectionOpened = base.EnsureConnectionOpened();

            if (connectionOpened)
            {
                m_autoClose++;
            }

            return connectionOpened;
        }

        protected override void Prepare()
        {
            lock (this)
            {
                // open the connection first
                if (!EnsureConnectionOpened() && 0 < m_autoClose)
                {
                    // Example: a first Prepare opens the connection and the count becomes 1. A
                    // nested Prepare, whose call returns false, sees 1 and raises it to 2. Two
                    // Completes then bring it to 0 and close the connection. If the connection was
                    // opened elsewhere, the count stays 0 and Complete never closes it.
                    m_autoClose++;
                }
            }
        }
        protected override void Complete()
        {
            lock (this)
            {
                if (0 < m_autoClose && 0 >= --m_autoClose)
                {
                    Connection.Close();
                }
            }
        }
    }
}
