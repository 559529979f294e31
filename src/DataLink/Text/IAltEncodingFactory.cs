/*
 * Looks up an alternate encoding by name and lists the encodings on offer.
 */
using System.Collections.Generic;

namespace CYRIVO.DataGate.DataLink.Text
{
	public interface IAltEncodingFactory
	{
		AltEncoding GetEncoding(string name);
		System.Collections.Generic.IEnumerable<AltEncodingInfo> Encodings { get; }
	}
}
