/*
 * Starts a transaction on the connection's source provider as soon as the object is built and ends
 * it on Dispose, passing Commit and Rollback through to the provider in between.
 * AdgTransactionBase holds the shared settings and calls the abstract Begin and End.
 * AdgTransaction requires an open connection before each provider call and tracks whether its
 * transaction is active.
 */
using System;
using System.Data;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Client
{
    abstract class AdgTransactionBase : IAdgTransaction
    {
        protected AdgTransactionBase(AdgConnection connection, TransactionLevel transactionLevel, TransactionAttributes attrs, string name, string options)
        {
            // Null values are normalized so that providers always receive strings: a null name
            // becomes "[ANONYMOUS]" and null options become the empty string.
            if (name == null)
            {
                name = "[ANONYMOUS]";
            }
            if (options == null)
            {
                options = string.Empty;
            }

            Connection = connection;
            TransactionLevel = transactionLevel;
            Attributes = attrs;
            Name = name;
            m_options = options;

            // Begin runs from the base constructor, before any derived constructor body, so a
            // subclass's Begin cannot rely on state set in its own constructor. If Begin fails,
            // the constructor throws.
            Initialize();
        }

        private void Initialize()
        {
            Begin();
        }

        public AdgConnection Connection { get; private set; }
        public TransactionLevel TransactionLevel { get; private set; }
        internal TransactionAttributes Attributes { get; private set; }
        public string Name { get; set; }
        protected readonly string m_options;

        protected abstract void Begin();
        protected abstract void End();

        #region  IDisposable

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // The lock serializes concurrent Dispose calls, so End is never entered twice at
                // once.
                lock (this)
                {
                    End();
                }
            }
        }
        #endregion

        public abstract void Commit(string TransactionName);
        public void Commit()
        {
            // Uses the name given at construction, or "[ANONYMOUS]" if none was given.
            Commit(Name);
        }
        public abstract void Rollback();
    }

    class AdgTransaction : AdgTransactionBase
    {
        bool m_active;

        public AdgTransaction(
            AdgConnection connection,
            TransactionLevel transactionLevel,
            TransactionAttributes attributes,
            String name,
            string options)
            : base(connection, transactionLevel, attributes, name, options)
        {
        }

        protected override void Begin()
        {
            if (Connection.State != ConnectionState.Open)
            {
                throw new dgException(dgErrorNumber.dgEaINVMODE);
            }

            Connection.SourceProvider.StartTransaction(TransactionLevel, Attributes, Name, m_options);
            // This is set only after StartTransaction returns, so a failed start leaves End with
            // nothing to end.
            m_active = true;
        }

        protected override void End()
        {
            // Makes Dispose repeatable: once the first End clears m_active, later calls return
            // here.
            if (!m_active)
                return;

            if (Connection.State != ConnectionState.Open)
            {
                throw new dgException(dgErrorNumber.dgEaINVMODE);
            }

            try
            {
                Connection.SourceProvider.EndTransaction();
            }
            finally
            {
                // Cleared in finally, so a throwing EndTransaction is not attempted again. A
                // closed connection throws above with m_active still true.
                m_active = false;
            }
        }

        public override void Commit(string TransactionName)
        {
            if (Connection.State != ConnectionState.Open)
            {
                throw new dgException(dgErrorNumber.dgEaINVMODE);
            }

            Connection.SourceProvider.Commit(TransactionName);
        }

        public override void Rollback()
        {
            if (Connection.State != ConnectionState.Open)
            {
                throw new dgException(dgErrorNumber.dgEaINVMODE);
            }

            Connection.SourceProvider.Rollback();
        }
    }
}
