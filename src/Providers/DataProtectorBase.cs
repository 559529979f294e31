using System;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Providers
{
    /// <summary>
    /// An abstract interface for encrypting and decrypting byte arrays.
    /// </summary>
    public abstract class DataProtectorBase : IDataProtector
    {
        /// <summary>When implemented in a derived class,
        /// encrypts part of an array of bytes.</summary>
        /// <param name="unprotectedData">the array from which part to encrypt</param>
        /// <param name="offset">the offset into array at which encrypting begins</param>
        /// <param name="count">the number of bytes to encrypt</param>
        /// <returns>the encrypted results</returns>
        public abstract byte[] ProtectData(byte[] unprotectedData, int offset, int count);
        /// <summary>When implemented in a derived class,
        /// decrypts part of an array of encrypted bytes.</summary>
        /// <param name="protectedData">the array from which part to decrypt</param>
        /// <param name="offset">the offset into array at which decrypting begins</param>
        /// <param name="count">the number of encrypted bytes to decrypt</param>
        /// <returns>the decrypted results</returns>
        public abstract byte[] UnprotectData(byte[] protectedData, int offset, int count);

        /// <summary>Checks the common parameters required for most encryption functions. Throws an exception if any check fails.</summary>
        protected static void ValidateParameters(byte[] array, int offset, int count)
        {
            // Rejects a null array before any range check, so the later checks can read
            // array.Length.
            if (array == null) throw new ArgumentNullException("array");
            // Zero offset and zero count are allowed, so an empty region at the end of the array
            // passes.
            if (offset < 0) throw new ArgumentOutOfRangeException("offset", MiscMessages.Generic_InvalidArrayRegionParameters);
            if (count < 0) throw new ArgumentOutOfRangeException("count", MiscMessages.Generic_InvalidArrayRegionParameters);
            // Written as a subtraction rather than offset + count so that large values cannot
            // overflow; offset 3, count 8 on a 10-byte array fails because 8 > 7. An offset past
            // the end makes the right side negative and fails too.
            if (count > array.Length - offset) throw new ArgumentOutOfRangeException("array", MiscMessages.Generic_InvalidArrayRegionParameters);
        }
    }
}
