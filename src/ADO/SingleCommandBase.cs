/*
 * Runs one SQL script as a SqlCommand on a connection and database supplied by a subclass, through
 * a data reader, a non-query call or a SqlDataAdapter. Each run builds the command, attaches
 * parameters, executes it and then detaches the parameters. Any failure that is not already a
 * dgException is translated through CommandHelper.GetErrorFromSqlClient. Reader and non-query runs
 * start asynchronously and poll a CancellationToken while waiting. SingleDatabaseCommand uses a
 * fixed connection and database name, while SingleCommand<T> takes both from a parent and runs
 * each call inside the parent's UseConnection with that connection's Canceler token.
 */
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace CYRIVO.DataGate.ADO
{
    abstract class SingleCommandBase
    {
        /// <summary>
        /// A list passed in is stored, not copied, so AddInputParameter also adds to the caller's
        /// list.
        /// </summary>
        public SingleCommandBase(string script, CommandBehavior cmdBehavior = CommandBehavior.SingleResult, CommandType cmdType = CommandType.Text, List<KeyValuePair<string, Tuple<Type, object>>> parameters = null)
        {
            this.Script = script;
            this.Behavior = cmdBehavior;
            this.CommandType = cmdType;
            this.InputParameters = parameters ?? new List<KeyValuePair<string, Tuple<Type, object>>>();
        }

        public string Script { get; set; }
        public CommandBehavior Behavior { get; set; }
        public CommandType CommandType { get; set; }
        public List<KeyValuePair<string, Tuple<Type, object>>> InputParameters { get; }
        public SqlTransaction Transaction { private get; set; }
        public void AddInputParameter<T>(string paramName, T value)
        {
            var parm = new KeyValuePair<string, Tuple<Type, object>>(paramName, Tuple.Create(typeof(T), (object)value));
            this.InputParameters.Add(parm);
        }

        /// <summary>
        /// These are added to each command as they are, before the input parameters.
        /// </summary>
        public SqlParameter[] GeneralParameters { get; set; }

        void InitCommand(SqlCommand cmd)
        {
            cmd.CommandType = this.CommandType;

            if (this.GeneralParameters != null && this.GeneralParameters.Length != 0)
                cmd.Parameters.AddRange(this.GeneralParameters);

            foreach (var prm in this.InputParameters)
                CommandHelper.AddInputParm(cmd, prm.Key, prm.Value.Item1, prm.Value.Item2);
        }
        void UninitCommand(SqlCommand cmd)
        {
            // A SqlParameter can belong to only one command's collection at a time. Clearing the
            // collection lets the same GeneralParameters instances be attached again on the next
            // run.
            cmd.Parameters.Clear();
        }

        public virtual void Exec(CancellationToken ct, Action<SqlDataReader> proc)
        {
            try
            {
                using (var sqlCmd = CommandHelper.GetDatabaseCommand(this.SqlSession, getDatabaseToUse(), Script, Transaction))
                {
                    try
                    {
                        InitCommand(sqlCmd);
                        // Starts the reader asynchronously so that the token can interrupt the
                        // wait.
                        var ar = sqlCmd.BeginExecuteReader(this.Behavior);
                        // On cancellation, the passed action ends the call and disposes the reader
                        // that the call returns.
                        CancellableWait(ar, ct, sqlCmd, a => sqlCmd.EndExecuteReader(a).Dispose());
                        // The reader is disposed as soon as proc returns, so proc must finish
                        // reading before it returns.
                        using (var rdr = sqlCmd.EndExecuteReader(ar))
                            proc(rdr);
                    }
                    finally
                    {
                        // Runs on success and on failure, so the parameters are always detached.
                        UninitCommand(sqlCmd);
                    }
                }
            }
            catch (dgException)
            {
                // Errors already in DataGate form pass through unchanged. All other errors are
                // translated, including the OperationCanceledException raised on cancellation.
                throw;
            }
            catch (Exception e)
            {
                throw CommandHelper.GetErrorFromSqlClient(e);
            }
        }

        public virtual U ExecFunction<U>(CancellationToken ct, Func<SqlDataReader, U> proc)
        {
            try
            {
                using (var sqlCmd = CommandHelper.GetDatabaseCommand(this.SqlSession, getDatabaseToUse(), Script, Transaction))
                {
                    try
                    {
                        InitCommand(sqlCmd);
                        var ar = sqlCmd.BeginExecuteReader(this.Behavior);
                        CancellableWait(ar, ct, sqlCmd, a => sqlCmd.EndExecuteReader(a).Dispose());
                        // The result must not depend on the open reader, which is disposed right
                        // after proc returns.
                        using (var rdr = sqlCmd.EndExecuteReader(ar))
                            return proc(rdr);
                    }
                    finally
                    {
                        UninitCommand(sqlCmd);
                    }
                }
            }
            catch (dgException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw CommandHelper.GetErrorFromSqlClient(e);
            }
        }
        protected void CancellableWait(IAsyncResult ar, CancellationToken ct, SqlCommand sqlCmd, Action<IAsyncResult> end)
        {
            // Without a token, or when the call has already finished, no polling happens and the
            // End call that follows blocks until completion.
            if (ct == CancellationToken.None || ar.CompletedSynchronously || ar.IsCompleted)
                return;

            // Polls every 150 ms, so cancellation is noticed within that interval. On cancellation
            // the command is cancelled on the server and its call ended, which frees the connection.
            using (var waitHandle = ar.AsyncWaitHandle)
                while (!waitHandle.WaitOne(150))
                    if (ct.IsCancellationRequested)
                    {
                        sqlCmd.Cancel();
                        // A SqlException from ending a cancelled call is ignored, and the
                        // cancellation is reported instead.
                        try { end(ar); } catch (SqlException) { }
                        ct.ThrowIfCancellationRequested();
                    }
        }

        public int ExecNonQuery(CancellationToken ct)
        {
            try
            {
                using (var sqlCmd = CommandHelper.GetDatabaseCommand(this.SqlSession, getDatabaseToUse(), Script, Transaction))
                {
                    try
                    {
                        InitCommand(sqlCmd);
                        // Returns the row count reported by EndExecuteNonQuery.
                        var ar = sqlCmd.BeginExecuteNonQuery();
                        CancellableWait(ar, ct, sqlCmd, a => sqlCmd.EndExecuteNonQuery(a));
                        return sqlCmd.EndExecuteNonQuery(ar);
                    }
                    finally
                    {
                        UninitCommand(sqlCmd);
                    }
                }
            }
            catch (dgException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw CommandHelper.GetErrorFromSqlClient(e);
            }
        }

        public virtual void ExecAdapter(Action<SqlDataAdapter> proc)
        {
            try
            {
                using (var sqlCmd = CommandHelper.GetDatabaseCommand(this.SqlSession, getDatabaseToUse(), Script, Transaction))
                {
                    try
                    {
                        InitCommand(sqlCmd);
                        // No token is polled on this path, and the adapter is disposed when proc
                        // returns.
                        using (var da = new SqlDataAdapter(sqlCmd))
                            proc(da);
                    }
                    finally
                    {
                        UninitCommand(sqlCmd);
                    }
                }
            }
            catch (dgException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw CommandHelper.GetErrorFromSqlClient(e);
            }
        }
        public virtual int ExecToDataSet(DataSet ds)
        {
            int retVal = 0; // We know the proc will be executed immediately 
            ExecAdapter((a) => retVal = a.Fill(ds));
            return retVal;
        }

        protected virtual string getDatabaseToUse()
        {
            // Base lets you use the database connection ... which is the default
            return DatabaseName;
        }

        protected abstract SqlConnection SqlSession { get; }
        protected abstract string DatabaseName { get; }
    }

    /// <summary>
    /// Runs against a connection and database name that are fixed at construction.
    /// </summary>
    class SingleDatabaseCommand : SingleCommandBase
    {
        public SingleDatabaseCommand(SqlConnection sqlSession, string databaseName, string script, CommandBehavior cmdBehavior = CommandBehavior.SingleResult, CommandType cmdType = CommandType.Text, List<KeyValuePair<string, Tuple<Type, object>>> parameters = null)
            : base(script, cmdBehavior, cmdType, parameters)
        {
            SqlSession = sqlSession;
            DatabaseName = databaseName;
        }
        protected override string DatabaseName { get; }
        protected override SqlConnection SqlSession { get; }
    }
    /// <summary>
    /// Takes the connection and database from the parent and wraps each call in the parent's
    /// UseConnection, passing that connection's Canceler as the token.
    /// </summary>
    class SingleCommand<T> : SingleCommandBase where T : ConnectionHandler, ISqlDatabaseObject
    {
        readonly private T m_parent;
        readonly private bool m_useDatabase;
        public SingleCommand(T parent, bool useDatabase, string script, CommandBehavior cmdBehavior = CommandBehavior.SingleResult, CommandType cmdType = CommandType.Text, List<KeyValuePair<string, Tuple<Type, object>>> parameters = null)
            : base(script, cmdBehavior, cmdType, parameters)
        {
            m_parent = parent;
            m_useDatabase = useDatabase;
        }

        protected override SqlConnection SqlSession
        {
            get { return m_parent.SqlSession; }
        }

        protected override string DatabaseName
        {
            get { return m_parent.DatabaseName; }
        }

        // Overrides of the base type, executing against the parent
        public void Exec(Action<SqlDataReader> proc)
        {
            // Exec, ExecFunction and ExecNonQuery here are overloads without a token parameter;
            // only ExecToDataSet and ExecAdapter override base members.
            m_parent.UseConnection((cn) => base.Exec(cn.Canceler, proc));
        }
        public U ExecFunction<U>(Func<SqlDataReader, U> proc)
        {
            return m_parent.UseConnection<U>((cn) => base.ExecFunction(cn.Canceler, proc));
        }
        public int ExecNonQuery()
        {
            // Calls the base overload that takes the token.
            return m_parent.UseConnection<int>((cn) => ExecNonQuery(cn.Canceler));
        }
        public override int ExecToDataSet(DataSet ds)
        {
            return m_parent.UseConnection<int>((cn) =>
            {
                // The token is checked before starting, because the adapter path does not poll it
                // while the command runs.
                cn.Canceler.ThrowIfCancellationRequested();
                // base.ExecToDataSet calls the virtual ExecAdapter, which resolves to this class's
                // override, so UseConnection is entered a second time inside this call.
                return base.ExecToDataSet(ds);
            });
        }
        public override void ExecAdapter(Action<SqlDataAdapter> proc)
        {
            m_parent.UseConnection((cn) =>
            {
                cn.Canceler.ThrowIfCancellationRequested();
                base.ExecAdapter(proc);
            });
        }

        protected override string getDatabaseToUse()
        {
            if (!m_useDatabase)
                // Uses the system database
                return null;
            // Base lets you use the database ... which is the default
            return DatabaseName;
        }
    }
}
