using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CYRIVO.DataGate.Providers
{
    /// <summary>
    /// An implementation of <see cref="IDataProtector"/> that internally uses <see cref="ProtectedData"/>.
    /// </summary>
    internal class ProtectedDataDP : IDataProtector
    {
        public enum Scope
        {
            CurrentUser,
            LocalMachine,
        }

        /// <summary>
        /// Creates a new instance that uses <see cref="DataProtectionScope.CurrentUser"/> as its scope.
        /// </summary>
        public static ProtectedDataDP NewCurrentUser()
        {
            return new ProtectedDataDP(Scope.CurrentUser);
        }

        /// <summary>
        /// Creates a new instance that uses <see cref="DataProtectionScope.LocalMachine"/> as its scope.
        /// </summary>
        public static ProtectedDataDP NewLocalMachine()
        {
            return new ProtectedDataDP(Scope.LocalMachine);
        }

        /// <summary>
        /// Gets a value indicating whether protection data capabilities are available for local machine scope.
        /// </summary>
        public static bool IsMachineScopeAvailable
        {
            get { return ProtectedDataDPImpl.IsAvailable(Scope.LocalMachine); }
        }

        /// <summary>
        /// Gets a value indicating whether protection data capabilities are available for user scope.
        /// </summary>
        public static bool IsUserScopeAvailable
        {
            get { return ProtectedDataDPImpl.IsAvailable(Scope.CurrentUser); }
        }

        private readonly IDataProtector m_impl;
        private ProtectedDataDP(Scope scope)
        {
            // Availability is probed once per scope and cached; an unavailable scope falls back to
            // a protector that only copies bytes.
            bool available = (scope == Scope.CurrentUser) ? IsUserScopeAvailable : IsMachineScopeAvailable;

            // With the fallback, ProtectData returns the plain bytes unchanged, so callers get
            // data back whether or not encryption works.
            m_impl = (available) ? new ProtectedDataDPImpl(scope) : NullNonDisposingDataProtector.Default;
        }
        #region Implementation of IDataProtector
        public byte[] ProtectData(byte[] data, int offset, int count)
        {
            return m_impl.ProtectData(data, offset, count);
        }
        public byte[] UnprotectData(byte[] data, int offset, int count)
        {
            return m_impl.UnprotectData(data, offset, count);
        }
        #endregion
    }

    /// <summary>
    /// An implementation of <see cref="DataProtectorBase"/> that internally uses <see cref="ProtectedData"/>.
    /// </summary>
    internal class ProtectedDataDPImpl : DataProtectorBase
    {
        /// <summary>
        /// Gets a value indicating whether protection data capabilities are available for the specified scope.
        /// </summary>
        /// <param name="scope">the scope in question</param>
        public static bool IsAvailable(ProtectedDataDP.Scope scope)
        {
            bool available;
            // The check and the insert run under a lock, so the probe runs once per scope.
            lock (s_availability)
            if (!s_availability.TryGetValue(scope, out available))
            {
                available = IsAvailableImpl(scope);
                s_availability[scope] = available;
            }
            return available;
        }

        /// <summary>
        /// Gets a value indicating whether protection data capabilities are available for the specified scope.
        /// </summary>
        /// <param name="scope">the scope in question</param>
        private static bool IsAvailableImpl(ProtectedDataDP.Scope scope)
        {
            try
            {
                // Protects a single throwaway byte only to see whether the call throws for this
                // scope; the result is discarded.
                ProtectedData.Protect(new byte[] { 0x2a }, null, (scope == ProtectedDataDP.Scope.CurrentUser) ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
                return true; // no exception -- must be OK
            }
            catch (SystemException) // hopefully some kind of Security - related exception. Local machine scope might give an "Access denied" exception or "A network error occurred".
            {
            }
            // Any SystemException, not only security errors, marks the scope as unavailable.
            return false;
        }

        /// <summary>
        /// Capacity 2 matches the two Scope values.
        /// </summary>
        private static Dictionary<ProtectedDataDP.Scope, bool> s_availability = new Dictionary<ProtectedDataDP.Scope, bool>(2);

        private readonly ProtectedDataDP.Scope m_scope;

        public ProtectedDataDPImpl(ProtectedDataDP.Scope scope)
        {
            m_scope = scope;
        }

        #region overrides of DataProtectorBase
        /// <summary>
        /// When implemented in a derived class, encrypts part of an array of bytes.
        /// </summary>
        public override byte[] ProtectData(byte[] unprotectedData, int offset, int count)
        {
            ValidateParameters(unprotectedData, offset, count);
            // Starts as an empty array so the finally block has something to clear if the copy
            // throws.
            byte[] underlyingArray = new byte[0];
            try
            {
                var segment = new ArraySegment<byte>(unprotectedData, offset, count);
                underlyingArray = segment.ToArray();
                // Wipes the plaintext in the caller's array, so callers must not rely on the input
                // staying intact after protecting it.
                Array.Clear(segment.Array, offset, count);
                return ProtectedData.Protect(underlyingArray, null, (m_scope == ProtectedDataDP.Scope.CurrentUser) ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
            }
            finally
            {
                // The temporary plaintext copy is zeroed whether or not Protect succeeds.
                Array.Clear(underlyingArray, 0, underlyingArray.Length);
            }
        }

        /// <summary>
        /// When implemented in a derived class, decrypts part of an array of encrypted bytes.
        /// </summary>
        public override byte[] UnprotectData(byte[] protectedData, int offset, int count)
        {
            ValidateParameters(protectedData, offset, count);
            // Unlike ProtectData, the input array is left as it is.
            return ProtectedData.Unprotect(new ArraySegment<byte>(protectedData, offset, count).ToArray(), null, (m_scope == ProtectedDataDP.Scope.CurrentUser) ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
        }
        #endregion
    }
}
