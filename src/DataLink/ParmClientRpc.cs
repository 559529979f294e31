namespace CYRIVO.DataGate.DataLink {
    /// <summary>
    /// Serializes one program parameter for a remote call: metadata and direction go out first,
    /// then the data when the direction says so.
    /// </summary>
    internal class ParmClientRpc : Serializeable {
        private readonly ProgParm m_parm;
        public ParmClientRpc(ProgParm parm) { m_parm = parm; }

        public void Write(DataLink dl) {
            m_parm.m_meta.Write(dl);
            dl.PutByte((byte)m_parm.Direction);
            // Write the contents of the parameter if it is passed to the host (i.e. not only passed back)
            if (((byte)m_parm.Direction & 0x01) != 0) {
                byte[] data = m_parm.m_data;
                dl.PutBytes(data, 0, data.Length);
            }
        }

        public void Read(DataLink dl) {
            // Bit 0x02 marks data returned by the host; the reply overwrites the existing m_data
            // in place, so its length must already match what the host sends.
            if (((byte)m_parm.Direction & 0x02) != 0) {
                byte[] data = m_parm.m_data;
                dl.GetBytes(data, 0, data.Length);
            }
        }
    }
}
