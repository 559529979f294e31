/*
 * Holds the options for opening a print file as named entries in the FileOpenAttr indexer. Each
 * property casts its stored value to its own type.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace CYRIVO.DataGate.Providers
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Serializable]
	public class PrintFileOpenAttr : FileOpenAttr
	{
		/// <summary>
		/// Keys that are shared as constants, internal so other code in the assembly can reach the
		/// same entries, while the other properties use literal keys.
		/// </summary>
		internal const string FormType_Key = "FormType";
		internal const string SaveAfter_Key = "SaveAfter";
		internal const string UserData_Key = "UserData";

		public PrintFileOpenAttr() : base()
		{
		}
		public string DocumentName
		{
			get { return (string)this["DocumentName"]; }
			set { this["DocumentName"] = value; }
		}
		public string FormType
		{
			get { return (string)this[FormType_Key]; }
			set { this[FormType_Key] = value; }
		}
		public string PrintToFileName
		{
			get { return (string)this["PrintToFileName"]; }
			set { this["PrintToFileName"] = value; }
		}
		public bool Prompt
		{
			get { return (bool)this["Prompt"]; }
			set { this["Prompt"] = value; }
		}
		public bool ProcessMacros
		{
			get { return (bool)this["ProcessMacros"]; }
			set { this["ProcessMacros"] = value; }
		}
		public bool SaveAfter
		{
			get { return (bool)this[SaveAfter_Key]; }
			set { this[SaveAfter_Key] = value; }
		}
		public string UserData
		{
			get { return (string)this[UserData_Key]; }
			set { this[UserData_Key] = value; }
		}
		public PrintDevAttr DevAttr
		{
			get { return (PrintDevAttr)this["DevAttr"]; }
			set { this["DevAttr"] = value; }
		}

		/// <summary>
		/// All state lives in the base class entries, so deserialization is left entirely to the
		/// base constructor.
		/// </summary>
		protected PrintFileOpenAttr(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext)
			: base(serializationInfo, streamingContext)
		{
		}
	}
}
