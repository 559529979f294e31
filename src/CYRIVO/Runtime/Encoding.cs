/*
 * Converts between EBCDIC bytes and .NET strings for an IBM code page. The constructor first asks
 * the external converter factories for one that supports the code page. If none does, it builds a
 * System.Text.Encoding from the code page mappers, then from a Windows code page lookup, and
 * finally from an "IBM" name. Each conversion method uses MSEncoding when it is set and otherwise
 * delegates to Converter.
 */
using System;
using System.Text;

namespace CYRIVO.Runtime {
	public class Encoding : IConverter {

		/// <summary>
		/// Internal .Net Encoding
		/// </summary>
		private System.Text.Encoding MSEncoding;
		private IConverter Converter;

		public Encoding(int codePage) {
			// When an external converter is found, MSEncoding stays null, and the conversion
			// methods rely on that to choose Converter.
			if (!TryFindExternalConverter(codePage, out Converter)) {
				int msCodePage = 0;
				bool found = false;
				foreach (ICodePageConverter mapper in CodePageMapper.GetMappers()) {
					// The assignment in the condition records success, so the first mapper that
					// answers wins.
					if (found = mapper.MSCodePageFromIBMCodePage(codePage, out msCodePage))
						break;
				}

				// Obtain Encoding
				try {

					if (found)
						MSEncoding = System.Text.Encoding.GetEncoding(msCodePage);
					else {
						int winCP = CYRIVO.DataGate.Client.CodePage.IbmCodepageToWinCodepage(codePage);
						MSEncoding = System.Text.Encoding.GetEncoding(winCP);
					}
				}
				catch (Exception e) {
					if (e is ArgumentException || e is NotSupportedException) {
						// For example, code page 37 gives the name "IBM037".
						MSEncoding = System.Text.Encoding.GetEncoding("IBM" + codePage.ToString("D3"));
					}
					else
						throw;
				}
			}
		}

		private Boolean TryFindExternalConverter(Int32 ccsid, out IConverter converter) {
			// The first factory that supports the ccsid wins.
			foreach (IConverterFactory factory in ExternalConverter.GetConverterFactories()) {
				if (factory.SupportsCcsid(ccsid)) {
					converter = factory.GetConverter(ccsid);
					return true;
				}
			}

			// we did not fine the requested converter
			converter = null;
			return false;
		}

		public string EbcdicToUnicode(byte[] source) {
			if (MSEncoding == null)
				return Converter.EbcdicToUnicode(source);
			else
				return MSEncoding.GetString(source);
		}

		public string EbcdicToUnicode(byte[] source, int offset, int len) {
			if (MSEncoding == null)
				return Converter.EbcdicToUnicode(source, offset, len);
			else
				return MSEncoding.GetString(source, offset, len);
		}

		/// <summary>
		/// The caller's bytes array must have room from byteIndex onward.
		/// </summary>
		public void UnicodeToEbcdic(string source, int charIndex, int charCount, byte[] bytes, int byteIndex) {
			if (MSEncoding != null)
				MSEncoding.GetBytes(source, charIndex, charCount, bytes, byteIndex);
			else
				Converter.UnicodeToEbcdic(source, charIndex, charCount, bytes, byteIndex);
		}

		public byte[] UnicodeToEbcdic(string source) {
			if (MSEncoding == null)
				return Converter.UnicodeToEbcdic(source);
			else
				return MSEncoding.GetBytes(source);
		}
	}
}
