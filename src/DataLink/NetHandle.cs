/*
 * Carries a fixed 16-byte handle across a DataLink: Read fills the buffer with exactly 16 bytes
 * and Write sends the same 16 bytes, so both peers must agree on that length.
 */
namespace CYRIVO.DataGate.DataLink
{
	internal class NetHandle : Serializeable
	{
		private readonly byte[] m_handle;

		public NetHandle()
		{
			this.m_handle = new byte[16];
		}

		
		// *******************************************************************
		// *  Read
		// *******************************************************************
		public void Read(DataLink dl)
		{
			dl.GetBytes(this.m_handle, 0, this.m_handle.Length);
		}



		// *******************************************************************
		// *  Write
		// *******************************************************************
		public void Write(DataLink dl)
		{
			dl.PutBytes(this.m_handle, 0, this.m_handle.Length);
		}
	}
}
