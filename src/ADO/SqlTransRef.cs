/*
 * An IDbTransaction that refers to a SqlTransaction, which may be null when the holder did not
 * start one. Derived classes (SqlObject.Transactor) decide where the real transaction comes from.
 */
using System.Data;
using System.Data.SqlClient;

namespace CYRIVO.DataGate.ADO
{
    internal class SqlTransRef : IDbTransaction
    {
        private SqlTransaction m_transaction;

        public SqlTransRef(SqlTransaction transaction)
        {
            m_transaction = transaction;
        }

        public virtual SqlTransaction SqlTrans
        {
            get { return m_transaction; }
        }

        /// <summary>
        /// A SqlTransaction loses its connection once it is committed or rolled back.
        /// </summary>
        public virtual bool IsValid
        {
            get { return m_transaction?.Connection != null; }
        }

        public virtual void Commit()
        {
            m_transaction.Commit();
        }

        public virtual void Rollback()
        {
            m_transaction.Rollback();
        }

        public IDbConnection Connection
        {
            get { return SqlTrans?.Connection; }
        }

        public IsolationLevel IsolationLevel
        {
            get { return SqlTrans?.IsolationLevel ?? IsolationLevel.Unspecified; }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the transaction this reference holds itself is disposed; disposing an uncommitted
        /// one rolls it back.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                m_transaction?.Dispose();
                m_transaction = null;
            }
        }

        public static SqlTransaction GetSqlTrans(IDbTransaction transaction)
        {
            if (transaction is SqlTransRef transRef)
                return transRef.SqlTrans;
            return transaction as SqlTransaction;
        }

        protected static bool IsActive(IDbTransaction transaction)
        {
            if (transaction is SqlTransRef transRef)
                return transRef.IsValid;
            return transaction?.Connection != null;
        }
    }
}
