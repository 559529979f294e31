/*
 * Copies DataGate file definitions between connections by exporting an object's XML description to
 * a temporary file, reshaping it, and importing it on the target server. CloneFile and
 * CloneLogical both load the exported XML and rename the file element. They embed that element
 * after the basesDoc node of a directory wrapper built from DirectoryFormat for the target
 * library. They then save the wrapper to a second temporary file and have AdgFactory.ReadXml
 * import it under the root. CloneLogical can first copy each base object with an Agent, and
 * afterwards removes the members of the files it produced. LibraryExists and CreateLibrary check
 * and create directories under the root, and the path helpers split slash-separated names into
 * library and file parts.
 */
using CYRIVO.DataGate.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
namespace CYRIVO.DataGate.Client.CopyData
{
	internal class DataAccess
	{
		/// <summary>
		/// XML template of a directory whose name is filled from placeholder {0}; the exported file
		/// element is inserted right after its basesDoc child, so it becomes a child of the
		/// directory element next to basesDoc.
		/// </summary>
		private const string DirectoryFormat =
			@"<directory name=""{0}"" objectId=""0"" parentId=""5""
                version=""0"" modification=""0""
                xmlns=""http://schema.cyrivo.com/DataGate/Directory"">
                <text
                    xmlns=""http://schema.cyrivo.com/DataGate/DataGateObject""/>
                <basesDoc
                    xmlns=""http://schema.cyrivo.com/DataGate/DataGateObject"">
                    <baseObjects
                        xmlns=""http://schema.cyrivo.com/DataGate/BaseObjects""/>
                </basesDoc>
            </directory>";
		/// <summary>
		/// Lists the root directory and reports whether any non-system directory matches library
		/// ignoring case. Listing errors of the caught kinds make the method return false instead
		/// of throwing.
		/// </summary>
		public static bool LibraryExists( AdgConnection connection, string library )
		{
			const string library_list_name = @"/";
			IDirectory library_list = null;
			try
			{
				library_list = AdgFactory.NewDirectory( connection, library_list_name );
				foreach( IAdgObject member in library_list.ItemList )
				{
					if( !member.IsSystemObject && member.AdgObjectType == AdgObjectTypes.Directory )
					{
						// Leading slashes are stripped so that a rooted name such as "/Sales"
						// compares equal to "sales".
						var object_name = member.ToString().TrimStart( '/' );
						if( string.Compare( library, object_name, StringComparison.OrdinalIgnoreCase ) == 0 )
						{
							return true;
						}
					}
				}
			}
			catch( Exception ex ) when( ex is dgException || ex is ArgumentException || ex is NotSupportedException ) { }
			finally
			{
				// library_list is still null when NewDirectory threw, so only a directory that was
				// actually opened is disposed.
				if( library_list != null )
				{
					library_list.Dispose();
				}
			}
			return false;
		}
		/// <summary>
		/// Creates a subdirectory of the root named library. On a dgException, error receives its
		/// verbose text, but the result is still true when the error number is dgEmDUPOBJ, so in
		/// that one case success comes back with a non-null error.
		/// </summary>
		public static bool CreateLibrary( AdgConnection connection, string library, out string error )
		{
			error = null;
			const string library_list_name = @"/";
			try
			{
				using( var library_list = AdgFactory.NewDirectory( connection, library_list_name ) )
				{
					// The new subdirectory object is disposed at once; only its creation is needed
					// here.
					library_list.CreateSubDirectory( library ).Dispose();
				}
			}
			catch( dgException ex )
			{
				error = ex.GetVerboseText();
				return ex.Error == dgErrorNumber.dgEmDUPOBJ;
			}
			return true;
		}
		/// <summary>
		/// Both targetPath and targetMember are null, so the copy keeps the source path and the
		/// exported member name.
		/// </summary>
		public static bool CloneFile( DataGateFile baseFile, AdgConnection targetConnection, out string error )
		{
			return CloneFile( baseFile, targetConnection, null, null, out error );
		}
		/// <summary>
		/// Exports baseFile with its members, renames the file element to the last segment of
		/// targetPath and optionally the first member element, then imports the result on
		/// targetConnection. Returns true when no caught exception occurred; otherwise error holds
		/// the exception message. Both temporary files are deleted whether the copy succeeds or
		/// not.
		/// </summary>
		public static bool CloneFile( DataGateFile baseFile, AdgConnection targetConnection, string targetPath, string targetMember, out string error )
		{
			error = null;
			string temporary_file = null;
			string modified_temporary_file = null;
			XmlReader reader = null;
			try
			{
				using( IAdgObject file = AdgFactory.NewFile( baseFile.Connection, baseFile.PathName ) )
				{
					temporary_file = Path.GetTempFileName();
					using( var writer = new XmlTextWriter( temporary_file, Encoding.UTF8 ) )
					{
						writer.Formatting = Formatting.Indented;
						// get file schema from local dg engine
						const XmlOptions options = XmlOptions.WithMembers | XmlOptions.RelativeBasePaths;
						// The writer is closed at the end of this using block, which must happen
						// before the same temporary file is read back below.
						file.WriteXml( writer, options, (XmlCancelEventHandler)null );
					}
				}
				// With no targetPath the source path is reused, so the copy keeps the source's
				// library and file name on the target server.
				if( string.IsNullOrEmpty( targetPath ) )
				{
					targetPath = baseFile.PathName;
				}
				// parse path to get library
				string target_library = GetLibrary( targetPath );
				// create DGDOC doc
				var document = SchemaNamespace.CreateSecureDoc();
				var settings = new XmlReaderSettings();
				XmlNode file_node;
				using( reader = XmlReader.Create( temporary_file, settings ) )
				{
					// read file schema into DGDOC doc
					document.Load( reader );
					// Only the first file element is used; when there is none, file_node is null
					// and the attribute access below throws a NullReferenceException, which the
					// catch turns into the error message.
					file_node = document.GetElementsByTagName( "file" ).Item( 0 );
				}
				// GetFile returns the last path segment, e.g. "/lib/cust" gives "cust"; an empty
				// result leaves the exported name unchanged.
				XmlAttribute target_name = file_node.Attributes[ "name" ];
				// change the file name if needed
				if( !string.IsNullOrEmpty( GetFile( targetPath ) ) )
				{
					target_name.Value = GetFile( targetPath );
				}
				// change member name
				if( targetMember != null && !"*same".Equals( targetMember, StringComparison.OrdinalIgnoreCase ) )
				{
					// Only the first member element is renamed; a null targetMember or "*same" in
					// any letter case keeps the exported member name.
					XmlAttributeCollection attributes = document.GetElementsByTagName( "member" ).Item( 0 ).Attributes;
					target_name = attributes[ "name" ];
					target_name.Value = targetMember;
				}
				// create library fragment doc
				var wrapper = SchemaNamespace.CreateSecureDoc();
				// The wrapper directory is named by GetLibrary, e.g. "lib" for "/lib/cust" and
				// "a/b" for "a/b/cust"; a one-segment path gives an empty name.
				using( reader = XmlReader.Create( new StringReader( string.Format( CultureInfo.InvariantCulture, DirectoryFormat, target_library ) ), settings ) )
				{
					// read wrapper into new DGDOC doc
					wrapper.Load( reader );
				}
				// where to insert documents
				XmlNode node = FindNode( wrapper, "basesDoc" );
				// get the DGFILE XmlElement
				XmlElement imported = ( XmlElement )wrapper.ImportNode( document.DocumentElement, true );
				// add DGFILE information in the base location for the new wrapper
				wrapper.DocumentElement.InsertAfter( imported, node );
				// prepare to copy the DGFILE in to server
				modified_temporary_file = Path.GetTempFileName();
				using( var writer = new XmlTextWriter( modified_temporary_file, Encoding.UTF8 ) )
				{
					writer.Formatting = Formatting.Indented;
					wrapper.Save( writer );
				}
				// Flags for the import: members, physical and logical files and directories are
				// read, objects are created, duplicates are ignored and field reference info is
				// removed.
				const XmlOptions import_options = XmlOptions.WithMembers |
													XmlOptions.WithPhysicalFiles |
													XmlOptions.WithLogicalFiles |
													XmlOptions.WithDirectories |
													XmlOptions.CreateObjects |
													XmlOptions.IgnoreDuplicates |
													XmlOptions.RemoveFieldReferenceInfo;
				using( reader = XmlReader.Create( modified_temporary_file, settings ) )
				{
					// The object returned by ReadXml is only disposed; the import itself is what
					// this step is for.
					using( AdgFactory.ReadXml( targetConnection, @"/", AdgObjectTypes.Directory, reader, import_options, (XmlCancelEventHandler)null ) )
					{
					}
				}
			}
			catch( Exception ex ) when( ex is dgException || ex is XmlException || ex is NullReferenceException || ex is UriFormatException || ex is ArgumentException
										|| ex is InvalidOperationException || ex is IOException || ex is System.Security.SecurityException
										|| ex is FileNotFoundException || ex is ArgumentNullException )
			{
				// Only the listed exception types are caught; any other exception propagates after
				// the finally block has deleted the temporary files.
				error = ex.Message;
			}
			finally
			{
				if( temporary_file != null )
				{
					System.IO.File.Delete( temporary_file );
				}
				if( modified_temporary_file != null )
				{
					System.IO.File.Delete( modified_temporary_file );
				}
			}
			return error == null;
		}
		/// <summary>
		/// Joins segments with '/' and drops the trailing separator added after the last one, e.g.
		/// {"a","b"} gives "a/b"; Math.Max makes an empty sequence give an empty string.
		/// </summary>
		private static string AssemblePathString( IEnumerable<string> aString )
		{
			return aString.Aggregate( new StringBuilder(), ( sb, p ) => { sb.Append( p ); sb.Append( '/' ); return sb; }, 
										sb => sb.ToString( 0, Math.Max( 0, sb.Length - 1 ) ) );
		}

