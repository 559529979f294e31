/*
 * Hands out registry root keys for the four predefined Windows hives by passing each hive constant
 * and the writeable flag to Win32RegistryKey.GetRootKey, and maps a hive constant back to its
 * name.
 */
using System;
using System.Runtime.InteropServices; // DllImportAttribute

namespace CYRIVO.DataGate.Providers
{
    internal class Win32Registry
    {
        /// <summary>
        /// The underlying type is long because 0x80000000 and the values above it exceed
        /// int.MaxValue; the values are the Win32 predefined HKEY handles.
        /// </summary>
        internal enum RootKeyConstants : long {
            HKEY_CLASSES_ROOT   = 0x80000000
            , HKEY_CURRENT_USER   = 0x80000001
            , HKEY_LOCAL_MACHINE  = 0x80000002
            , HKEY_USERS          = 0x80000003
        }

        public static Win32RegistryKey GetClassesRoot( bool isWriteable ) {
            return Win32RegistryKey.GetRootKey( RootKeyConstants.HKEY_CLASSES_ROOT, isWriteable );
        }

        public static Win32RegistryKey GetLocalMachine( bool isWriteable ) {
            return Win32RegistryKey.GetRootKey( RootKeyConstants.HKEY_LOCAL_MACHINE, isWriteable );
        }

        public static Win32RegistryKey GetCurrentUser( bool isWriteable ) {
            return Win32RegistryKey.GetRootKey( RootKeyConstants.HKEY_CURRENT_USER, isWriteable );
        }

        public static Win32RegistryKey GetUsers( bool isWriteable ) {
            return Win32RegistryKey.GetRootKey( RootKeyConstants.HKEY_USERS, isWriteable );
        }

        /// <summary>
        /// Enum.GetName returns the member name, e.g. HKEY_USERS for 0x80000003, or null for a
        /// value that matches no member.
        /// </summary>
        internal static string RootKeyName( RootKeyConstants rootKey ) {
            return System.Enum.GetName( typeof( RootKeyConstants ), rootKey );
        }
    } // class Win32Registry
}
