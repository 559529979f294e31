/*
 * The DataGate exception: an error number (dgErrorNumber), the system error and error class the
 * server reports with it, and a detail text (a field, database or constant name). When no message
 * is given, Message is the Resources string named after the error number, passed through
 * FormatMessage so derived exceptions can fill in placeholders.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

namespace CYRIVO.DataGate.Common
{
	/// <summary>
	/// Exception raised for DataGate errors, from the server or from the client.
	/// </summary>
	[Serializable]
	public class dgException : Exception
	{
		private const string ErrorKey = "Error";
		private const string SystemErrorKey = "SystemError";
		private const string ErrorClassKey = "ErrorClass";
		private const string TextKey = "Text";
		private const string MessageKey = "dgMessage";

		private readonly string m_message;

		public dgException() : this(dgErrorNumber.dgEUNKNOWN) { }

		public dgException(string message) : this(message, null) { }

		public dgException(string message, Exception innerException)
			: this(dgErrorNumber.dgEUNKNOWN, 0, dgErrorClass.dgEC_Unknown, message, null, innerException) { }

		public dgException(dgErrorNumber error) : this(error, (Exception)null) { }

		public dgException(dgErrorNumber error, Exception innerException)
			: this(error, 0, dgErrorClass.dgEC_Unknown, null, null, innerException) { }

		public dgException(dgErrorNumber error, int systemError, dgErrorClass errorClass, string message, string text)
			: this(error, systemError, errorClass, message, text, null) { }

		public dgException(dgErrorNumber error, int systemError, dgErrorClass errorClass, string message, string text, Exception innerException)
			: base(message, innerException)
		{
			Error = error;
			SystemError = systemError;
			ErrorClass = errorClass;
			m_message = message;
			Text = text;
		}

		protected dgException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			Error = (dgErrorNumber)info.GetInt32(ErrorKey);
			SystemError = info.GetInt32(SystemErrorKey);
			ErrorClass = (dgErrorClass)info.GetInt32(ErrorClassKey);
			Text = info.GetString(TextKey);
			m_message = info.GetString(MessageKey);
		}

		/// <summary>
		/// The DataGate error number.
		/// </summary>
		public dgErrorNumber Error { get; set; }

		/// <summary>
		/// The system (device) error the server reported with the error, 0 if none.
		/// </summary>
		public int SystemError { get; }

		/// <summary>
		/// The class of the error.
		/// </summary>
		public dgErrorClass ErrorClass { get; }

		/// <summary>
		/// Detail supplied with the error, such as a field name, database name or constant.
		/// </summary>
		public string Text { get; }

		/// <summary>
		/// The given message, else the string named after the error number.
		/// </summary>
		public override string Message
		{
			get
			{
				if (m_message != null)
					return m_message;
				string msg = CYRIVO.DataGate.Client.Properties.Resources.ResourceManager.GetString(Error.ToString(), CYRIVO.DataGate.Client.Properties.Resources.Culture);
				if (msg == null)
					return base.Message;
				return FormatMessage(CultureInfo.CurrentCulture, msg);
			}
		}

		/// <summary>
		/// Lets a derived exception fill in the placeholders of the resource message.
		/// </summary>
		protected virtual string FormatMessage(IFormatProvider provider, string msg)
		{
			return msg;
		}

		/// <summary>
		/// The message with the detail text, error number, class, system error and the inner
		/// exception's message, for logs.
		/// </summary>
		public string GetVerboseText()
		{
			StringBuilder sb = new StringBuilder(Message);
			if (!string.IsNullOrEmpty(Text))
				sb.Append(" (").Append(Text).Append(')');
			sb.AppendFormat(CultureInfo.InvariantCulture, " [{0} ({1}), {2}, {3}]", Error, (int)Error, ErrorClass, SystemError);
			if (InnerException != null)
				sb.Append(' ').Append(InnerException.Message);
			return sb.ToString();
		}

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(ErrorKey, (int)Error);
			info.AddValue(SystemErrorKey, SystemError);
			info.AddValue(ErrorClassKey, (int)ErrorClass);
			info.AddValue(TextKey, Text);
			info.AddValue(MessageKey, m_message);
		}
	}
}
