/*
 * Runs caller work on a connection supplied by a subclass. Prepare runs first, Complete always
 * runs afterwards, and an optional handler is shown any exception. Dispose also calls Complete,
 * but finalization does not.
 */
using System;
using System.Data;

namespace CYRIVO.DataGate.Client {
    using static System.GC;

    abstract class ConnectionHandler : IConnectionHandler, IDisposable {
        public abstract AdgConnection Connection { get; }

        protected ConnectionHandler() { }

        /// <summary>
        /// Finalization passes false, so Complete is skipped for objects that were never disposed.
        /// </summary>
        ~ConnectionHandler() => Dispose(false);

        public void Dispose() {
            Dispose(isDisposing: true);
            // Dispose(true) has already called Complete, so the finalizer has nothing left to do.
            SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing) {
            if (isDisposing)
                Complete();
        }

        protected virtual void Prepare() { }

        protected virtual void Complete() { }

        public virtual bool EnsureConnectionOpened() {

            // Returns true only when this call opened the connection, so a caller can tell whether
            // it did the opening.
            var wasClosed = Connection.State != ConnectionState.Open;
            if (wasClosed)
                Connection.Open();

            return wasClosed;
        }

        public T UseConnection<T>(Func<AdgConnection, T> user, Action<Exception> handleException = null) {
            try {
                Prepare();
                return user(Connection);
            }
            catch (Exception ex) when (handleException != null) {
                handleException(ex);
                throw;
            }
            finally {
                Complete();
            }
        }

        public void UseConnection(Action<AdgConnection> user, Action<Exception> handleException = null) {
            try {
                Prepare();
                user(Connection);
            }
            catch (Exception ex) when (handleException != null) {
                // Unlike the generic overload, this does not rethrow, so supplying a handler makes
                // the call return normally after a failure.
                handleException(ex);
            }
            finally {
                Complete();
            }
        }
    }

}
