/*
 * Builds a read-only lock description by reading its fields straight off a ClientDataLink reply,
 * in the fixed order the constructor uses. Share counts are then served from a dictionary filled
 * during that read.
 */
using System;
using System.Collections.Generic;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink {
	#region Documentation
	/// <exclude/>
	#endregion
	internal class Lock : ILock {
    private readonly Dictionary<ShareTypes, int> m_shareTypes; 
		/// <summary>
		/// Constructor to Lock object
		/// </summary>
		/// <exclude/>
		/// 
    internal Lock(ClientDataLink dl) {
      m_shareTypes = new Dictionary<ShareTypes, int>();
      // Locking the data link keeps this sequence of reads together, so another thread using the
      // same link cannot consume values from the middle of this record.
      lock (dl) {
        ValidFields = IntWrap.Get(dl);
        ObjectID = IntWrap.Get(dl);
        Path = PathWrap.Get(dl);
        Type = (AdgObjectTypes)(byte)IntWrap.Get(dl);
        SubType = (AdgSubTypes)(byte)IntWrap.Get(dl);
        // This value is read only to step past it.
        IntWrap.Get(dl);
        Waiting = IntWrap.Get(dl) != 0;
        // Five short counts follow, stored under ShareTypes 0 to 4 in wire order.
        for (int i = 0; i < 5; i++) {
          m_shareTypes.Add((ShareTypes)i, ShortWrap.Get(dl));
        }
      }
    }

    #region ILock Members

    public int ValidFields { get; private set; }
    public string Path { get; private set; }
    public AdgObjectTypes Type { get; private set; }
    public AdgSubTypes SubType { get; private set; }
    public int ObjectID { get; private set; }
    public bool Waiting { get; private set; }
    public int Exlusive { get { return GetShareCount(ShareTypes.Exclusive); } }
    public int ExlusiveRead { get { return GetShareCount(ShareTypes.ExclusiveRead); } }
    public int ShareUpdate { get { return GetShareCount(ShareTypes.ShareUpdate); } }
    public int ShareNoUpdate { get { return GetShareCount(ShareTypes.ShareNoUpdate); } }
    public int ShareRead { get { return GetShareCount(ShareTypes.ShareRead); } }

    private int GetShareCount(ShareTypes stype) {
      int count;
      // A share type not among the five read reports a count of 0.
      if(m_shareTypes.TryGetValue(stype, out count)) {
        return count;
      }
      else
      {
        return 0;
      }
    }
    #endregion
  }
}