		// path - /mylibrary/myfile.dbf
		private static string GetLibrary( string path )
		{
			if( path == null )
			{
				path = string.Empty;
			}
			// Empty segments from leading, doubled or trailing separators are dropped, and all but
			// the last are kept, e.g. "/mylibrary/myfile.dbf" gives "mylibrary" and "\a\b\c" gives
			// "a/b".
			var parts = path.Split( new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries );
			return AssemblePathString( parts.Take( Math.Max( 0, parts.Length - 1 ) ) );
		}
		/// <summary>
		/// Returns the last non-empty segment, e.g. "/mylibrary/myfile.dbf/" gives "myfile.dbf";
		/// null or separator-only input gives an empty string.
		/// </summary>
		private static string GetFile( string path )
		{
			if( path == null )
			{
				path = string.Empty;
			}
			var parts = path.Split( new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries );
			return parts.Length >= 1 ? parts[ parts.Length - 1 ] : string.Empty;
		}
		/// <summary>
		/// Copies the logical file baseFile to targetConnection at targetPath, or at the source
		/// path when targetPath is empty. When copyBases is set, each base object named in the
		/// exported XML is first copied with an Agent. The XML is then renamed, base names lose
		/// their library parts, and the result is wrapped and imported. Finally the members of the
		/// new file and of the copied bases are removed. Returns true only when no caught exception
		/// set error.
		/// </summary>
		public static bool CloneLogical( DataGateFile baseFile, AdgConnection targetConnection, string targetPath, bool copyBases, out string error )
		{
			error = null;
			string temporary_file = null;
			string modified_temporary_file = null;
			XmlReader reader = null;
			XmlTextWriter writer = null;
			List<string> base_file_list = new List<string>();
			try
			{
				using( IAdgObject baseObject = AdgFactory.NewFile( baseFile.Connection, baseFile.PathName ) )
				{
					temporary_file = Path.GetTempFileName();
					using( var file = new XmlTextWriter( temporary_file, Encoding.UTF8 ) )
					{
						file.Formatting = Formatting.Indented;
						// Exported without WithMembers, unlike CloneFile.
						baseObject.WriteXml( file, XmlOptions.RelativeBasePaths, (XmlCancelEventHandler)null );
					}
				}
				string target_library, target_file;
				// SplitPath drops one leading and one trailing '/', e.g. "/lib/logi" gives library
				// "lib" and file "logi", while "logi" gives an empty library.
				SplitPath( string.IsNullOrEmpty( targetPath ) ? baseFile.PathName : targetPath, out target_library, out target_file );
				var document = SchemaNamespace.CreateSecureDoc();
				// No resolver is set and DTDs are prohibited, so neither the exported XML nor the
				// wrapper can pull in external entities.
				var settings = new XmlReaderSettings
				{
					XmlResolver = null, 
					DtdProcessing = DtdProcessing.Prohibit
				};
				using( reader = XmlReader.Create( temporary_file, settings ) )
				{
					document.Load( reader );
				}
				if( copyBases )
				{
					// One option dictionary serves every base object: the f and m entries are
					// overwritten for each base below, and the other entries are set once here.
					var sources = new Dictionary<DataCopierParms.Option, object>();
					// Both profile copies stay open until every base is copied; their strings go
					// into the options and the profiles themselves go to Agent.Run.
					using( var targetProfile = targetConnection.GetSourceProfileCopy() )
					{
						using( var sourceProfile = baseFile.Connection.GetSourceProfileCopy() )
						{
							sources.Add( DataCopierParms.Option.o, sourceProfile.ToString() );
							sources.Add( DataCopierParms.Option.d, targetProfile.ToString() );
							sources.Add( DataCopierParms.Option.f, string.Empty );
							sources.Add( DataCopierParms.Option.m, string.Empty );
							sources.Add( DataCopierParms.Option.s, false );
							sources.Add( DataCopierParms.Option.e, true );
							sources.Add( DataCopierParms.Option.c, false );
							sources.Add( DataCopierParms.Option.l, true );
							sources.Add( DataCopierParms.Option.r, true );
							sources.Add( DataCopierParms.Option.p, false );
							foreach( XmlNode node in document.GetElementsByTagName( "baseObjects" )[ 0 ].ChildNodes )
							{
								string name = node.Attributes[ "name" ].Value;
								// Base names may be rooted; the leading '/' is dropped for the
								// copier's source name. A relative name lies in the logical
								// file's own library.
								if( name[ 0 ] == '/' )
								{
									name = name.Substring( 1 );
								}
								else
								{
									// A relative base takes the logical file's library, e.g.
									// "/lib/logi" with base "cust" gives "lib/cust". TrimStart
									// covers an empty library, which would otherwise leave
									// "/cust".
									name = ( GetLibrary( baseFile.PathName ) + "/" + name ).TrimStart( '/' );
								}
								sources[ DataCopierParms.Option.f ] = name;
								// Worked values: base "/data/cust" with target library "lib" sets
								// f to "data/cust" and m to "lib/cust".
								sources[ DataCopierParms.Option.m ] = target_library + "/" + GetFile( name );
								var option = new DataCopierParms( sources );
								using( var agent = new Agent( option ) )
								{
									agent.Run( sourceProfile, targetProfile );
								}
								// The path of each copied file is kept so that its members can be
								// removed after the import.
								using( var fileObject = AdgFactory.NewFile( targetConnection, option.DestFileName ) )
								{
									base_file_list.Add( fileObject.ToString() );
								}
							}
						}
					}
				}
				// add DGFILE information in the base location for the new document
				XmlNode file_node = document.GetElementsByTagName( "file" ).Item( 0 );
				// The file element receives only the bare file name from SplitPath; the library
				// comes from the wrapper directory.
				XmlAttribute target_name = file_node.Attributes[ "name" ];
				target_name.Value = target_file;
				// When the file element lacks fileType, a clone of the first fileDef element's
				// fileType attribute is appended, leaving the fileDef attribute in place.
				if( file_node.Attributes[ "fileType" ] == null )
				{
					XmlNode file_def = file_node.OwnerDocument.GetElementsByTagName( "fileDef" )[ 0 ];
					XmlAttribute attribute = file_def.Attributes[ "fileType" ];
					if( attribute != null )
						file_node.Attributes.Append( attribute.Clone() as XmlAttribute );
				}

				// remove any libraries from the base file object names
				foreach( XmlNode node in document.GetElementsByTagName("baseObjects")[0] )
				{
					if( node.Attributes[ "name" ] != null )
					{
						// Keeps only the text after the last '/', e.g. "lib/cust" becomes "cust";
						// a name without '/' is unchanged because LastIndexOf returns -1.
						var fullname = node.Attributes[ "name" ].Value;
						// remove any library information
						fullname = fullname.Substring( fullname.LastIndexOf( '/' ) + 1 );
						node.Attributes[ "name" ].Value = fullname;
					}
				}
				// remove references to any libraries for the base files
				foreach( XmlNode node in document.GetElementsByTagName( "baseFiles" )[ 0 ] )
				{
					// Applies the same trimming to the children of the first baseFiles element.
					if( node.Attributes[ "name" ] != null )
					{
						var fullname = node.Attributes[ "name" ].Value;
						// remove any library information
						fullname = fullname.Substring( fullname.LastIndexOf( '/' ) + 1 );
						node.Attributes[ "name" ].Value = fullname;
					}
				}
				var wrapper = SchemaNamespace.CreateSecureDoc();
				using( reader = XmlReader.Create( new StringReader( string.Format( CultureInfo.InvariantCulture, DirectoryFormat, target_library ) ), settings ) )
				{
					wrapper.Load( reader );
				}
				// where to insert the file
				XmlNode node1 = FindNode( wrapper, "basesDoc" );
				// get the DGFILE XmlElement
				XmlElement imported = (XmlElement) wrapper.ImportNode( document.DocumentElement, true );
				// add DGFILE information in the base location for the new wrapper
				wrapper.DocumentElement.InsertAfter( imported, node1 );

				modified_temporary_file = Path.GetTempFileName();
				using( writer = new XmlTextWriter( modified_temporary_file, Encoding.UTF8 ) )
				{
					writer.Formatting = Formatting.Indented;
					wrapper.Save( writer );
				}
				using( reader = XmlReader.Create( modified_temporary_file, settings ) )
				{
					const XmlOptions options = XmlOptions.WithMembers |
												XmlOptions.WithPhysicalFiles |
												XmlOptions.WithLogicalFiles |
												XmlOptions.WithOlePrintFiles |
												XmlOptions.WithDirectories |
												XmlOptions.WithNetPrintFiles |
												XmlOptions.CreateObjects |
												XmlOptions.RetainObjectTree |
												XmlOptions.IgnoreDuplicates |
												XmlOptions.DontValidate |
												XmlOptions.RemoveFieldReferenceInfo |
												XmlOptions.RelativeBasePaths;
					// ViewerTarget, an empty handler, is passed where CloneFile passes null.
					AdgFactory.ReadXml( targetConnection, @"/", AdgObjectTypes.Directory, reader, options, ViewerTarget )
						.Dispose();
				}
				// The target path goes first in the list, so the new logical file's members are
				// cleared along with those of its bases; it is added only when the import did not
				// throw.
				base_file_list.Insert( 0, string.IsNullOrEmpty( targetPath ) ? baseFile.PathName : targetPath );
			}
			catch( Exception ex ) when( ex is dgException || ex is XmlException || ex is NullReferenceException || ex is UriFormatException || ex is ArgumentException
										|| ex is InvalidOperationException && ex.Message.Contains( "duplicate" ) || ex is IOException || ex is System.Security.SecurityException
										|| ex is FileNotFoundException || ex is ArgumentNullException )
			{
				// Unlike CloneFile, an InvalidOperationException is caught only when its message
				// contains "duplicate", since && binds tighter than || in the filter.
				error = ex.Message;
			}
			finally
			{
				if (string.IsNullOrEmpty(temporary_file) == false)
				{
					System.IO.File.Delete(temporary_file);
				}
				if (string.IsNullOrEmpty(modified_temporary_file) == false)
				{
					System.IO.File.Delete(modified_temporary_file);
				}
			}
			// clear the member list, then the server will come back and synchronize fully
			foreach( string path in base_file_list )
			{
				// Runs after a caught failure as well, for any bases already copied; a dgException
				// on one path is ignored so the remaining paths are still processed.
				try
				{
					using( var member = AdgFactory.NewFile( targetConnection, path ) )
					{
						foreach( IMember item in member.MemberObjects )
						{
							item.Remove();
						}
					}
				}
				catch( dgException ) { }
			}
			return error == null;
		}

