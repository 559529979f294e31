/*
 * Abstract base for moving 8-, 4- and 2-byte integers, either at a given offset in a byte array or
 * through the parameterless Get and Put calls. ReConstruct builds an instance for a given
 * DataLink, and IsSwapping reports whether byte order is reversed. The virtual array helpers just
 * loop over the single-value calls.
 */
namespace CYRIVO.DataGate.DataLink {
	/// <summary>
	/// Abstract base class for Byte-for-Integer field
	/// transfer business
	/// </summary>
	abstract class ByteOrderer {
		//------
		protected ByteOrderer() {}
		#region Byte length definition
		/// <summary>
		/// Each size is half the one before it, so LongLong is 8, Long is 4 and Short is 2 bytes.
		/// </summary>
		protected enum ByteLengths {
			LongLong = 8,
			Long	 = LongLong / 2,
			Short	 = Long / 2
		}
		#endregion

		public abstract ByteOrderer ReConstruct(DataLink dl);
		public abstract bool IsSwapping { get; }
		public abstract long GetLongLong(byte[] b, int offset);
		public abstract void PutLongLong(long l, byte[] b, int offset);
		public abstract int GetLong(byte[] b, int offset);
		public abstract void PutLong(int l, byte[] b, int offset);
		public abstract int GetShort(byte[] b, int offset);
		public abstract void PutShort(int s, byte[] b, int offset);
		public abstract long GetLongLong();
		public abstract void PutLongLong(long LongLong);
		public abstract int GetLong();
		public abstract void PutLong(int Long);
		public abstract int GetShort();
		public abstract void PutShort(int Short);
		/// <summary>
		/// Reads len values in order into aLongs[offset] through aLongs[offset+len-1]. When len is
		/// 0, nothing is read.
		/// </summary>
		public virtual void GetLongLongs(long[] aLongs, int offset, int len) {
			for(int i=0; i < len; i++) {
				aLongs[ i + offset ] = GetLongLong();
			}
		}
		public virtual void PutLongLongs(long[] aLongs, int offset, int len) {
			for(int i=0; i < len; i++) {
				PutLongLong ( aLongs[ i + offset ] );
			}
		}
		public virtual void GetLongs(int[] aLongs, int offset, int len) {
			for(int i=0; i < len; i++) {
				aLongs[ i + offset ] = GetLong();
			}
		}
		public virtual void PutLongs(int[] aLongs, int offset, int len) {
			for (int i = 0; i < len; i++) {
				PutLong(aLongs[i + offset]);
			}
		}
		/// <summary>
		/// GetShort returns an int, and the cast keeps only its low 16 bits.
		/// </summary>
		public virtual void GetShorts(short[] aShorts, int offset, int len) {
			for (int i = 0; i < len; i++) {
				aShorts[i + offset] = (short)(GetShort());
			}

		}
		/// <summary>
		/// Each short is widened to int before PutShort.
		/// </summary>
		public virtual void PutShorts(short[] aShorts, int offset, int len) {
			for (int i = 0; i < len; i++) {
				PutShort(aShorts[i + offset]);
			}

		}
	}
}
