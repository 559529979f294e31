/*
 * Holds a read-only flag that starts false and that MakeReadOnly turns on; nothing in the class
 * clears it.
 */
using System;

namespace CYRIVO.DataGate.Providers
{
    public class OneWayMakeImmutable : IReadOnly
    {
        public OneWayMakeImmutable() { IsReadOnly = false; }

        #region Implementation of IReadOnly
        public void MakeReadOnly()
        {
            IsReadOnly = true;
            // Runs after the flag is set, and runs again on each repeated call.
            OnMadeReadOnly();
        }
        public bool IsReadOnly { get; private set; }
        #endregion
        protected virtual void OnMadeReadOnly() { }

        protected virtual void CheckReadOnly()
        {
            if (IsReadOnly)
                throw new InvalidOperationException();
        }
    }
}
