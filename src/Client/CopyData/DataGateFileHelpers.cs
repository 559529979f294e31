/*
 * Extension methods that compare DataGate paths and objects by value. PathParts splits a path on
 * '/' or '\' into non-empty segments, and two paths match when their segments are equal in order,
 * ignoring case under the current culture, e.g. "/lib/file" matches "lib\FILE/". IsSameObjectAs
 * adds two more tests: equal object types and connections that ConnectionComparer deems equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CYRIVO.DataGate.Client.CopyData
{
	internal static class DataGateFileHelpers
	{
		// DataGate Files
		// DataGate file names, library / file or parent / child, use '/' as separator.
		#region DataGate Files
		public static bool IsSamePathAs( this PathParts myPath, PathParts yourPath )
		{
			return myPath.SequenceEqual( yourPath, StringComparer.CurrentCultureIgnoreCase );
		}
		public static bool IsSamePathAs( this string myPath, string yourPath )
		{
			return new PathParts( myPath ).IsSamePathAs( new PathParts( yourPath ) );
		}
		public static bool IsSameObjectAs( this IAdgObject myObj, IAdgObject yourObj )
		{
			// A null yourObj gives false. Connections are compared first, and each comparison
			// takes and disposes profile copies.
			return yourObj != null && ConnectionComparer.Default.Equals( myObj.Connection, yourObj.Connection )
				&& myObj.ToString().IsSamePathAs( yourObj.ToString() ) && myObj.AdgObjectType == yourObj.AdgObjectType;
		}
		private class ConnectionComparer : EqualityComparer<AdgConnection>
		{
			private ConnectionComparer() { }
			/// <summary>
			/// Two nulls are equal and a single null is not; otherwise the default comparer of the
			/// two profile copies decides, and both copies are disposed afterwards.
			/// </summary>
			public override bool Equals( AdgConnection xval, AdgConnection yval )
			{
				if( xval != null && yval != null )
				{
					using( var xprofile = xval.GetSourceProfileCopy() )
					using( var yprofile = yval.GetSourceProfileCopy() )
						return EqualityComparer<CYRIVO.DataGate.Providers.SourceProfile>.Default.Equals( xprofile, yprofile );
				}
				else if( xval == null )
					return yval == null;
				else
					return false;
			}
			/// <summary>
			/// A null connection hashes to 0; otherwise the hash comes from a profile copy that is
			/// disposed before returning.
			/// </summary>
			public override int GetHashCode( AdgConnection obj )
			{
				int hash = 0;
				using( var profile = obj?.GetSourceProfileCopy() )
					if( profile != null )
						hash = profile.GetHashCode();
				return hash;
			}
			public static IEqualityComparer<AdgConnection> Default = new ConnectionComparer();
		}
		/// <summary>
		/// Helper class representing path sections (top-level library names, library and file
		/// names, etc.)
		/// </summary>
		public class PathParts : IEnumerable<string>
		{
			public PathParts( string path )
			{
				if( path != null )
				{
					// Empty segments from repeated, leading or trailing separators are dropped.
					parts = path.Split( Separators, StringSplitOptions.RemoveEmptyEntries );
				}
				else
				{
					parts = Enumerable.Empty<string>();
				}
			}
			public System.Collections.Generic.IEnumerator<string> GetEnumerator()
			{
				return parts.GetEnumerator();
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.
			  GetEnumerator()
			{
				// The non-generic enumerator goes through the generic one via Cast.
				return this.Cast<string>().GetEnumerator();
			}
			private IEnumerable<string> parts;

			public static readonly char[] Separators = new[] { '/', '\\' };
		}
		#endregion
	}
}
