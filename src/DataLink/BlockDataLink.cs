/*
 * Lets marshalling code that reads and writes through GetBytes and PutBytes move bytes straight
 * into or out of a record block's buffer. Peer version, zoned-decimal representation, translator,
 * byte orderer, cancellation token, format-level check and disposal state all come from the
 * wrapped link.
 */
using System;
using System.Threading;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink {
	//#########################################################################
	/// <summary>
	/// For multi-record based i/o, we have to proxy the DataLink class
	/// </summary>
	class BlockDataLink : IDataLinkProps, ICancelerProvider {
		/// <summary>
		/// Link whose settings are forwarded unchanged.
		/// </summary>
		private readonly IDataLinkProps m_cx;
		/// <summary>
		/// Block whose buffer is the source of GetBytes and the target of PutBytes.
		/// </summary>
		private readonly IRecordBlock m_recs;
		//--------------------------
		// Property and var setting
		//--------------------------
		public BlockDataLink(IRecordBlock recs, IDataLinkProps cx) { m_recs = recs; m_cx = cx; }
		//---------------
		public ProtoLevel PeerVersion { get { return m_cx.PeerVersion; } }
		public DecNumZPRep PeerZPRep { get { return m_cx.PeerZPRep; } }
		public CharTranslator Translator { get { return m_cx.Translator; } }
		public ByteOrderer ByteOrderer { get { return m_cx.ByteOrderer; } }
		public CancellationToken Canceler { get { return m_cx.Canceler; } }
		//-------------
		public bool FormatMarshallingLevelOK(ProtoLevel compiledPeerLevel) { return m_cx.FormatMarshallingLevelOK(compiledPeerLevel); }
		//--------------------
		// Read/Write Methods
		//--------------------
		public void GetBytes(byte[] b, int offset, int len)  {
			// Refuses to copy until the block reports it is readable.
			if (!m_recs.IsValidForRead) {
				throw new InvalidOperationException(Client.Properties.MiscMessages.BlockDataLink_UpreparedBuffer);
			}
			// Copies len bytes from the block's buffer, starting at its current read offset, into
			// b at offset. The offset is not advanced here, so moving on is up to the block.
			Array.Copy(m_recs.Bytes
				, m_recs.CurrentReadOffset
				, b
				, offset
				, len
				);
		}
		//---------------
		public void PutBytes(byte[] b, int offset, int len) {
			if (!m_recs.IsValidForWrite) {
				throw new InvalidOperationException(Client.Properties.MiscMessages.BlockDataLink_UpreparedBuffer);
			}
			// Copies len bytes from b into the block's buffer at its current write offset.
			// Array.Copy throws if either range runs past its array.
			Array.Copy(b
				, offset
				, m_recs.Bytes
				, m_recs.CurrentWriteOffset
				, len
				);
		}
		//---------------
		public bool IsDisposed { get { return m_cx.IsDisposed; } }
	}
}
