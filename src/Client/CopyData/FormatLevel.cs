/*
 * Wraps a file object's format-ID table so that two files can be compared by their format IDs.
 * Equality needs the same entry count and values that are equal as strings ignoring case, in table
 * enumeration order. The hash XORs the leading Int32 of each byte-array value.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
namespace CYRIVO.DataGate.Client.CopyData
{
	internal class FormatLevel : IEquatable<FormatLevel>
	{
		private readonly Hashtable m_formatID;
		public FormatLevel(IFileObject file)
		{
			m_formatID = file.FormatIDs;
		}
		public bool Equals( FormatLevel other )
		{
			if( other != null && other.m_formatID.Count == m_formatID.Count )
			{
				var yourKeys = other.m_formatID.Values.Cast<string>();
				var myKeys = m_formatID.Values.Cast<string>();
				return yourKeys.SequenceEqual( myKeys, StringComparer.OrdinalIgnoreCase );
			}
			return false;
		}
		public override bool Equals( object obj )
		{
			return base.Equals( obj ) || Equals( obj as FormatLevel );
		}
		public override int GetHashCode()
		{
			int hashCode = 0x0;
			foreach( var arrayKey in m_formatID.Values.OfType<byte[]>() )
			{
				using( var binaryReader = new BinaryReader( new MemoryStream( arrayKey ) ) )
				{
					try
					{
						// A value shorter than four bytes throws EndOfStreamException and adds
						// nothing to the hash.
						hashCode ^= binaryReader.ReadInt32();
					}
					catch( EndOfStreamException ) { }
				}
			}
			return hashCode;
		}
	}
}
