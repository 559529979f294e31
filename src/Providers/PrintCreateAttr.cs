using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml;
using System.Drawing.Printing;
using System.ComponentModel;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Providers {
	/// <summary>
	/// Represents attributes to be used when creating a new print handle via <see cref="GuiClient.PrintCreate"/>.
	/// </summary>
	/// <remarks>
	/// \image html Print.CreateAttr.jpg
	/// 
	/// Instances of this class can be serialized into XML data using the 
	/// <see cref="WriteXml(XmlWriter)"/> method.
	/// </remarks>
	[Serializable]
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class PrintCreateAttr : Hashtable {
		/// <summary>
		/// Creates a new, empty instance of this class.
		/// </summary>
		public PrintCreateAttr() {
		}

		/// <summary>
		/// Creates a new instance of this class from serialized data.
		/// </summary>
		protected PrintCreateAttr( SerializationInfo info , StreamingContext context )
			: base( info , context ) {
		}

		/// <summary>
		/// Specifies whether current record format levels in the journal generated during DataGate/DB printing should be determined immediately before printing, or 
		/// during initialization. See IBM Device Print manual for additional information.
		/// </summary>
		public bool CheckFormatLevels {
			// Getting a value that was never set throws, because the missing key yields null and
			// unboxing null to Boolean fails. Check Contains("CheckFormatLevels") first, as
			// WriteXml does.
			get { return (Boolean)this[ "CheckFormatLevels" ]; }
			set { this[ "CheckFormatLevels" ] = value; }
		}

		/// <summary>
		/// Sets the number of seconds that DataGate/DB print will wait for AFP resource and page segment files to be located before timing out. See IBM Device Print manual for additional information.
		/// </summary>
		public int WaitForFile {
			get { return (Int32)this[ "WaitForFile" ]; }
			set {
				// The value must lie in the inclusive range 0 to 65535. For example, 65535 is
				// accepted and 65536 throws.
				if( value < 0 || 65535 < value ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ "WaitForFile" ] = value;
			}
		}

		/// <summary>
		/// The document name. See IBM Device Print manual for additional information. <b>Cannot</b> be <see langword="null"/> and has a maximum length of 32 characters.
		/// </summary>
		/// <exception cref="dgException">A value is set that is <see langword="null"/> or has a length greater than 32.</exception>
		public string DocumentName {
			get {
				return (String)this[ "DocumentName" ];
			}
			set {
				// An empty string is accepted. Only null and lengths of 33 or more are rejected.
				if( value == null || value.Length > 32 ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ "DocumentName" ] = value;
			}
		}

		/// <summary>
		/// Specifies whether or not, during DataGate/DB printing, the device print dialog box should appear immediately before printing. See IBM Device Print manual for additional information.
		/// </summary>
		public bool Prompt {
			get { return (Boolean)this[ "Prompt" ]; }
			set { this[ "Prompt" ] = value; }
		}

		/// <summary>
		/// Specifies whether any 3270 print forms being used should have their macros process during generation of executable forms. See IBM Device Print manual 
		/// for additional information.
		/// </summary>
		public bool ProcessMacros {
			get { return (Boolean)this[ "ProcessMacros" ]; }
			set { this[ "ProcessMacros" ] = value; }
		}

		/// <summary>
		/// The device attributes to be used during print job generation.
		/// </summary>
		/// <exception cref="Exception">the value being set fails validation checks.</exception>
		public PrintDevAttr DevAttr {
			get { return (PrintDevAttr)this[ "DevAttr" ]; }
			set { this.SetDevAttr( value ); }
		}

		/// <summary>
		/// The DevAttr setter routes through this virtual method so that a subclass can validate or
		/// convert the value before it is stored.
		/// </summary>
		internal virtual void SetDevAttr( PrintDevAttr devAttr ) {
			this[ "DevAttr" ] = devAttr;
		}

		/// <summary>
		/// ReadXml builds the nested device attributes through this factory, so a subclass that
		/// overrides it can supply its own PrintDevAttr type.
		/// </summary>
		internal virtual PrintDevAttr NewEmptyDevAttr() {
			return new PrintDevAttr();
		}

		#region Serialization

		internal static PrintCreateAttrElement SchemaID {
			get {
				return PrintCreateAttrElement.Default;
			}
		}

		/// <summary>
		/// Writes out the contents of this instance as XML to the specified <paramref name="writer"/>.
		/// </summary>
		/// <param name="writer">The <see cref="XmlWriter"/> to which the contents of the <see cref="PrintCreateAttr"/> should be written.</param>
		/// <exception cref="ArgumentNullException">When the specified <see cref="XmlWriter"/> is <see langword="null"/>.</exception>
		public void WriteXml( XmlWriter writer ) {
			if( writer == null ) {
				throw new ArgumentNullException( "writer" );
			}

			// <printCreateAttr>

			writer.WriteStartElement( SchemaID.LocalName , SchemaID.NamespaceURI );

			// @checkFormatLevels
			if( this.Contains( "CheckFormatLevels" ) ) {
				// Attributes are written only for keys that are present, so unset options stay
				// absent and ReadXml leaves them unset on the way back in.
				writer.WriteAttributeString( "checkFormatLevels" , XmlConvert.ToString( this.CheckFormatLevels ) );
			}

			// @waitForFile
			if( this.Contains( "WaitForFile" ) ) {
				// The invariant culture keeps the number free of locale-specific formatting, so
				// ReadXml's XmlConvert.ToInt32 can parse it.
				writer.WriteAttributeString( "waitForFile" , this.WaitForFile.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
			}

			// @docName
			if( this.Contains( "DocumentName" ) ) {
				writer.WriteAttributeString( "docName" , this.DocumentName );
			}

			// @prompt
			if( this.Contains( "Prompt" ) ) {
				writer.WriteAttributeString( "prompt" , XmlConvert.ToString( this.Prompt ) );
			}

			// @processMacros
			if( this.Contains( "ProcessMacros" ) ) {
				writer.WriteAttributeString( "processMacros" , XmlConvert.ToString( this.ProcessMacros ) );
			}

			// <printDevAttr>
			if( this.Contains( "DevAttr" ) ) {
				// The nested element is written inside printCreateAttr and after all of its
				// attributes. Attributes cannot follow child content.
				this.DevAttr.WriteXml( writer );
			}

			// </printCreateAttr>
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads in the contents of the specified <paramref name="reader"/> as XML.
		/// </summary>
		/// <param name="reader">The <see cref="XmlReader"/> from which the contents of the <see cref="PrintCreateAttr"/> should be read.</param>
		/// <exception cref="ArgumentNullException">When the specified <see cref="XmlReader"/> is <see langword="null"/>.</exception>
		/// <exception cref="Exception">When the XML principal in the specified <paramref name="reader"/> does not conform to the schema.</exception>
		[SuppressMessage( "Microsoft.Performance" , "CA1804:RemoveUnusedLocals" )]
		public void ReadXml( XmlReader reader ) {
			if( reader == null ) {
				throw new ArgumentNullException( "reader" );
			}

			// MoveToContent puts the reader on the element itself so that GetAttribute can read
			// its attributes.
			reader.MoveToContent();

			// @checkFormatLevels
			string str = reader.GetAttribute( "checkFormatLevels" );
			// Each value passes through its property setter, so an out-of-range or malformed value
			// throws partway through. Properties assigned before that point keep their new values.
			if( ( str != null ) ) {
				this.CheckFormatLevels = System.Xml.XmlConvert.ToBoolean( str );
			}

			// @waitForFile
			str = reader.GetAttribute( "waitForFile" );
			if( ( str != null ) ) {
				this.WaitForFile = XmlConvert.ToInt32( str );
			}

			// @docName
			str = reader.GetAttribute( "docName" );
			if( ( str != null ) ) {
				this.DocumentName = str;
			}

			// @prompt
			str = reader.GetAttribute( "prompt" );
			if( ( str != null ) ) {
				this.Prompt = System.Xml.XmlConvert.ToBoolean( str );
			}

			// @processMacros
			str = reader.GetAttribute( "processMacros" );
			if( ( str != null ) ) {
				this.ProcessMacros = System.Xml.XmlConvert.ToBoolean( str );
			}

			// <printCreateAttr>

			bool isEmpty = reader.IsEmptyElement;
			reader.ReadStartElement( SchemaID.LocalName , SchemaID.NamespaceURI );

			// <printDevAttr>
			if( ( reader.IsStartElement( "printDevAttr" , "http://schema.cyrivo.com/DataGate/PrintCreateAttr" ) ) ) {
				PrintDevAttr pda = this.NewEmptyDevAttr();
				pda.ReadXml( reader );
				// The device attributes are assigned only after a complete read, so a failed
				// nested read leaves DevAttr unchanged.
				this.DevAttr = pda;
			}
			if( !isEmpty ) {
				// This consumes the closing printCreateAttr tag. PrintDevAttr.ReadXml has already
				// read the whole child element.
				reader.ReadEndElement();
			}
		}

		#endregion Serialization
	}
}
