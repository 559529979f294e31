/*
 * Wraps an open native registry key handle and offers open, create, enumerate, read, write and
 * delete operations through P/Invoke calls into advapi32. A root wrapper from GetRootKey is the
 * starting point, and OpenSubKey and CreateSubKey return new wrappers that carry the same root, a
 * backslash-joined path and their own handle. Name, Equals and GetHashCode work on root plus path,
 * not on the handle. Each native call returns a status that is zero on success, and ThrowOnError
 * or a local check turns it into an exception. A static DefaultCharSize, fixed once, decides
 * whether string data is marshalled as single-byte default-encoding bytes or as two-byte
 * characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Globalization;
using System.Security.Permissions;
using System.Security;

namespace CYRIVO.DataGate.Providers
{
	internal class Win32RegistryKey : IDisposable
	{
			const long REG_OPTION_NON_VOLATILE = 0x00000000L;
			const int KEY_WOW64_64KEY = 0x0100;
			const int KEY_WOW64_32KEY = 0x0200;
			/// <summary>
			/// Upper bound on value names in SetValue; a 256-character name is rejected before any
			/// native call.
			/// </summary>
			const int MaxKeyNameLength = 255;
			const int KEY_READ = 0x20019;
			const int KEY_SET_VALUE = 0x0002;
			const int KEY_CREATE_SUB_KEY = 0x0004;
			const int ERROR_FILE_NOT_FOUND = 2;
			const int ERROR_ACCESS_DENIED = 5;
			const int ERROR_FILENAME_EXCED_RANGE = 206;
			const int ERROR_MORE_DATA = 234;
			const int ERROR_BAD_IMPERSONATION_LEVEL = 1346;
			/// <summary>
			/// Access masks for every open and create call, built in the static constructor.
			/// </summary>
			static IntPtr WriteableRegSam;
			static IntPtr ReadonlyRegSam;
			/// <summary>
			/// Compared with 1 throughout: 1 selects the single-byte string paths, any other value
			/// the two-byte paths.
			/// </summary>
			static readonly int DefaultCharSize;

			/// <summary>
			/// Native handle owned by this wrapper; Dispose sets it to IntPtr.Zero so a second
			/// Dispose does nothing.
			/// </summary>
			IntPtr hkey;
			Win32Registry.RootKeyConstants root;
			/// <summary>
			/// Path below the root, empty for a root key.
			/// </summary>
			string keyPath;
			/// <summary>
			/// Fixed at open time and inherited by children from OpenSubKey; CreateSubKey refuses
			/// to run when false.
			/// </summary>
			bool isWriteable;

			static Win32RegistryKey()
			{
				ReadonlyRegSam = new IntPtr(KEY_READ);
				// The writeable mask is the read mask plus set-value and create-subkey rights, so
				// a writeable key can still enumerate and query.
				WriteableRegSam = new IntPtr(KEY_SET_VALUE | KEY_CREATE_SUB_KEY | ReadonlyRegSam.ToInt32());

				sbyte[] lBuffer = { 65, 65, 0, 0 };
				// lstrlen counts the bytes before the first zero; a count of 2 gives 3 - 2 = 1,
				// the single-byte case, and any other count selects the two-byte case.
				DefaultCharSize = 3 - lstrlen(lBuffer).ToInt32();
			}

			/// <summary>
			/// Passes the root constant as the parent handle with an empty subkey, so the handle
			/// refers to the root itself; on failure Win32Exception is thrown and no wrapper is
			/// made.
			/// </summary>
			internal static Win32RegistryKey GetRootKey(Win32Registry.RootKeyConstants rootKey, bool isWritable)
			{
				IntPtr keyHandle;
				IntPtr hr = RegOpenKeyEx(
					new IntPtr((int)rootKey),
					string.Empty,
					IntPtr.Zero,
					isWritable ? WriteableRegSam : ReadonlyRegSam,
					out keyHandle);

				ThrowOnError(hr);

				return new Win32RegistryKey(rootKey, string.Empty, keyHandle, isWritable);
			}

			/// <summary>
			/// Takes ownership of a handle already opened by GetRootKey, CreateSubKey or
			/// OpenSubKey, the only callers.
			/// </summary>
			Win32RegistryKey(Win32Registry.RootKeyConstants root, string subKey, IntPtr hkey, bool isWriteable)
			{
				this.hkey = hkey;
				this.root = root;
				this.keyPath = subKey;
				this.isWriteable = isWriteable;
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is Win32RegistryKey))
				{
					// Any non-wrapper argument falls back to object's reference equality.
					return base.Equals(obj);
				}

				Win32RegistryKey other = obj as Win32RegistryKey;

				// Paths are compared with ordinal, case-sensitive string.Equals, so two wrappers
				// over separate handles to the same path are equal.
				return other.root == root && other.keyPath.Equals(keyPath);
			}

			public override int GetHashCode()
			{
				// Uses the same two fields Equals compares, so equal wrappers hash alike.
				return root.GetHashCode() ^ keyPath.GetHashCode();
			}

			public static bool operator !=(Win32RegistryKey lhs, Win32RegistryKey rhs)
			{
				// object.Equals handles null on either side before reaching the override.
				return !object.Equals(lhs, rhs);
			}

			public static bool operator ==(Win32RegistryKey lhs, Win32RegistryKey rhs)
			{
				return object.Equals(lhs, rhs);
			}

			public string Name
			{
				get
				{
					// For a root key the path is empty, so the name ends in a backslash.
					return Win32Registry.RootKeyName(root) + @"\" + keyPath;
				}
			}

			public void Close()
			{
				Dispose();
			}

			public Win32RegistryKey CreateSubKey(string subKey)
			{
				if (!isWriteable)
				{
					throw new ApplicationException("This key is not open for write access.");
				}

				// Trailing backslashes are stripped, so "A\B\" creates A\B.
				if (!string.IsNullOrEmpty(subKey) && subKey.EndsWith(@"\"))
				{
					subKey = subKey.TrimEnd('\\');
				}

				// An empty name returns this same instance rather than a new handle, so disposing
				// the result also closes this key.
				if (subKey == string.Empty)
				{
					return this;
				}

				IntPtr result, disposition;

				// Opens the key if it exists and creates it otherwise; REG_OPTION_NON_VOLATILE
				// keeps it across restarts, and the disposition output is not read.
				IntPtr hr = RegCreateKeyEx(
					hkey,
					subKey,
					IntPtr.Zero,
					IntPtr.Zero,
					new IntPtr(REG_OPTION_NON_VOLATILE),
					WriteableRegSam,
					IntPtr.Zero,
					out result,
					out disposition);

				ThrowOnError(hr);

				// The child is always writeable, and its path is keyPath, a backslash and the name
				// even when keyPath is empty, so a child of a root gets a leading backslash.
				return new Win32RegistryKey(root, keyPath + @"\" + subKey, result, true);
			}

			public void DeleteSubKey(string subkey)
			{
				// RegDeleteKeyEx removes only a key with no subkeys; any nonzero status throws
				// Win32Exception.
				IntPtr hr = RegDeleteKeyEx(hkey, subkey, WriteableRegSam, IntPtr.Zero);

				ThrowOnError(hr);
			}

			public void DeleteValue(string name)
			{
				DeleteValue(name, true);
			}

			public void DeleteValue(string name, bool throwOnMissingValue)
			{
				IntPtr hr = RegDeleteValue(hkey, name);

				// Not-found and name-too-long statuses count as a missing value: ArgumentException
				// when throwOnMissingValue is true, ignored otherwise; every other nonzero status
				// throws Win32Exception.
				if (hr != IntPtr.Zero)
				{
					if (hr.ToInt32() == ERROR_FILE_NOT_FOUND || hr.ToInt32() == ERROR_FILENAME_EXCED_RANGE)
					{
						if (throwOnMissingValue)
						{
							throw new ArgumentException(string.Format("{0} is not a valid value.", name));
						}
					}
					else
					{
						throw new Win32Exception(hr.ToInt32());
					}
				}
			}

			public void DeleteSubKeyTree(string subkey)
			{
				// Deletes depth-first: the child is opened, each grandchild tree is deleted
				// through the child's wrapper, the child handle is closed, and only then is the
				// emptied child removed from this key.
				if (string.IsNullOrEmpty(subkey))
				{
					throw new ArgumentException("Subkey paramter cannot be null or empty.");
				}

				string subkeyPath = Name + @"\" + subkey + @"\";

				// Code-access demand for write on the full path, ending in a backslash; a failed
				// demand throws SecurityException before anything is deleted.
				RegistryPermission permissionAllAccess = new RegistryPermission(RegistryPermissionAccess.Write, subkeyPath);
				permissionAllAccess.Demand();

				// OpenSubKey returns null for a missing key, turned here into ArgumentException;
				// access-denied arrives as SecurityException from OpenSubKey.
				Win32RegistryKey subkeyToDelete = OpenSubKey(subkey);

				if (subkeyToDelete == null)
				{
					throw new ArgumentException("Subkey not found.");
				}

				// The using block closes the child's handle before the child itself is deleted
				// below.
				using (subkeyToDelete)
				{
					string[] subkeys = subkeyToDelete.GetSubKeyNames();

					if (subkeys.Length != 0)
					{
						for (int i = 0; i < subkeys.Length; i++)
						{
							subkeyToDelete.DeleteSubKeyTree(subkeys[i]);
						}
					}
				}

				IntPtr hr;

				// If the runtime cannot bind the RegDeleteKeyEx export it throws
				// EntryPointNotFoundException, and RegDeleteKey is called instead.
				try
				{
					hr = RegDeleteKeyEx(
						hkey,
						subkey,
						WriteableRegSam,
						IntPtr.Zero);
				}
				catch (EntryPointNotFoundException)
				{
					hr = RegDeleteKey(hkey, subkey);
				}

				ThrowOnError(hr);
			}

			public void Flush()
			{
				// Writes this key's pending changes through RegFlushKey; a nonzero status throws.
				IntPtr hr = RegFlushKey(hkey);

				ThrowOnError(hr);
			}

			public string[] GetSubKeyNames()
			{
				// Enumeration runs by index, with the current list count as the next index, until
				// the native call reports ERROR_NO_MORE_ITEMS; a key with no children gives an
				// empty array.
				const int ERROR_NO_MORE_ITEMS = 0x0103;
				IntPtr result = new IntPtr(ERROR_NO_MORE_ITEMS);

				IntPtr hr = IntPtr.Zero;
				List<string> subkeys = new List<string>();
				StringBuilder subkeyName = new StringBuilder(256);

				while (true)
				{
					IntPtr len = new IntPtr(subkeyName.Capacity);
					hr = RegEnumKeyEx(hkey,
					new IntPtr(subkeys.Count),
					subkeyName, out len,
					IntPtr.Zero, null, IntPtr.Zero, IntPtr.Zero);

					if (hr == result)
					{
						break;
					}

					// Any other nonzero status throws before a name is added.
					ThrowOnError(hr);

					subkeys.Add(subkeyName.ToString());
				}

				return subkeys.ToArray();
			}

			public object GetValue(string name)
			{
				return GetValue(name, null);
			}

			public object GetValue(string name, object defaultValue)
			{
				object result = defaultValue;
				IntPtr type = new IntPtr((int)ValueType.REG_NONE);
				IntPtr outSize = IntPtr.Zero;

				// First call passes no buffer, so only the type and byte size come back;
				// ERROR_MORE_DATA also counts as success here, and any other failure, such as a
				// missing value, returns defaultValue.
				IntPtr hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, (byte[])null, ref outSize);

				if (hr != IntPtr.Zero && hr.ToInt32() != ERROR_MORE_DATA)
				{
					return result;
				}

				ValueType typeCode = (ValueType)type.ToInt32();

				switch (typeCode)
				{
					// Types with no mapping leave the result at defaultValue.
					case ValueType.REG_NONE:
					case ValueType.REG_LINK:
					case ValueType.REG_RESOURCE_LIST:
					case ValueType.REG_FULL_RESOURCE_DESCRIPTOR:
					case ValueType.REG_RESOURCE_REQUIREMENTS_LIST:
						{
							break;
						}

					case ValueType.REG_SZ:
						{
							string data;
							if (DefaultCharSize == 1)
							{
								// Single-byte path: the size includes the terminating zero, so the
								// last byte is dropped; a size of 6 decodes 5 bytes.
								byte[] blob = new byte[outSize.ToInt32()];
								hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, blob, ref outSize);
								data = Encoding.Default.GetString(blob, 0, Math.Max(0, blob.Length - 1));
							}
							else
							{
								// Two-byte path: the byte size halved is the character capacity,
								// so 12 bytes gives room for 6 characters including the
								// terminator.
								System.Text.StringBuilder blob = new StringBuilder(outSize.ToInt32() / 2);
								hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, blob, ref outSize);
								data = blob.ToString();
							}

							result = data;

							break;
						}

					case ValueType.REG_EXPAND_SZ:
						{
							string data;
							if (DefaultCharSize == 1)
							{
								byte[] blob = new byte[outSize.ToInt32()];
								hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, blob, ref outSize);
								data = Encoding.Default.GetString(blob, 0, Math.Max(0, blob.Length - 1));
							}
							else
							{
								System.Text.StringBuilder blob = new StringBuilder(outSize.ToInt32() / 2);
								hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, blob, ref outSize);
								data = blob.ToString();
							}

							// Environment variable references are expanded on read, so callers get
							// the expanded text, not the stored form.
							result = Environment.ExpandEnvironmentVariables(data);

							break;
						}

					case ValueType.REG_BINARY:
					// Big-endian DWORDs are returned as raw bytes rather than as an int.
					case ValueType.REG_DWORD_BIG_ENDIAN:
						{
							byte[] blob = new byte[outSize.ToInt32()];
							hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, blob, ref outSize);

							result = blob;

							break;
						}

					case ValueType.REG_DWORD:
						{
							// The four bytes land in the start of the IntPtr; cutting through
							// Int64 to int keeps them, so 0xFFFFFFFF reads back as -1.
							IntPtr data = IntPtr.Zero;
							hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, ref data, ref outSize);

							result = unchecked((int)data.ToInt64());

							break;
						}

					// The buffer is split at each zero: a non-empty run becomes a string, an empty
					// run becomes "" unless it is the last slot, and a final run with no zero is
					// kept whole.
					case ValueType.REG_MULTI_SZ:
						{
							bool ansiCaller = DefaultCharSize == 1;

							List<string> strings = new List<string>();

							if (ansiCaller)
							{
								byte[] blob = new byte[outSize.ToInt32()];
								hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, blob, ref outSize);

								int lastPos = 0;
								int blobLength = blob.Length;

								// The loop stops at once on a failed read, giving an empty array;
								// for characters A,0,0,B,0,0 the runs yield "A", "", "B", and the
								// zero at the last slot adds nothing.
								while (hr == IntPtr.Zero && lastPos < blobLength)
								{
									int pos = lastPos;

									while (pos < blobLength)
									{
										if (blob[pos] == '\0')
										{
											break;
										}

										pos++;
									}

									if (pos < blobLength)
									{
										if (pos - lastPos > 0)
										{
											string s = Encoding.Default.GetString(blob, lastPos, pos - lastPos);

											strings.Add(s);
										}
										else
										{
											// An empty run at the last position is the list's
											// closing zero, not an entry.
											if (pos != blobLength - 1)
											{
												strings.Add(string.Empty);
											}
										}
									}
									else
									{
										string s = Encoding.Default.GetString(blob, lastPos, blobLength - lastPos);
										strings.Add(s);
									}

									lastPos = pos + 1;
								}
							}
							else
							{
								// Same splitting over characters, with the byte size halved into a
								// character count.
								char[] blob = new char[outSize.ToInt32() / 2];
								hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, out blob, ref outSize);

								int lastPos = 0;
								int blobLength = blob.Length;

								while (hr == IntPtr.Zero && lastPos < blobLength)
								{
									int pos = lastPos;

									while (pos < blobLength)
									{
										if (blob[pos] == '\0')
										{
											break;
										}

										pos++;
									}

									if (pos < blobLength)
									{
										if (pos - lastPos > 0)
										{
											string s = new string(blob, lastPos, pos - lastPos);
											strings.Add(s);
										}
										else
										{
											if (pos != blobLength - 1)
											{
												strings.Add(string.Empty);
											}
										}
									}
									else
									{
										string s = new string(blob, lastPos, blobLength - lastPos);
										strings.Add(s);
									}

									lastPos = pos + 1;
								}
							}

							result = strings.ToArray();

							break;
						}

					case ValueType.REG_QWORD:
						{
							Int64 data = 0;
							hr = RegQueryValueEx(hkey, name, IntPtr.Zero, ref type, ref data, ref outSize);

							// Returned boxed as Int64.
							result = data;

							break;
						}
				}

				return result;
			}

			public Win32RegistryKey OpenSubKey(string name)
			{
				IntPtr result;

				// Opens with the same access mask this key was opened with.
				IntPtr intPtr = RegOpenKeyEx(
					hkey,
					name,
					IntPtr.Zero,
					isWriteable ? WriteableRegSam : ReadonlyRegSam,
					out result);

				// Success needs status zero and a handle that is neither zero nor -1; under a root
				// key the child's path is the name alone.
				if (intPtr == IntPtr.Zero && result != IntPtr.Zero && result != new IntPtr(-1))
				{
					return new Win32RegistryKey(root, string.IsNullOrEmpty(keyPath) ? name : keyPath + @"\" + name, result, isWriteable);
				}
				else
				{
					// Access-denied and bad-impersonation statuses become SecurityException; every
					// other failure, including not found, returns null.
					if (intPtr.ToInt32() == ERROR_ACCESS_DENIED || intPtr.ToInt32() == ERROR_BAD_IMPERSONATION_LEVEL)
					{
						throw new SecurityException("Permission denied.");
					}
				}

				return null;
			}

			public void SetValue(string name, object value)
			{
				if (value == null)
				{
					throw new ArgumentNullException("value cannot be null.");
				}

				if (name != null)
				{
					if (name.Length > MaxKeyNameLength)
					{
						throw new ArgumentException("value name length is greater than maximum allowed.");
					}
				}

				// GetValueType maps int to DWORD, byte[] to BINARY, string[] to MULTI_SZ, other
				// arrays throw, and anything else is written as the text from ToString.
				Win32RegistryKey.ValueType type = GetValueType(value);

				IntPtr hr = IntPtr.Zero;

				try
				{
					switch (type)
					{
						case ValueType.REG_SZ:
						case ValueType.REG_EXPAND_SZ:
							{
								string str = value.ToString();

								// Two-byte path: each character takes two bytes plus a two-byte
								// terminator, so "abc" is written as 8 bytes.
								if (DefaultCharSize != 1)
								{
									hr = RegSetValueEx(
									   hkey,
									   name,
									   IntPtr.Zero,
									   new IntPtr((int)type),
									   str,
									   new IntPtr(((str.Length * 2) + 2)));

									ThrowOnError(hr);
								}
								else
								{
									byte[] temp = Encoding.Default.GetBytes(str);

									// The new array is one byte longer than the encoded text and
									// that byte stays zero, giving the terminator.
									byte[] data = new byte[temp.Length + 1];

									Array.Copy(temp, 0, data, 0, temp.Length);

									hr = RegSetValueEx(
										hkey,
										name,
										IntPtr.Zero,
										new IntPtr((int)type),
										data,
										new IntPtr(data.Length));

									ThrowOnError(hr);
								}

								break;
							}

						case ValueType.REG_BINARY:
							{
								byte[] data = value as byte[];

								hr = RegSetValueEx(
										hkey,
										name,
										IntPtr.Zero,
										new IntPtr((int)type),
										data,
										new IntPtr(data.Length));

								ThrowOnError(hr);

								break;
							}

						case ValueType.REG_DWORD:
							{
								int data = Convert.ToInt32(value, CultureInfo.InvariantCulture);
								// The int travels in an IntPtr and only its first 4 bytes are
								// written.
								IntPtr ptrData = new IntPtr(data);

								hr = RegSetValueEx(
									hkey,
									name,
									IntPtr.Zero,
									new IntPtr((int)type),
									ref ptrData,
									new IntPtr(4));

								ThrowOnError(hr);

								break;
							}

						case ValueType.REG_MULTI_SZ:
							{
								// The shallow copy means the size and the copied bytes come from
								// the same array even if the caller edits theirs meanwhile.
								string[] strings = (string[])((string[])value).Clone();
								int buffSize = GetStringArrayByteLength(strings);
								Byte[] buff = CopyStringArrayToRegistryBytes(strings, buffSize);

								hr = RegSetValueEx(
									hkey,
									name,
									IntPtr.Zero,
									new IntPtr((int)type),
									buff,
									new IntPtr(buffSize));

								ThrowOnError(hr);

								break;
							}

						case ValueType.REG_QWORD:
							{
								long data = Convert.ToInt64(value, CultureInfo.InvariantCulture);

								hr = RegSetValueEx(
									hkey,
									name,
									IntPtr.Zero,
									new IntPtr((int)type),
									ref data,
									new IntPtr(Marshal.SizeOf(typeof(Int64))));

								ThrowOnError(hr);

								break;
							}

						default:
							{
								ThrowOnError(hr);

								break;
							}
					}
				}
				catch (OverflowException)
				{
					throw new ArgumentException("Invalid type or value");
				}
				catch (InvalidOperationException)
				{
					throw new ArgumentException("Invalid type or value");
				}
				catch (FormatException)
				{
					throw new ArgumentException("Invalid type or value");
				}
				catch (InvalidCastException)
				{
					throw new ArgumentException("Invalid type or value");
				}
			}

			/// <summary>
			/// Writes each string's bytes followed by a one- or two-byte zero, then one more
			/// terminator for the list; cBytes must cover that total, which
			/// GetStringArrayByteLength supplies.
			/// </summary>
			byte[] CopyStringArrayToRegistryBytes(string[] strArray, int cBytes)
			{
				byte[] byteArray = new byte[cBytes];

				int current = 0;

				for (int i = 0; i < strArray.Length; i++)
				{
					byte[] element = DefaultCharSize != 1 ? Encoding.Unicode.GetBytes(strArray[i]) : Encoding.Default.GetBytes(strArray[i]);

					Array.Copy(element, 0, byteArray, current, element.Length);

					current += element.Length;

					byteArray[current++] = 0;

					if (DefaultCharSize != 1)
					{
						byteArray[current++] = 0;
					}
				}

				byteArray[current++] = 0;

				if (DefaultCharSize != 1)
				{
					byteArray[current++] = 0;
				}

				return byteArray;
			}

			/// <summary>
			/// Two-byte case for {"ab","c"}: 3*2 + 2*2 = 10, plus 1, then ++ gives 12, ending with
			/// two zero bytes; single-byte case: 3 + 2, then ++ gives 6. Null entries throw.
			/// </summary>
			int GetStringArrayByteLength(string[] aStrings)
			{
				int nReturn = 0;

				foreach (string aString in aStrings)
				{
					if (aString == null)
					{
						throw new ArgumentException("Null string in string array value not allowed.");
					}
					else
					{
						if (DefaultCharSize != 1)
						{
							nReturn += ((aString.Length + 1) * 2);
						}
						else
						{
							nReturn += Encoding.Default.GetByteCount(aString) + 1;
						}
					}
				}

				if (DefaultCharSize != 1)
				{
					nReturn++;
				}
				return ++nReturn;
			}

			/// <summary>
			/// Registry functions return their error code directly, so any nonzero value is wrapped
			/// in Win32Exception, which takes its message from the system for that code.
			/// </summary>
			static void ThrowOnError(IntPtr hr)
			{
				if (hr != IntPtr.Zero)
				{
					throw new Win32Exception(hr.ToInt32());
				}
			}

			ValueType GetValueType(object value)
			{
				if (value is Int32)
				{
					return ValueType.REG_DWORD;
				}
				else if (value is Array)
				{
					if (value is byte[])
					{
						return ValueType.REG_BINARY;
					}

					if (value is string[])
					{
						return ValueType.REG_MULTI_SZ;
					}
				}
				else
				{
					// Non-array values other than int, including long and double, become REG_SZ
					// text.
					return ValueType.REG_SZ;
				}

				throw new ArgumentException("Invalid registry value type.");
			}

			public override string ToString()
			{
				return Name;
			}

			/// <summary>
			/// Closes the handle once; a close failure throws Win32Exception and leaves hkey set.
			/// </summary>
			public void Dispose()
			{
				if (hkey != IntPtr.Zero)
				{
					IntPtr hr = RegCloseKey(hkey);

					ThrowOnError(hr);

					hkey = IntPtr.Zero;
				}
			}

			/// <summary>
			/// Numbers match the native REG_* type codes; the little-endian aliases share values
			/// with DWORD and QWORD.
			/// </summary>
			private enum ValueType
			{
				REG_NONE = 0,
				REG_SZ = 1,
				REG_EXPAND_SZ = 2,
				REG_BINARY = 3,
				REG_DWORD = 4,
				REG_DWORD_LITTLE_ENDIAN = 4,
				REG_DWORD_BIG_ENDIAN = 5,
				REG_LINK = 6,
				REG_MULTI_SZ = 7,
				REG_RESOURCE_LIST = 8,
				REG_FULL_RESOURCE_DESCRIPTOR = 9,
				REG_RESOURCE_REQUIREMENTS_LIST = 10,
				REG_QWORD = 11,
				REG_QWORD_LITTLE_ENDIAN = 11
			}

			/// <summary>
			/// Each import returns the native status code, zero on success, as its result rather
			/// than through the last-error value.
			/// </summary>
			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegOpenKeyEx(IntPtr hKey, string lpSubKey, IntPtr ulOptions, IntPtr samDesired, out IntPtr hkResult);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegCreateKeyEx(
				IntPtr key,
				String subKeyName,
				IntPtr reserved,
				IntPtr cls,
				IntPtr options,
				IntPtr regsam,
				IntPtr securityAttr,
				out IntPtr subKey,
				out IntPtr created);

			[DllImport("advapi32.dll", SetLastError = true)]
			private static extern IntPtr RegDeleteKey(IntPtr hKey, string lpSubKey);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegDeleteKeyEx(IntPtr key, String subKey, IntPtr regsam, IntPtr reserved);

			[DllImport("advapi32.dll", SetLastError = true)]
			private static extern IntPtr RegDeleteValue(IntPtr key, string valueName);

			[DllImport("advapi32.dll", SetLastError = true)]
			private static extern IntPtr RegFlushKey(IntPtr key);

			[DllImport("advapi32.dll", SetLastError = true)]
			private static extern IntPtr RegEnumKeyEx(
				IntPtr key,
				IntPtr index,
				StringBuilder name,
				out IntPtr nameSize,
				IntPtr reserved,
				StringBuilder cls,
				IntPtr clsSize,
				IntPtr lastWriteTime);

			[DllImport("advapi32.dll", SetLastError = true)]
			private static extern IntPtr RegCloseKey(IntPtr key);

			/// <summary>
			/// Overloads differ only in how the data buffer is marshalled, so GetValue can pick
			/// bytes, characters or a fixed-size number for each value type.
			/// </summary>
			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref IntPtr lpType, [Out] byte[] lpData, ref IntPtr lpcbData);
			
			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref IntPtr lpType, StringBuilder lpData, ref IntPtr lpcbData);
			
			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref IntPtr lpType, ref IntPtr lpData, ref IntPtr lpcbData);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref IntPtr lpType, out char[] lpData, ref IntPtr lpcbData);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref IntPtr lpType, ref Int64 lpData, ref IntPtr lpcbData);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegQueryInfoKey(IntPtr hKey, System.Text.StringBuilder lpClass, IntPtr lpcbClass, IntPtr lpReserved_MustBeZero, ref IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, ref IntPtr lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

			/// <summary>
			/// Set overloads likewise cover byte buffers, pointer-sized and 64-bit numbers, and
			/// strings.
			/// </summary>
			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegSetValueEx(IntPtr hKey, string lpValueName, IntPtr Reserved, IntPtr dwType, byte[] lpData, IntPtr cbData);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegSetValueEx(IntPtr hKey, string lpValueName, IntPtr Reserved, IntPtr dwType, ref IntPtr lpData, IntPtr cbData);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegSetValueEx(IntPtr hKey, string lpValueName, IntPtr Reserved, IntPtr dwType, ref Int64 lpData, IntPtr cbData);

			[DllImport("advapi32.dll", SetLastError = true)]
			static extern IntPtr RegSetValueEx(IntPtr hKey, string lpValueName, IntPtr Reserved, IntPtr dwType, string lpData, IntPtr cbData);

			/// <summary>
			/// Counts bytes up to the first zero; only the static constructor calls it.
			/// </summary>
			[DllImport("kernel32.dll")]
			static extern IntPtr lstrlen(SByte[] ptr);
	}
}