		/// <summary>
		/// Splits a path into library and file after removing one leading and one trailing '/',
		/// e.g. "/lib/sub/logi/" gives library "lib/sub" and file "logi". A path without '/'
		/// becomes the file, with an empty library. Unlike GetLibrary and GetFile, only '/' counts
		/// as a separator here.
		/// </summary>
		private static void SplitPath( string targetPath, out string library, out string file )
		{
			library = file = string.Empty;
			if( !string.IsNullOrEmpty( targetPath ) || targetPath.Length == 1 )
			{
				// remove leading path separator
				if( targetPath[ 0 ] == '/' )
				{
					targetPath = targetPath.Substring( 1 );
				}
				// remove ending path separator
				if( targetPath[ targetPath.Length - 1 ] == '/' )
				{
					targetPath = targetPath.Substring( 0, targetPath.Length - 1 );
				}
				// relative path to the current working directory
				if( targetPath.LastIndexOf( '/' ) == -1 )
				{
					file = targetPath;
				}
				// target path is an absolute path
				else
				{
					int index = targetPath.LastIndexOf( '/' ) + 1;
					file = targetPath.Substring( index );
					// Removes the file name and its separator from the length, e.g. "lib/sub/logi"
					// has 12 characters minus 5, leaving "lib/sub".
					int size = targetPath.Length - ( file.Length + 1 );
					library = targetPath.Substring( 0, size );
				}
			}
			else if( targetPath.Length == 1 && targetPath[ 0 ] != '/' )
			{
				file = targetPath;
			}
		}
		/// <summary>
		/// Empty cancel handler for the CloneLogical import; it leaves the event arguments
		/// untouched.
		/// </summary>
		private static void ViewerTarget( Object sender, XmlCancelEventArgs arg )
		{
		}
		/// <summary>
		/// Returns the first element in document order whose qualified name matches nodeName
		/// ignoring case, or null when none matches.
		/// </summary>
		private static XmlNode FindNode( XmlDocument document, string nodeName )
		{
			XmlNodeList list = document.GetElementsByTagName( "*" );
			for( int i = 0; i < list.Count; i++ )
			{
				XmlNode node = list[ i ];
				if( string.Compare( node.Name, nodeName, StringComparison.OrdinalIgnoreCase ) == 0 )
				{
					return node;
				}
			}
			return null;
		}
	}
}
