/*
 * Exposes one link's peer conversion settings, peer protocol level, canceler and raw byte
 * transfer, plus whether it has been disposed.
 */
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	interface IDataLinkPropsProvider {
		IDataLinkProps DataLink { get; }
	}

	interface IDataLinkProps : ICancelerProvider {
		DecNumZPRep PeerZPRep { get; }
		CharTranslator Translator { get; }
		ByteOrderer ByteOrderer { get; }
		ProtoLevel PeerVersion { get; }

		bool FormatMarshallingLevelOK( ProtoLevel compiledPeerLevel );
		/// <summary>
		/// Byte ranges here are given as a buffer, a start offset and a length.
		/// </summary>
		void GetBytes( byte[] b, int offset, int len );
		void PutBytes( byte[] b, int offset, int len );
		bool IsDisposed { get; }
	}
}
