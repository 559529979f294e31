/*
 * Holds the options for one BCP.EXE bulk-copy run and turns them into a sequence of argument
 * strings. Each option property carries a BcpOption attribute that names a table key and a switch.
 * Its accessors find that attribute through their own member name and keep the value in one shared
 * Hashtable, where the presence of a key means the option was given. StringArguments yields the
 * database object, the direction and the quoted data file first. It then yields, for each tagged
 * property that has a stored value, either the bare switch or the switch plus a value that the
 * StringAppending and CharValueFormatter attributes have wrapped and escaped. ClearAllOptions and
 * ClearOption delete stored entries, so the properties fall back to their defaults.
 */
namespace CYRIVO.DataGate.Client.CopyData
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	using CYRIVO.DataGate.Common.Util;

	/// <summary>
	/// Tags an option property with the key its value is stored under in BcpOptions' table and the
	/// switch emitted for it; accessors reach it through GetArgsOption and StringArguments reads
	/// SwitchValue.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	class BcpOptionAttribute : Attribute
	{
		public BcpOptionAttribute(string option, string switchValue)
		{
			// OptionName is the Hashtable key; in every tagged property here it equals the
			// property's own name, which ClearOption depends on because it removes entries by
			// property name.
			OptionName = option;
			SwitchValue = switchValue;
		}

		public string OptionName { get; private set; }

		/// <summary>
		/// False marks a bare flag, for which StringArguments emits only SwitchValue; an attribute
		/// returning true makes StringArguments read the property and append its formatted value
		/// after a space.
		/// </summary>
		public virtual bool NeedsValue
		{
			get { return false; }
		}

		// passed to the BCP.EXE process as is
		public string SwitchValue { get; private set; }
	}

	/// <summary>
	/// Base for validation rules that carry a message; several may be stacked on one property.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	abstract class ValidateAttribute : Attribute
	{
		protected ValidateAttribute(string errorMessage)
		{
			// A null message is stored as empty, so ErrorMessage is never null.
			ErrorMessage = errorMessage ?? string.Empty;
		}

		public string ErrorMessage { get; private set; }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	class ValidateLengthAttribute : ValidateAttribute
	{
		public ValidateLengthAttribute(int maxLength)
			: this(maxLength, string.Empty)
		{
		}

		public ValidateLengthAttribute(int maxLength, string errorMessage)
			: base(errorMessage)
		{
			// Anything below -1 is clamped to -1, e.g. -5 becomes -1, while 0 and positive lengths
			// are kept as given.
			MaxLength = Math.Max(-1, maxLength);
		}

		// specify -1 to unlimit length
		public int MaxLength { get; private set; }
	}

	/// <summary>
	/// Rewrites one character as escape text inside an option value; StringArguments applies every
	/// instance found on a property, one after another.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	class CharValueFormatter : Attribute
	{
		public CharValueFormatter(char ch, string replacementValue)
		{
			Character = ch;
			Replacement = replacementValue;
		}

		public char Character { get; private set; }

		public string Replacement { get; private set; }

		public string DoReplacement(string inputValue)
		{
			// Null or empty input, or input without the character, comes back unchanged; otherwise
			// every occurrence is replaced, e.g. a newline with replacement backslash-n becomes
			// the two characters backslash and n.
			if (!string.IsNullOrEmpty(inputValue) && ClrStringHelpers.ContainsOrdinal(inputValue, Character))
			{
				string character = new string(Character, 1);
				return ClrStringHelpers.ReplaceOrdinal(inputValue, character, Replacement);
			}
			else
				return inputValue;
		}
	}

	/// <summary>
	/// Makes an option value begin and/or end with a given character; here it wraps file paths in
	/// double quotes.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	class StringAppendingAttribute : Attribute
	{
		public StringAppendingAttribute(char ch, bool startWith, bool endWith, StringComparison comparison)
		{
			Character = ch;
			MustStartWith = startWith;
			MustEndWith = endWith;
			Comparison = comparison;
		}

		public char Character { get; private set; }

		public bool MustStartWith { get; private set; }

		public bool MustEndWith { get; private set; }

		public StringComparison Comparison { get; private set; }

		public string DoAppending(string value)
		{
			string result = value;

			// Null or empty input is returned as is, so an unset path stays empty instead of
			// becoming a bare pair of quotes.
			if (!string.IsNullOrEmpty(value))
			{
				string character = new string(Character, 1);

				// Both checks test the original value, not the partly built result: abc becomes
				// quote, abc, quote, while a value that already starts with a quote only gains the
				// closing one.
				if (MustStartWith)
				{
					if (!value.StartsWith(character, Comparison))
						result = character + result;
				}

				if (MustEndWith)
				{
					if (!value.EndsWith(character, Comparison))
						result = result + character;
				}
			}

			return result;
		}
	}

	/// <summary>
	/// All flag and value options live in m_hTable; only DatabaseObject, Direction and DataFile are
	/// plain auto-properties kept outside it.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	class BcpOptions
	{
		/// <summary>
		/// Maps OptionName to the stored value, which is a boxed int, a string, an enum, or true
		/// for flags; a key being present is what marks an option as given, whatever its value.
		/// </summary>
		private readonly Hashtable m_hTable = new Hashtable();

		public BcpOptions()
		{
			// These defaults cover only the three values outside the table; every table option
			// starts out absent.
			Direction = BcpDirection.In;
			DatabaseObject = string.Empty;
			DataFile = string.Empty;
		}

		public BcpDirection Direction { get; set; }

		public string DatabaseObject { get; set; }

		[StringAppendingAttribute('\"', true, true, StringComparison.Ordinal)]
		public string DataFile { get; set; }

		/// <summary>
		/// Value options share one pattern: the getter returns the stored value or a fallback (0
		/// here) when the key is absent, and the setter adds or overwrites the key. Any assignment,
		/// even 0, stores the key, so MaxErrors = 0 later yields -m 0.
		/// </summary>
		[BcpOptionWithValue("MaxErrors", "-m")]
		public int MaxErrors
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (int)m_hTable[argsOption.OptionName];
				return 0;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		/// <summary>
		/// The getter returns the path exactly as stored; quote wrapping from StringAppending
		/// happens only when StringArguments emits it.
		/// </summary>
		[BcpOptionWithValue("FormatFile", "-f")]
		[StringAppendingAttribute('\"', true, true, StringComparison.Ordinal)]
		public string FormatFile
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("ErrorFile", "-e")]
		[StringAppendingAttribute('\"', true, true, StringComparison.Ordinal)]
		public string ErrorFile
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("FirstRow", "-F")]
		public int FirstRow
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (int)m_hTable[argsOption.OptionName];
				return 0;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("LastRow", "-L")]
		public int LastRow
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (int)m_hTable[argsOption.OptionName];
				return 0;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("BatchSize", "-b")]
		public int BatchSize
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (int)m_hTable[argsOption.OptionName];
				return 0;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		/// <summary>
		/// Flag options keep true under their key while set and drop the key when cleared, so
		/// presence alone is the state.
		/// </summary>
		[BcpOption("UseNativeType", "-n")]
		public bool UseNativeType
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				// The paired conditions make the setter idempotent: assigning true to a set flag,
				// or false to a cleared one, leaves the table untouched.
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("UseCharacterType", "-c")]
		public bool UseCharacterType
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("UseUnicodeCharacterType", "-w")]
		public bool UseUnicodeCharacterType
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("KeepNonTextNative", "-N")]
		public bool KeepNonTextNative
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		/// <summary>
		/// Internal, so GetArgsOption has to search non-public properties to find its attribute;
		/// when absent the getter reports BcpOldVersions.Current.
		/// </summary>
		[BcpOptionWithValue("UseEarlierVersion", "-V")]
		internal BcpOldVersions UseEarlierVersion
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (BcpOldVersions)m_hTable[argsOption.OptionName];
				return BcpOldVersions.Current;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOption("SetQuotedIdentifier", "-q")]
		public bool SetQuotedIdentifier
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		/// <summary>
		/// DefaultValue only feeds the getter's fallback; StringArguments skips the option until a
		/// value is stored, so an unset terminator emits no -t switch at all.
		/// </summary>
		[DefaultValue("\t")]
		[BcpOptionWithValue("FieldTerminator", "-t")]
		[ValidateLength(10)]
		[CharValueFormatter('\t', "\\t")]
		[CharValueFormatter('\n', "\\n")]
		[CharValueFormatter('\r', "\\r")]
		[CharValueFormatter('\0', "\\0")]
		public string FieldTerminator
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (string)m_hTable[argsOption.OptionName];
				else
					return (string)((GetAttribute(typeof(DefaultValueAttribute))) as DefaultValueAttribute).Value;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		/// <summary>
		/// Same rules as FieldTerminator with a newline default. No replacement text contains any
		/// of the four escaped characters, so the order the formatters run in does not change the
		/// result; a carriage return plus newline comes out as backslash-r backslash-n.
		/// </summary>
		[DefaultValue("\n")]
		[BcpOptionWithValue("RowTerminator", "-r")]
		[ValidateLength(10)]
		[CharValueFormatter('\t', "\\t")]
		[CharValueFormatter('\n', "\\n")]
		[CharValueFormatter('\r', "\\r")]
		[CharValueFormatter('\0', "\\0")]
		public string RowTerminator
		{
			get
			{
				// Looks up its option attribute through GetAttribute rather than GetArgsOption;
				// both key on this property's name, so the same table entry is read.
				BcpOptionWithValueAttribute argsOption = GetAttribute(typeof(BcpOptionWithValueAttribute)) as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (string)m_hTable[argsOption.OptionName];
				else
					return (string)((GetAttribute(typeof(DefaultValueAttribute))) as DefaultValueAttribute).Value;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("InputFile", "-i")]
		[StringAppendingAttribute('\"', true, true, StringComparison.Ordinal)]
		public string InputFile
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("OutputFile", "-o")]
		[StringAppendingAttribute('\"', true, true, StringComparison.Ordinal)]
		public string OutputFile
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("PacketSize", "-a")]
		public int PacketSize
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return (int)m_hTable[argsOption.OptionName];
				return 0;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("Instance", "-S")]
		public string Instance
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("User", "-U")]
		public string User
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOptionWithValue("Password", "-P")]
		public string Password
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		[BcpOption("UseTrustedConnection", "-T")]
		public bool UseTrustedConnection
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("ReportBcpVersion", "-v")]
		public bool ReportBcpVersion
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("UseRegionalFormat", "-R")]
		public bool UseRegionalFormat
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("KeepNullValues", "-k")]
		public bool KeepNullValues
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOption("KeepIdentityValues", "-E")]
		public bool KeepIdentityValues
		{
			get
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				return m_hTable.ContainsKey(bopattr.OptionName);
			}
			set
			{
				BcpOptionAttribute bopattr = GetArgsOption();
				if (value && !m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Add(bopattr.OptionName, true);
				else if (!value && m_hTable.ContainsKey(bopattr.OptionName))
					m_hTable.Remove(bopattr.OptionName);
			}
		}

		[BcpOptionWithValue("Hint", "-h")]
		public string Hint
		{
			get
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					return m_hTable[argsOption.OptionName] as string;
				return string.Empty;
			}
			set
			{
				BcpOptionWithValueAttribute argsOption = GetArgsOption() as BcpOptionWithValueAttribute;
				if (m_hTable.ContainsKey(argsOption.OptionName))
					m_hTable[argsOption.OptionName] = value;
				else m_hTable.Add(argsOption.OptionName, value);
			}
		}

		/// <summary>
		/// An iterator, so nothing is computed until enumeration, and each enumeration reads the
		/// option values current at that moment.
		/// </summary>
		public IEnumerable<string> StringArguments
		{
			get
			{
				Type _classInfo = GetType();

				// The first three arguments always come in this order: database object, the
				// direction enum's member name (e.g. In), then the data file.
				yield return DatabaseObject;
				yield return Direction.ToString();

				// DataFile has no BcpOption attribute, so its quoting is applied here by hand; a
				// path like C:\tmp\a.dat is yielded inside double quotes, and an empty DataFile is
				// yielded empty.
				object[] vAttribs = _classInfo.GetProperty("DataFile").GetCustomAttributes(typeof(StringAppendingAttribute), false);
				StringAppendingAttribute appender = null;
				if ((vAttribs != null) && (vAttribs.Length > 0))
				{
					appender = vAttribs[0] as StringAppendingAttribute;
				}
				if (appender != null)
					yield return appender.DoAppending(DataFile);
				else
					yield return DataFile;

				// GetProperties without binding flags lists public properties only, and reflection
				// returns them in no guaranteed order, so the switches after the first three may
				// come in any order.
				PropertyInfo[] properties = _classInfo.GetProperties();
				for (int i = 0; i < properties.Length; ++i)
				{
					PropertyInfo pi = properties[i];
				  
					// get the bcpoption
					vAttribs = pi.GetCustomAttributes(typeof(BcpOptionAttribute), false);
					BcpOptionAttribute bopattr = null;
					if ((vAttribs != null) && (vAttribs.Length > 0))
					{
						bopattr = vAttribs[0] as BcpOptionAttribute;
					}

					// A property is emitted only when it has a BcpOption attribute and its key is
					// in the table; untagged properties such as Direction, and StringArguments
					// itself, are passed over.
					if (pi.CanRead && bopattr != null && m_hTable.ContainsKey(bopattr.OptionName))
					{
						if (!bopattr.NeedsValue)
							yield return bopattr.SwitchValue;
						else
						{
							// The value is read back through the getter and later turned into text
							// with ToString, so an int gives its digits and an enum its member
							// name.
							object propvalue = pi.GetValue(this, null);

							// append begin character and end character into the specified option value
							vAttribs = pi.GetCustomAttributes(typeof(StringAppendingAttribute), false);
							if ((vAttribs != null) && (vAttribs.Length > 0))
							{
								StringAppendingAttribute append = vAttribs[0] as StringAppendingAttribute;
								if (append != null)
									propvalue = append.DoAppending(propvalue.ToString());
							}

							// a certain character value should be formatted by the specified string value
							vAttribs = pi.GetCustomAttributes(typeof(CharValueFormatter), false);
							if (vAttribs != null)
							{
								foreach (object attrib in vAttribs)
								{
									propvalue = (attrib as CharValueFormatter).DoReplacement(propvalue.ToString());
								}
							}

							// Switch and value form a single string joined by one space, e.g. -b
							// 1000 for BatchSize 1000, or -t followed by backslash-t for a tab
							// terminator.
							yield return bopattr.SwitchValue + " " + ((propvalue != null) ? propvalue.ToString() : null);
						}
					}
				}
			}
		}

		// The property name comes from the compiler, as a stack frame would name the caller once
		// an accessor is inlined.
		private BcpOptionAttribute GetArgsOption([CallerMemberName] string propname = null)
		{
			// Non-public properties are searched too, so the internal UseEarlierVersion resolves.
			// Asking for BcpOptionAttribute also matches derived attribute types, which lets value
			// options be cast to BcpOptionWithValueAttribute by their callers; a property lacking
			// any such attribute makes the first-element index throw.
			PropertyInfo prop = GetType().GetProperty(propname, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (prop != null)
				return (prop.GetCustomAttributes(typeof(BcpOptionAttribute), true))[0] as BcpOptionAttribute;
			// Null comes back only when no property has the given name; every accessor here passes
			// its own name through CallerMemberName.
			return null;
		}

		private object GetAttribute(Type attrType, [CallerMemberName] string propname = null)
		{
			// Unlike GetArgsOption, this searches public properties only, which covers
			// FieldTerminator and RowTerminator; the first attribute of the requested type is
			// returned, and indexing throws if there is none.
			PropertyInfo prop = GetType().GetProperty(propname);
			if (prop != null)
				return (prop.GetCustomAttributes(attrType, true))[0];
			return null;
		}

		/// <summary>
		/// Empties the table so every option property reads its fallback again; DatabaseObject,
		/// Direction and DataFile keep their values, and a null argument does nothing.
		/// </summary>
		internal static void ClearAllOptions(BcpOptions options)
		{
			if (options != null)
			{
				options.m_hTable.Clear();
			}
		}

		internal static void ClearOption(BcpOptions options, string name)
		{
			if (options != null)
			{
				// Name matching ignores case, e.g. batchsize finds BatchSize, and the key removed
				// is the property's exact name; unknown names, null options and properties kept
				// outside the table, such as DataFile, leave everything unchanged.
				PropertyInfo prop = options.GetType().GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (prop != null)
				{
					if (options.m_hTable.ContainsKey(prop.Name))
						options.m_hTable.Remove(prop.Name);
				}
			}
		}
	}
}
