using System;
using System.Xml;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.DataLink {
	//#########################################################################
	/// <summary>
	/// Based upon the already past-existent AccessFile class,
	/// this is basically a DataGate cloud file handler class
	/// that is reponsibe for record blocked read/write operations.
	/// </summary>
	class BlockWriteFile : BlockFile {
		//-------
		public BlockWriteFile(ClientDataLink dl, FileAttr fileAttr, int blFactor)
			: base(dl, fileAttr, blFactor) {
			// When the buffer fills, its records are sent as one insert request.
			Recs.BufferFullHandler += BufferFullHandler;
		}
		//---------
		private void BufferFullHandler(object sender, EventArgs e) {
			AccessFile.AddRecordArray(Recs);
		}

		#region AddRecord
		public override void AddRecord(AdgDataSet ds) {
			// If the specified record count is received, store the record data into the mem block
			lock (Recs) { // lock Recs
				// Get the target format index
				int formatIndex = AccessFile.FormatRequested;
				// With a single format the requested format is ignored; with several, the caller
				// must choose one.
				if (AccessFile.CurrentFileAttr.FormatAttrs.Length == 1) {
					formatIndex = 0;
				}
				else if (formatIndex == -1) {
					throw new dgException(dgErrorNumber.dgEaNEEDFRMT); // must specify FORMAT
				}

				// Serialize record data into buffer
				ds.NewFormatIndex = formatIndex;
				// The marshaller is given ds.CurrentFormatIndex, which is expected to follow from
				// the NewFormatIndex set just before.
				GetMarshaller(ds).PutRecord(ds.CurrentFormatIndex, ds.ActiveRow);

				// Add one more record to the buffer
				Recs.RecordAdded(formatIndex);
			} // lock Recs
		}
		//---------
		public override void AddRecord(XmlReader rdr, AdgDataSet ds) {
			// If the specified record count is received, store the record data into the mem block
			lock (Recs) { // lock Recs
						  // Get the target format index
				int formatIndex = AccessFile.GetXmlReaderFormatIndex(rdr);

				// Check conditions
				if ((AccessFile.CurrentFileAttr.FormatAttrs.Length - 1) < formatIndex || formatIndex < 0) {
					throw new dgException(dgErrorNumber.dgEaBADFRMT);
				}

				// Serialize record data into buffer
				GetMarshaller(ds).PutRecord(formatIndex, rdr);

				// Add one more record to the buffer
				Recs.RecordAdded(formatIndex);
			} // lock Recs
		}
		#endregion

		#region Write operation force and bulk insert control
		private void FlushBuffers() {
			// An empty buffer sends nothing, so closing without adds makes no insert request.
			if (Recs.RecordCount > 0) {
				AccessFile.AddRecordArray(Recs);
			}
		}
		public override void ForceEOD(string memberName, FileOpenAttr openAttr) {
			lock (Recs) {
				// Buffered records are sent before end of data is forced, so they are included
				// before the member ends.
				FlushBuffers();
				base.ForceEOD(memberName, openAttr);
			}
		}
		public override void Close() {
			lock (Recs) {
				// Flushing must come before the base close, or buffered inserts would be lost.
				FlushBuffers();
				base.Close();
			}
		}
		#endregion
	} // class BlockWriteFile
} // namespace CYRIVO.DataGate.DataLink
