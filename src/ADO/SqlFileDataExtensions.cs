/*
 * Holds extension helpers for read modes and key tables. IsSeekable casts a SeekMode to
 * GenericReadModesBits and tests the WithKey bit, so a mode counts as seekable only when that bit
 * is set. FixHiValues rejects a null key table with ArgumentNullException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.ADO
{
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1",
     Justification = "If null, *I* want it to be an ArgumentNullException")]
    internal static class SqlFileDataExtensions
    {
        /// <summary>
        /// For example, a mode whose bits include WithKey plus any other flags still returns true.
        /// </summary>
        public static bool IsSeekable(this SeekMode readMode)
        {
            // Seeking is allowed only for modes that carry the WithKey bit.
            return ((GenericReadModesBits)readMode & GenericReadModesBits.WithKey) == GenericReadModesBits.WithKey;
        }

        public static void FixHiValues(this AdgKeyTable key)
        {
            if (key == null) throw new ArgumentNullException("key");
        }

    }


}
