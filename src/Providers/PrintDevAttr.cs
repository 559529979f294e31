using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.Serialization;
using System.Xml;
using System.Diagnostics.CodeAnalysis;

using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.Providers
{
	/// <summary>
	/// Represents a serializable collection of key/value pairs that are common to all providers that implement <see cref="CYRIVO.DataGate.Common.IGui.PrintCreate"/>.
	/// </summary>
	[Serializable]
	public class PrintDevAttr : Hashtable
	{
		/// <summary>
		/// ElementName and NamespaceURI must match what WriteXml emits and what
		/// PrintCreateAttr.ReadXml checks for.
		/// </summary>
		internal const string ElementName = "printDevAttr";
		internal const string NamespaceURI = "http://schema.cyrivo.com/DataGate/PrintCreateAttr";

		/// <summary>
		/// Each of these holds the string form of a PrintDeviceAttrGiven member. They are filled on
		/// first use by GetKey.
		/// </summary>
		static string s_printerNameKey;
		static string s_orientationKey;
		static string s_paperSizeKey;
		static string s_paperLengthKey;
		static string s_paperWidthKey;
		static string s_scaleKey;
		static string s_copiesKey;
		static string s_defaultSourceKey;
		static string s_printQualityKey;
		static string s_colorKey;
		static string s_duplexKey;
		static string s_yResolutionKey;
		static string s_tTOptionKey;
		static string s_formNameKey;
		static string s_collateKey;
		static string s_leftMarginKey;
		static string s_topMarginKey;

		/// <summary>
		/// GetKey turns the enum member into its name string once and reuses that string
		/// afterwards. Two threads may both fill the cache at once, but they store the same string.
		/// </summary>
		static string GetKey( ref string keyCache , PrintDeviceAttrGiven attr ) {
			if( keyCache == null ) {
				keyCache = attr.ToString();
			}
			return keyCache;
		}

		/// <summary>
		/// Gets the printer name key (PrintDeviceAttrGiven.PrinterName). <b>Cannot</b> be <see langword="null"/>.
		/// </summary>
		protected static string PrinterNameKey {
			get {
				return GetKey( ref s_printerNameKey , PrintDeviceAttrGiven.PrinterName );
			}
		}

		/// <summary>
		/// Gets the paper orientation key (PrintDeviceAttrGiven.Orientation).
		/// </summary>
		protected static string OrientationKey {
			get {
				return GetKey( ref s_orientationKey , PrintDeviceAttrGiven.Orientation );
			}
		}

		/// <summary>
		/// Gets the paper size key (PrintDeviceAttrGiven.PaperSize).
		/// </summary>
		protected static string PaperSizeKey {
			get {
				return GetKey( ref s_paperSizeKey , PrintDeviceAttrGiven.PaperSize );
			}
		}

		/// <summary>
		/// Gets the paper length key (PrintDeviceAttrGiven.PaperLength).
		/// </summary>
		protected static string PaperLengthKey {
			get {
				return GetKey( ref s_paperLengthKey , PrintDeviceAttrGiven.PaperLength );
			}
		}

		/// <summary>
		/// Gets the paper width key (PrintDeviceAttrGiven.PaperWidth).
		/// </summary>
		protected static string PaperWidthKey {
			get {
				return GetKey( ref s_paperWidthKey , PrintDeviceAttrGiven.PaperWidth );
			}
		}

		/// <summary>
		/// Gets the scale key (PrintDeviceAttrGiven.Scale).
		/// </summary>
		protected static string ScaleKey {
			get {
				return GetKey( ref s_scaleKey , PrintDeviceAttrGiven.Scale );
			}
		}

		/// <summary>
		/// Gets the copies key (PrintDeviceAttrGiven.Copies).
		/// </summary>
		protected static string CopiesKey {
			get {
				return GetKey( ref s_copiesKey , PrintDeviceAttrGiven.Copies );
			}
		}

		/// <summary>
		/// Gets the default paper source key (PrintDeviceAttrGiven.DefaultSource).
		/// </summary>
		protected static string DefaultSourceKey {
			get {
				return GetKey( ref s_defaultSourceKey , PrintDeviceAttrGiven.DefaultSource );
			}
		}

		/// <summary>
		/// Gets the print quality key (PrintDeviceAttrGiven.PrintQuality).
		/// </summary>
		protected static string PrintQualityKey {
			get {
				return GetKey( ref s_printQualityKey , PrintDeviceAttrGiven.PrintQuality );
			}
		}

		/// <summary>
		/// Gets the color key (PrintDeviceAttrGiven.Color).
		/// </summary>
		protected static string ColorKey {
			get {
				return GetKey( ref s_colorKey , PrintDeviceAttrGiven.Color );
			}
		}

		/// <summary>
		/// Gets the duplex key (PrintDeviceAttrGiven.Duplex).
		/// </summary>
		protected static string DuplexKey {
			get {
				return GetKey( ref s_duplexKey , PrintDeviceAttrGiven.Duplex );
			}
		}

		/// <summary>
		/// Gets the y-resolution key (PrintDeviceAttrGiven.YResolution).
		/// </summary>
		protected static string YResolutionKey {
			get {
				return GetKey( ref s_yResolutionKey , PrintDeviceAttrGiven.YResolution );
			}
		}

		/// <summary>
		/// Gets the true type option key (PrintDeviceAttrGiven.TTOption).
		/// </summary>
		protected static string TTOptionKey {
			get {
				return GetKey( ref s_tTOptionKey , PrintDeviceAttrGiven.TTOption );
			}
		}

		/// <summary>
		/// Gets the form name key (PrintDeviceAttrGiven.FormName).
		/// </summary>
		protected static string FormNameKey {
			get {
				return GetKey( ref s_formNameKey , PrintDeviceAttrGiven.FormName );
			}
		}

		/// <summary>
		/// Gets the collate key (PrintDeviceAttrGiven.Collate).
		/// </summary>
		protected static string CollateKey {
			get {
				return GetKey( ref s_collateKey , PrintDeviceAttrGiven.Collate );
			}
		}

		/// <summary>
		/// Gets the left margin key (PrintDeviceAttrGiven.LeftMargin).
		/// </summary>
		protected static string LeftMarginKey {
			get {
				return GetKey( ref s_leftMarginKey , PrintDeviceAttrGiven.LeftMargin );
			}
		}

		/// <summary>
		/// Gets the top margin key (PrintDeviceAttrGiven.TopMargin).
		/// </summary>
		protected static string TopMarginKey {
			get {
				return GetKey( ref s_topMarginKey , PrintDeviceAttrGiven.TopMargin );
			}
		}

		/// <summary>
		/// Creates a new, empty instance of <see cref="PrintDevAttr"/>.
		/// </summary>
		public PrintDevAttr() {
		}

		/// <summary>
		/// Creates a new instance of <see cref="PrintDevAttr"/> from serialized data.
		/// </summary>
		protected PrintDevAttr( SerializationInfo info , StreamingContext context )
			: base( info , context ) {
		}

		/// <summary>
		/// Gets the printer name or sets the printer name.
		/// </summary>
		/// <exception cref="dgException">Attempted to set <see langword="null"/>.</exception>
		public string PrinterName {
			get {
				// Like every getter here, this throws if the key was never set, because unboxing
				// the missing null value fails. Check Contains with the matching key first.
				return (String)this[ PrinterNameKey ];
			}
			set {
				// A null value throws before anything is stored, so an existing name stays
				// unchanged.
				this[ PrinterNameKey ] = value ?? throw new dgException( dgErrorNumber.dgEINVARG );
			}
		}

		/// <summary>
		/// Gets the paper orientation.
		/// </summary>
		public PaperOrientation Orientation {
			get {
				return (PaperOrientation)this[ OrientationKey ];
			}
			set {
				// Any PaperOrientation value is stored as given, with no range check.
				this[ OrientationKey ] = value;
			}
		}

		/// <summary>
		/// Gets the paper size.
		/// </summary>
		public PaperKind Size {
			get {
				return (PaperKind)this[ PaperSizeKey ];
			}
			set {
				// Any PaperKind value is stored as given, with no range check.
				this[ PaperSizeKey ] = value;
			}
		}

		/// <summary>
		/// Gets the paper length (if <see cref="Size"/> is <see cref="PaperKind.Custom"/>, min = 0, max = 65535, in 1/10 of an inch).
		/// </summary>
		/// <exception cref="dgException">
		/// Attempted to set and the value being set exceeds the inclusive bounds 0-65535.
		/// </exception>
		public int Length {
			get {
				return (Int32)this[ PaperLengthKey ];
			}
			set {
				// The value must lie in the inclusive range 0 to 65535. This holds whatever Size
				// is set to.
				if( value < 0 || 65535 < value ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ PaperLengthKey ] = value;
			}
		}

		/// <summary>
		/// Gets the paper width (if <see cref="Size"/> is <see cref="PaperKind.Custom"/>, min = 0, max = 65535, in 1/10 of an inch).
		/// </summary>
		/// <exception cref="dgException">
		/// Attempted to set and the value being set exceeds the inclusive bounds 0-65535.
		/// </exception>
		public int Width {
			get {
				return (Int32)this[ PaperWidthKey ];
			}
			set {
				// The value must lie in the inclusive range 0 to 65535. This holds whatever Size
				// is set to.
				if( value < 0 || 65535 < value ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ PaperWidthKey ] = value;
			}
		}

		/// <summary>
		/// Gets the scale factor to use when printing or sets the scale factor to use when printing.
		/// </summary>
		/// <exception cref="dgException">
		/// Attempted to set and the value being set exceeds the inclusive bounds Int16.MinValue-Int16.MaxValue.
		/// </exception>
		public int Scale {
			get {
				return (Int32)this[ ScaleKey ];
			}
			set {
				// The value must fit in Int16, from -32768 to 32767 inclusive. For example, 40000
				// throws.
				if( value < Int16.MinValue || Int16.MaxValue < value ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ ScaleKey ] = value;
			}
		}

		/// <summary>
		/// Gets the number of copies or sets the number of copies to print.
		/// </summary>
		/// <exception cref="dgException">
		/// Attempted to set and the value being set exceeds the inclusive bounds Int16.MinValue-Int16.MaxValue.
		/// </exception>
		public int Copies {
			get {
				return (Int32)this[ CopiesKey ];
			}
			set {
				// Only the Int16 range is enforced, so zero and negative counts are accepted here.
				if( value < Int16.MinValue || Int16.MaxValue < value ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ CopiesKey ] = value;
			}
		}

		/// <summary>
		/// Gets the default source for the paper or sets the default source for the paper.
		/// </summary>
		public PaperSourceKind DefaultSource {
			get {
				return (PaperSourceKind)this[ DefaultSourceKey ];
			}
			set {
				// Any PaperSourceKind value is stored as given, with no range check.
				this[ DefaultSourceKey ] = value;
			}
		}

		/// <summary>
		/// Gets the print quality or sets the print quality.
		/// </summary>
		public PrinterResolutionKind Quality {
			get {
				return (PrinterResolutionKind)this[ PrintQualityKey ];
			}
			set {
				// Any PrinterResolutionKind value is stored as given, with no range check.
				this[ PrintQualityKey ] = value;
			}
		}

		/// <summary>
		/// Gets whether or not to print in color or sets whether or not to print in color.
		/// </summary>
		public bool Color {
			get {
				return (Boolean)this[ ColorKey ];
			}
			set {
				this[ ColorKey ] = value;
			}
		}

		/// <summary>
		/// Gets whether or not to print on both sides of the paper or sets whether or not to print on both sides of the paper.
		/// </summary>
		public Duplex Duplex {
			get {
				return (Duplex)this[ DuplexKey ];
			}
			set {
				// Any Duplex value is stored as given, with no range check.
				this[ DuplexKey ] = value;
			}
		}

		/// <summary>
		/// Gets the y-resolution (0 to 32000, -1 if none specified) or sets the y-resolution (0 to 32000, -1 if none specified).
		/// </summary>
		/// <exception cref="dgException">
		/// Attempted to set and the value being set exceeds the inclusive bounds Int16.MinValue-Int16.MaxValue.
		/// </exception>
		public int YResolution {
			get {
				return (Int32)this[ YResolutionKey ];
			}
			set {
				// The setter enforces only the Int16 range, not the 0 to 32000 or -1 described in
				// the summary. For example, 32500 is accepted.
				if( value < Int16.MinValue || Int16.MaxValue < value ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ YResolutionKey ] = value;
			}
		}

		/// <summary>
		/// Gets the TrueType print option or sets the TrueType option.
		/// </summary>
		public PrintTrueType TTOption {
			get {
				return (PrintTrueType)this[ TTOptionKey ];
			}
			set {
				// Any PrintTrueType value is stored as given, with no range check.
				this[ TTOptionKey ] = value;
			}
		}

		/// <summary>
		/// Gets whether or not to collate when printing multiple copies or sets whether or not to collate when printing multiple copies.
		/// </summary>
		public bool Collate {
			get {
				return (Boolean)this[ CollateKey ];
			}
			set {
				this[ CollateKey ] = value;
			}
		}

		/// <summary>
		/// Gets the Windows form name or sets the Windows form name.
		/// </summary>
		/// <remarks>
		/// Form type or form name on which to print. Can be blank. Cannot be longer than 32 characters.
		/// </remarks>
		/// <exception cref="dgException">
		/// Attempted to set a value that is <see langword="null"/> or longer than 32 characters.
		/// </exception>
		public string FormName {
			get {
				return (String)this[ FormNameKey ];
			}
			set {
				// An empty string is allowed, matching the remarks. Only null and lengths of 33 or
				// more are rejected.
				if( value == null || value.Length > 32 ) {
					throw new dgException( dgErrorNumber.dgEINVARG );
				}
				this[ FormNameKey ] = value;
			}
		}

		/// <summary>
		/// Gets the left margin or sets the left margin.
		/// </summary>
		public int LeftMargin {
			get {
				return (Int32)this[ LeftMarginKey ];
			}
			set {
				// No range check is made on this value.
				this[ LeftMarginKey ] = value;
			}
		}

		/// <summary>
		/// Gets the top margin or sets the top margin.
		/// </summary>
		public int TopMargin {
			get {
				return (Int32)this[ TopMarginKey ];
			}
			set {
				// No range check is made on this value.
				this[ TopMarginKey ] = value;
			}
		}

		/// <summary>
		/// Reads in the contents of the specified <paramref name="reader"/> as XML.
		/// </summary>
		/// <param name="reader">The <see cref="XmlReader"/> from which the <see cref="PrintDevAttr"/> is read.</param>
		/// <exception cref="ArgumentNullException">When the specified <see cref="XmlReader"/> is <see langword="null"/>.</exception>
		/// <exception cref="dgException">When the XML principal in the specified <paramref name="reader"/> does not conform to the schema.</exception>
		[SuppressMessage( "Microsoft.Performance" , "CA1804:RemoveUnusedLocals" )]
		public void ReadXml( XmlReader reader ) {
			if( reader == null ) {
				throw new ArgumentNullException( "reader" );
			}

			// MoveToContent positions the reader on the printDevAttr element so that GetAttribute
			// can read its attributes.
			reader.MoveToContent();

			string str = reader.GetAttribute( "printerName" );
			if( str != null ) {
				// Values pass through the property setters, so an invalid attribute throws and
				// leaves earlier properties already assigned.
				this.PrinterName = str;
			}
			str = reader.GetAttribute( "paperOrientation" );
			if( str != null ) {
				// Enum attributes hold their integer value. That value is cast without checking
				// that it names a defined member.
				this.Orientation = (PaperOrientation)XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "paperSize" );
			if( str != null ) {
				this.Size = (PaperKind)XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "paperLength" );
			if( str != null ) {
				// A value outside 0 to 65535 throws from the setter, and text that is not a number
				// throws from XmlConvert.
				this.Length = XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "paperWidth" );
			if( str != null ) {
				this.Width = XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "scale" );
			if( str != null ) {
				this.Scale = XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "copies" );
			if( str != null ) {
				this.Copies = XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "defaultSource" );
			if( str != null ) {
				this.DefaultSource = (PaperSourceKind)XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "printQuality" );
			if( str != null ) {
				this.Quality = (PrinterResolutionKind)XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "color" );
			if( str != null ) {
				this.Color = System.Xml.XmlConvert.ToBoolean( str );
			}
			str = reader.GetAttribute( "printDuplex" );
			if( str != null ) {
				this.Duplex = (Duplex)XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "yResolution" );
			if( str != null ) {
				this.YResolution = XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "printTT" );
			if( str != null ) {
				this.TTOption = (PrintTrueType)XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "collate" );
			if( str != null ) {
				this.Collate = System.Xml.XmlConvert.ToBoolean( str );
			}
			str = reader.GetAttribute( "formName" );
			if( str != null ) {
				this.FormName = str;
			}
			str = reader.GetAttribute( "leftMargin" );
			if( str != null ) {
				this.LeftMargin = XmlConvert.ToInt32( str );
			}
			str = reader.GetAttribute( "topMargin" );
			if( str != null ) {
				this.TopMargin = XmlConvert.ToInt32( str );
			}
			// Attributes have to be read before this call, because it moves the reader past the
			// start tag. A non-empty element's end tag is read here too.
			bool isEmpty = reader.IsEmptyElement;
			reader.ReadStartElement( PrintDevAttr.ElementName , PrintDevAttr.NamespaceURI );
			if( !isEmpty ) {
				reader.ReadEndElement();
			}
		}

		/// <summary>
		/// Writes out the contents of this instance as XML to the specified <paramref name="writer"/>.
		/// </summary>
		/// <param name="writer">The <see cref="XmlWriter"/> to which the contents of the <see cref="PrintDevAttr"/> are written.</param>
		/// <exception cref="ArgumentNullException">When the specified <see cref="XmlWriter"/> is <see langword="null"/>.</exception>
		public void WriteXml( XmlWriter writer ) {
			if( writer == null ) {
				throw new ArgumentNullException( "writer" );
			}

			// All attributes follow this start tag and come before WriteEndElement. Attribute
			// names must match those that ReadXml looks up.
			writer.WriteStartElement( PrintDevAttr.ElementName , PrintDevAttr.NamespaceURI );

			// @printerName
			if( this.Contains( PrintDevAttr.PrinterNameKey ) ) {
				// Each attribute is written only when its key is present. This also avoids the
				// getter's failed unboxing of a missing value.
				writer.WriteAttributeString( "printerName" , this.PrinterName );
			}

			// @paperOrientation
			if( this.Contains( PrintDevAttr.OrientationKey ) ) {
				// Enums are written as their integer values, so ReadXml can cast them back.
				writer.WriteAttributeString( "paperOrientation" , XmlConvert.ToString( (Int32)this.Orientation ) );
			}

			// @paperSize
			if( this.Contains( PrintDevAttr.PaperSizeKey ) ) {
				writer.WriteAttributeString( "paperSize" , XmlConvert.ToString( (Int32)this.Size ) );
			}

			// @paperLength
			if( this.Contains( PrintDevAttr.PaperLengthKey ) ) {
				writer.WriteAttributeString( "paperLength" , XmlConvert.ToString( this.Length ) );
			}

			// @paperWidth
			if( this.Contains( PrintDevAttr.PaperWidthKey ) ) {
				writer.WriteAttributeString( "paperWidth" , XmlConvert.ToString( this.Width ) );
			}

			// @scale
			if( this.Contains( PrintDevAttr.ScaleKey ) ) {
				writer.WriteAttributeString( "scale" , XmlConvert.ToString( this.Scale ) );
			}

			// @copies
			if( this.Contains( PrintDevAttr.CopiesKey ) ) {
				writer.WriteAttributeString( "copies" , XmlConvert.ToString( this.Copies ) );
			}

			// @defaultSource
			if( this.Contains( PrintDevAttr.DefaultSourceKey ) ) {
				writer.WriteAttributeString( "defaultSource" , XmlConvert.ToString( (Int32)this.DefaultSource ) );
			}

			// @printQuality
			if( this.Contains( PrintDevAttr.PrintQualityKey ) ) {
				writer.WriteAttributeString( "printQuality" , XmlConvert.ToString( (Int32)this.Quality ) );
			}

			// @color
			if( this.Contains( PrintDevAttr.ColorKey ) ) {
				writer.WriteAttributeString( "color" , XmlConvert.ToString( this.Color ) );
			}

			// @printDuplex
			if( this.Contains( PrintDevAttr.DuplexKey ) ) {
				writer.WriteAttributeString( "printDuplex" , XmlConvert.ToString( (Int32)this.Duplex ) );
			}

			// @yResolution
			if( this.Contains( PrintDevAttr.YResolutionKey ) ) {
				writer.WriteAttributeString( "yResolution" , XmlConvert.ToString( this.YResolution ) );
			}

			// @printTT
			if( this.Contains( PrintDevAttr.TTOptionKey ) ) {
				writer.WriteAttributeString( "printTT" , XmlConvert.ToString( (Int32)this.TTOption ) );
			}

			// @collate
			if( this.Contains( PrintDevAttr.CollateKey ) ) {
				writer.WriteAttributeString( "collate" , XmlConvert.ToString( this.Collate ) );
			}

			// @formName
			if( this.Contains( PrintDevAttr.FormNameKey ) ) {
				writer.WriteAttributeString( "formName" , this.FormName );
			}

			// @leftMargin
			if( this.Contains( PrintDevAttr.LeftMarginKey ) ) {
				writer.WriteAttributeString( "leftMargin" , XmlConvert.ToString( this.LeftMargin ) );
			}

			// @topMargin
			if( this.Contains( PrintDevAttr.TopMarginKey ) ) {
				writer.WriteAttributeString( "topMargin" , XmlConvert.ToString( this.TopMargin ) );
			}

			writer.WriteEndElement();
		}
	}
}
