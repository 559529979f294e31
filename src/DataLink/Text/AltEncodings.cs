using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink.Text {
	/// <summary>
	/// Abstract base class of three types that perform encoding/decoding (now with the option for user defined transforms)
	/// </summary>
	public abstract class AltDecoder : Decoder {
		/// <summary>
		/// This property contains the user's ITransformProperties. 
		/// For example, they could contain a password for the user's specific encoding/decoding.
		/// </summary>

		#region "Constructors"
		protected AltDecoder() {
			// Null until GetAltDecoder assigns the properties chosen by the owning AltEncoding.
			this.TransformProperties = null;
		}
		#endregion
		#region "Properties"
		public virtual ITransformProperties TransformProperties { get; set; }
		#endregion
	}
	/// <summary>
	/// Abstract class of the 'current gen' Encoder
	/// </summary>
	public abstract class AltEncoder : Encoder {
		/// <summary>
		/// This property contains the user's ITransformProperties. 
		/// For example, they could contain a password for the user's specific encoding/decoding.
		/// </summary>
		#region "Constructors"
		protected AltEncoder() {
			// Null until GetAltEncoder assigns the properties chosen by the owning AltEncoding.
			this.TransformProperties = null;
		}
		#endregion
		#region "Properties"
		public virtual ITransformProperties TransformProperties { get; set; }
		#endregion
	}
	/// <summary>
	/// Abstract base class of AltEncoding types that are defined by the user of DataGate. Adds two additional 
	/// methods that must be overridden - GetDecoderImpl &amp; GetEncoderImpl. These methods return the specific user defined encodings.
	/// They are protected and are accessed via GetDecoder/GetEncoder.
	/// </summary>
	public abstract class AltEncoding : Encoding {
		/// <summary>
		/// Placeholder properties with no state: Clone returns the same instance and ToString
		/// returns an empty string.
		/// </summary>
		private class DefaultXFormProps : ITransformProperties, ICloneable {
			public object Clone() {
				return this;
			}

			public override string ToString() {
				return string.Empty;
			}
		}
		#region "Constructors"
		/// <summary>
		/// Default, using DefaultXFormProps for both the encoder and the decoder properties.
		/// </summary>
		public AltEncoding() : this(new DefaultXFormProps(), new DefaultXFormProps()) {
		}
		/// <summary>
		/// Either default may be null; GetEncoder and GetDecoder then hand null to the new coder.
		/// </summary>
		protected AltEncoding(ITransformProperties defaultEncoderProps, ITransformProperties defaultDecoderProps) {
			this.EncoderDefaultProps = defaultEncoderProps;
			this.DecoderDefaultProps = defaultDecoderProps;
		}
		#endregion
		#region "Methods"
		public virtual AltEncodingInfo GetAltEncodingInfo() {
			return new AltEncodingInfo(this);
		}
		protected abstract AltDecoder GetDecoderImpl();
		protected abstract AltEncoder GetEncoderImpl();
		#endregion
		#region "Properties"
		/// <summary>
		/// The default encoder properties.
		/// </summary>
		public ITransformProperties EncoderDefaultProps { get; set; }
		/// <summary>
		/// The default decoder properties.
		/// </summary>
		public ITransformProperties DecoderDefaultProps { get; set; }
		/// <summary>
		/// Creates a new AltEncoder specifying encProps as the transform properties.
		/// </summary>
		public AltEncoder GetAltEncoder(ITransformProperties encProps) {
			// A subclass may return null; the null is passed on to the caller rather than
			// replaced.
			AltEncoder enc = GetEncoderImpl();
			if (enc != null)
				enc.TransformProperties = encProps;
			return enc;
		}
		public AltDecoder GetAltDecoder(ITransformProperties decProps) {
			AltDecoder dec = GetDecoderImpl();
			if (dec != null)
				dec.TransformProperties = decProps;
			return dec;
		}
		public override Decoder GetDecoder() {		// Creates a new AltDecoder with DecoderDefaultProps as transform properties.
			return GetAltDecoder(DecoderDefaultProps);
		}
		/// <summary>
		/// Overriden from base System.Text.Encoder class. Creates a new AltEncoder specifying EncoderDefaultProps as the transform properties.
		/// </summary>
		public override Encoder GetEncoder() {	
			return GetAltEncoder(EncoderDefaultProps);
		}
		#endregion
		public static AltEncoding GetAltEncoding(string name) {
			return AltEncodingLoader.GetEncoding(name);
		}
		public static IEnumerable<AltEncodingInfo> AvailableEncodings {
			get {
				return AltEncodingLoader.Encodings;
			}
		}

		/// <summary>
		/// The base version stores nothing, so any non-null props give an empty dictionary;
		/// subclasses override this to persist real values.
		/// </summary>
		public virtual Dictionary<string, object> DictionaryFromITransformProps(ITransformProperties props) {
			if (props == null) return null;
			var dict = new Dictionary<string, object>();
			return dict;
		}
		public virtual ITransformProperties TransformPropertiesFromDictionary(Dictionary<string, object> dict) {
			if (dict == null) return null;
			// Any non-null dictionary, even one with entries, gives back fresh default properties.
			return new DefaultXFormProps();
		}
		public abstract ITransformProperties TransformPropertiesFromStream(BinaryReader br);
		public abstract void TransformPropertiesToStream(ITransformProperties t, BinaryWriter bw);
		public virtual bool Equal(ITransformProperties lhs, ITransformProperties rhs) {
			// Reference equality only, so two equal-valued property objects compare as different
			// unless a subclass overrides this.
			return object.ReferenceEquals(lhs, rhs);
		}
	}
	/// <summary>
	/// Contains all the information of a user's AltEncoding.
	/// </summary>
	public class AltEncodingInfo {
		#region "Fields"
		private readonly AltEncoding m_enc;
		#endregion
		#region "Constructors"
		// If m_enc is 'null', 'Name' will be used to look up and create new AltEncoding object
		protected AltEncodingInfo() { }
		public AltEncodingInfo(AltEncoding enc) {
			m_enc = enc;
		}
		#endregion
		#region "Methods"
		/// <summary>
		/// Returns the encoding associated with this 'AltEncodingInfo'.
		/// If the encoding is not yet instantiated, GetEncoding will create an instance using Name.
		/// May be 'null'
		/// </summary>
		public AltEncoding GetEncoding() {
			// The parameterless constructor leaves m_enc null, so a subclass taking that path must
			// override Name, or this lookup will throw.
			return m_enc ?? AltEncoding.GetAltEncoding(Name);
		}
		#endregion
		#region "Properties"
		public virtual string Name { get { return m_enc.WebName; } }
		public virtual string DisplayName { get { return m_enc.EncodingName; } }
		public virtual int CodePage { get { return m_enc.CodePage; } }
		#endregion
	}
	/// <summary>
	/// Creates the IAltEncodingFactory whose type name is given in the settings and
	/// resolves AltEncodings by name through it.
	/// </summary>
	internal class AltEncodingLoader {
		#region Constructors
		private enum LogMessages {
			GetEncodingException
		}
		#endregion

		#region Properties
		#endregion

		#region Static
		static IAltEncodingFactory s_provider;
		static readonly object s_sem = new object();

		/// <summary>
		/// Type.GetType with throwOnError true never returns null, so a missing type reaches the
		/// catch and becomes dgEbNOFACTORY rather than dgEbMISSFACT.
		/// </summary>
		static IAltEncodingFactory GetFactory(string typeName, bool bThrowDgException) {
			IAltEncodingFactory ret = null;
			try {
				Type t = Type.GetType(typeName, true);
				if (t == null) {
					if (bThrowDgException) throw new dgException(dgErrorNumber.dgEbMISSFACT);
					else return ret;
				}
				// The true argument allows a non-public parameterless constructor; a type that
				// does not implement IAltEncodingFactory gives null.
				ret = Activator.CreateInstance(t, true) as IAltEncodingFactory;
				if (ret == null & bThrowDgException) throw new dgException(dgErrorNumber.dgEbINVALIDFACT);
			} catch (Exception e) {
				// Every failure, including the dgExceptions thrown inside the try, is wrapped as
				// dgEbNOFACTORY.
				if (bThrowDgException) throw new dgException(dgErrorNumber.dgEbNOFACTORY, e);
			}
			return ret;
		}
		static IAltEncodingFactory GetFactory() {
			// Creation is serialized so the factory is built at most once per process after it
			// succeeds.
			lock (s_sem) {
				if (s_provider != null) return s_provider;
				string typeName = Client.Properties.AltEncodingProps.Default.EncodingFactoryImpl;
				typeName = typeName.Trim();
				bool bThrowDgException = true;
				// An empty setting leaves s_provider null, so every later call reads the setting
				// again and no encodings are available.
				if (string.IsNullOrEmpty(typeName)) return s_provider;
				return s_provider = GetFactory(typeName, bThrowDgException);
			}
		}

		public static AltEncoding GetEncoding(string encName) {
			IAltEncodingFactory fact = GetFactory();
			AltEncoding ret = null;
			if (fact != null)
				try {
					ret = fact.GetEncoding(encName);
				} catch (Exception) {
					throw;
				}
			return ret;
		}
		/// <summary>
		/// Returns an empty array rather than null when no factory is configured, so callers can
		/// always enumerate the result.
		/// </summary>
		public static IEnumerable<AltEncodingInfo> Encodings {
			get {
				IAltEncodingFactory fact = GetFactory();
				if (fact != null)
					return fact.Encodings;
				else
					return new AltEncodingInfo[] { };
			}
		}
		#endregion

	}
}
