using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.DataLink;

namespace CYRIVO.DataGate.ADO
{
	class SqlPrintFileAdapter : SqlDataLinkAdapter
	{
		public const int CyrivoPrintFile_VersionNumber = 1;

		/// <summary>
		/// Blocks the caller until the async read finishes; cancelling Canceler ends the wait with
		/// an OperationCanceledException instead of waiting for the read.
		/// </summary>
		public override void GetBytes(byte[] b, int offset, int len) { Task.Run(async () => await Accessor.ReadAsync(b, offset, len, Canceler).ConfigureAwait(false), Canceler).Wait(Canceler); }
		public override void PutBytes(byte[] b, int offset, int len) { Task.Run(async () => { await Accessor.WriteAsync(b, offset, len, Canceler).ConfigureAwait(false); return 0; }, Canceler).Wait(Canceler); }

		/// <summary>
		/// Column order matters: the version column comes first so the definition is column 1,
		/// which GetStream(1) reads.
		/// </summary>
		public static string GetPrintFileDefQuery(SqlFileObject printFile) { return "select [CyrivoPrintFile], [FileDef] from " + PathHelper.Bracketed(printFile.DatabaseName) + "." + PathHelper.Bracketed(printFile.OwnerNameOrDbo) + "." + PathHelper.Bracketed(printFile.ObjectName); }
		public static string GetPrintAttrQuery(SqlFileObject printFile) { return "select [CyrivoPrintFile], [Attributes] from " + PathHelper.Bracketed(printFile.DatabaseName) + "." + PathHelper.Bracketed(printFile.OwnerNameOrDbo) + "." + PathHelper.Bracketed(printFile.ObjectName); }

		private static void ValidateReader(SqlDataReader reader)
		{
			// An empty result, like a row without a matching version, is reported as a bad file
			// definition.
			if (!reader.HasRows || !reader.Read())
				throw new dgException(dgErrorNumber.dgEgBADFDEF);

			int vno;
			var obj = reader["CyrivoPrintFile"];
			// A null or non-int version column fails the check, as does any number other than
			// CyrivoPrintFile_VersionNumber.
			if (obj is int) {
				vno = (int)obj;
				if (vno == CyrivoPrintFile_VersionNumber)
					return;
			}

			throw new dgException(dgErrorNumber.dgEgBADFDEF);
		}

		public static DataLink.DataLink GetAdapter(SqlDataReader reader, CancellationToken ct) {
			ValidateReader(reader); // call it in order to move the reader pointer to the one row and get past the header columns

			// Constructor failures are wrapped so callers only see the bad file definition error.
			try { return new SqlPrintFileAdapter(reader, ct); }
			catch (Exception e) { throw new dgException(dgErrorNumber.dgEgBADFDEF, e); }
		}

		public static BinaryReader GetBinaryReader(SqlDataReader reader)
		{
			ValidateReader(reader); // call it in order to move the reader pointer to the one row and get past the header columns
			return new BinaryReader(reader.GetStream(1));
		}

		SqlPrintFileAdapter(SqlDataReader reader, CancellationToken ct)
			: base(reader.GetStream(1), Encoding.Default, ct, false) { }
	}
}
