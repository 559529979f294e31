/*
 * Wraps an AccessFile with a RecordBlock buffer and exposes both through the data-link file
 * interface, and picks which block file type to build for a given open mode. The factory sends
 * write-cache-only modes to BlockWriteFile and every other mode to BlockReadFile, which also gets
 * a KeyProfile built from the file's formats. Each operation that reaches the file locks the
 * shared RecordBlock, calls the matching AccessFile method, then invalidates the block in a
 * finally clause. This means buffered records never outlive a direct file operation, even one that
 * throws. Per-dataset marshallers are cached in a table and rebuilt when they no longer fit their
 * dataset.
 */
using System;
using System.Collections;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Providers;
using System.Xml;

namespace CYRIVO.DataGate.DataLink
{
	internal class BlockFile : IDataLinkFileData, IDisposable, IDataLinkPropsProvider
	{
		/// <summary>
		/// Block files do not support device attributes, so any call fails with dgEaINVFTOP.
		/// </summary>
		public void ResetDevAttr(PrintDevAttr attr) { throw new dgException(dgErrorNumber.dgEaINVFTOP); }


		/// <summary>
		/// Summarises the key layout of every record format so callers can tell how many key fields
		/// each format has and whether keys can be compared directly.
		/// </summary>
		public class KeyProfile
		{
			/// <summary>
			/// Number of key fields in each format, indexed by format position in
			/// FileAttr.FormatAttrs.
			/// </summary>
			readonly int[] m_aKeyParts;
			/// <summary>
			/// For each format, how many leading key usages were counted before the first usage
			/// carrying a flag that blocks comparison.
			/// </summary>
			readonly int[] m_aComparableKeyParts;
			/// <summary>
			/// Index of the format with the fewest key fields, used as the key part count every
			/// format shares.
			/// </summary>
			readonly int m_iCommonKey;

			public int KeyPartCount(int iFormat) { return m_aKeyParts[iFormat]; }
			public int ComparableKeyPartCount(int iFormat) { return m_aComparableKeyParts[iFormat]; }
			public int CommonKeyPartCount { get { return m_aKeyParts[m_iCommonKey]; } }

			/// <summary>
			/// False as soon as any format has a key usage flagged ABSVALUE, DIGIT, ZONE or ALTSEQ.
			/// </summary>
			public bool CanCompareKeys { get; private set; }

			public KeyProfile(FileAttr fileAttr)
			{
				m_aKeyParts = new int[fileAttr.FormatAttrs.Length];
				m_aComparableKeyParts = new int[m_aKeyParts.Length];
				m_iCommonKey = 0;

				int iFormat = 0;
				CanCompareKeys = true;

				foreach(FormatAttr format in fileAttr.FormatAttrs)
				{
					m_aKeyParts[iFormat] = format.Key.Fields.Length;

					// Strict less-than keeps the earliest format on ties; with formats of 3, 2 and
					// 2 key fields the common key is format 1 and CommonKeyPartCount is 2.
					if(m_aKeyParts[iFormat] < m_aKeyParts[m_iCommonKey])
						m_iCommonKey = iFormat;

					m_aComparableKeyParts[iFormat] = 0;
					foreach(KeyUsages usage in format.KeyUsages)
					{
						// A flagged usage stops counting for this format only; later formats are
						// still scanned, so each format still gets its key part count.
						if(0 != (usage & (KeyUsages.ABSVALUE | KeyUsages.DIGIT | KeyUsages.ZONE | KeyUsages.ALTSEQ)))
						{
							CanCompareKeys = false;
							break;
						}

						++m_aComparableKeyParts[iFormat];
					}

					++iFormat;
				}
			}
		}

		protected AccessFile AccessFile { get; private set; }
		protected RecordBlock Recs { get; private set; }

		/// <summary>
		/// Chooses the block file type from the open mode.
		/// </summary>
		public static IDataLinkFileData NewBlockFile(ClientDataLink dl, FileAttr fileAttr, int blFactor, AccessMode mode)
		{
			// Read|WriteCache or WriteCache alone gives a BlockWriteFile; Read alone, or
			// WriteCache combined with any bit other than Read or VarBuffer, falls through to a
			// BlockReadFile.
			if(0 == (mode & ~(AccessMode.Read | AccessMode.WriteCache | AccessMode.VarBuffer)) && 0 != (mode & AccessMode.WriteCache))
				return new BlockWriteFile(dl, fileAttr, blFactor);

			var kp = new KeyProfile(fileAttr);

			return new BlockReadFile(dl, fileAttr, blFactor, kp);
		}


		/// <summary>
		/// Data-link properties view over the same record block, returned through the DataLink
		/// property.
		/// </summary>
		protected BlockDataLink BlockProps { get; set; }

		public BlockFile(ClientDataLink dl, FileAttr fileAttr, int blFactor)
		{
			AccessFile = new AccessFile(dl);
			// The blocking factor sets how many records the block buffers.
			Recs = RecordBlock.NewRecordBlock(fileAttr, blFactor);
			BlockProps = new BlockDataLink(Recs, dl);

			m_marshallers = new Hashtable();
		}

		readonly Hashtable m_marshallers;

		/// <summary>
		/// Marshallers are keyed by dataset instance, so reusing a dataset reuses its marshaller
		/// until DataSetIsValid reports that it no longer matches.
		/// </summary>
		protected IMarshaller GetMarshaller(AdgDataSet ds)
		{
			var marshaller = m_marshallers[ds] as IMarshaller;
			if(null == marshaller || !marshaller.DataSetIsValid(ds))
			{
				// Built against the file attributes current at this call, so a marshaller created
				// before Open describes a different layout.
				marshaller = new GenericDataLinkDataSet.GenericMarshaller(ds, AccessFile.CurrentFileAttr, this);
				m_marshallers[ds] = marshaller;
			}

			return marshaller;
		}
		public virtual void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr,
								string queryFile, string query, string[] queryKeys, KeyUsages[] queryUsages, AdgDataSet ds)
		{
			lock(Recs)
			{
				AccessFile.Open(filePath, memberName, mode, openAttr, fileAttr, queryFile, query, queryKeys, queryUsages, ds);
				// With query keys present, the block's key buffer is resized to the longest full
				// key of the file attributes loaded by the Open call just above.
				if(null != queryKeys)
					Recs.SetNewKey(CurrentFileAttr.MaxFullKeyLength);
			}
		}
		public void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr)
		{
			lock(Recs)
			{
				AccessFile.Open(filePath, memberName, mode, openAttr, fileAttr);
			}
		}
		/// <summary>
		/// Invalidates buffered records before disposing the underlying file, under the same lock
		/// as every other operation.
		/// </summary>
		public virtual void Close()
		{
			lock(Recs)
			{
				Recs.Invalidate();
				AccessFile.Dispose();
			}
		}

		public FileAttr CurrentFileAttr { get { return AccessFile.CurrentFileAttr; } }

		public IMarshaller CurrentMarshaller { get { return AccessFile.CurrentMarshaller; } set { AccessFile.CurrentMarshaller = value; } }

		public bool EOF { get { return AccessFile.EOF; } }

		public uint FileLength { get { return AccessFile.FileLength; } }

		public virtual int RRN { get { return AccessFile.RRN; } }

		public int RecordCount { get { return AccessFile.RecordCount; } }

		public virtual bool ExactSeek { get { return AccessFile.ExactSeek; } }

		public virtual string LibraryName { get { return AccessFile.LibraryName; } }

		public virtual string FileName { get { return AccessFile.FileName; } }

		public virtual string MemberName { get { return AccessFile.MemberName; } }


		/// <summary>
		/// Passes null indicators to the overload that does the work.
		/// </summary>
		public virtual void AddRecord(AdgDataSet ds)
		{
			AddRecord(ds, null);
		}

		public virtual void AddRecord(XmlReader rdr, AdgDataSet ds)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.AddRecord(rdr, ds);
				}
				finally
				{
					// Invalidation in finally keeps the block consistent with the file even when
					// the add fails part way.
					Recs.Invalidate();
				}
			}
		}

		public void AddRecord(AdgDataSet ds, char[] appIndicators)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.AddRecord(ds);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void ChangeCurrent(AdgDataSet ds)
		{
			lock(Recs)
			{
				// Operations on the current record are rejected with dgEaNOCURR while the record
				// block reports itself valid for reading, before the file is touched.
				if(Recs.IsValidForRead)
					throw new dgException(dgErrorNumber.dgEaNOCURR);

				try
				{
					AccessFile.ChangeCurrent(ds);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void ChangeRRN(AdgDataSet ds, int RRN)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ChangeRRN(ds, RRN);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}

		public void CheckKey(AdgKeyTable keyTable)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.CheckKey(keyTable);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}

		public void DeleteAllRecords()
		{
			lock(Recs)
			{
				try
				{
					AccessFile.DeleteAllRecords();
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void DeleteCurrent()
		{
			lock(Recs)
			{
				// Same current-record guard as ChangeCurrent.
				if(Recs.IsValidForRead)
					throw new dgException(dgErrorNumber.dgEaNOCURR);

				try
				{
					AccessFile.DeleteCurrent();
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void DeleteKey(AdgKeyTable keyTable)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.DeleteKey(keyTable);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.DeleteRange(firstKey, rangeFirst, lastKey, rangeLast);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void DeleteRRN(int RRN)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.DeleteRRN(RRN);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}

		public virtual void ForceEOD(string memberName, FileOpenAttr openAttr)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ForceEOD(memberName, openAttr);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}

		/// <summary>
		/// Random reads go straight to the file; the block is still invalidated afterwards so a
		/// later blocked read does not return stale records.
		/// </summary>
		public void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lockReq, AdgKeyTable keyTable)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReadRandomKey(ds, mode, lockReq, keyTable);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lockReq, int RRN)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReadRandomRRN(ds, mode, lockReq, RRN);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}

		public virtual void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lockReq, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReadRange(ds, mode, lockReq, firstKey, rangeFirst, lastKey, rangeLast);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public virtual void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lockReq)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReadSequential(ds, mode, lockReq);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public virtual void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lockReq)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReadSequential(xw, ds, mode, lockReq);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public virtual void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lockReq, AdgKeyTable keyTable)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReadSequentialEqual(ds, mode, lockReq, keyTable);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void ReleaseCurrent()
		{
			lock(Recs)
			{
				// Same current-record guard as ChangeCurrent and DeleteCurrent.
				if(Recs.IsValidForRead)
					throw new dgException(dgErrorNumber.dgEaNOCURR);

				try
				{
					AccessFile.ReleaseCurrent();
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void ReleaseRRN(LockRequest lockReq, int RRN)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReleaseRRN(lockReq, RRN);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void ReuseRRN(AdgDataSet ds, int RRN)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.ReuseRRN(ds, RRN);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void SeekKey(SeekMode mode, AdgKeyTable keyTable)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.SeekKey(mode, keyTable);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.SeekRange(mode, firstKey, rangeFirst, lastKey, rangeLast);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}
		public void SeekRRN(SeekMode mode, int RRN)
		{
			lock(Recs)
			{
				try
				{
					AccessFile.SeekRRN(mode, RRN);
				}
				finally
				{
					Recs.Invalidate();
				}
			}
		}

	#region IOpenFile Members

		public virtual int CurrentFormatIndex { get { return AccessFile.CurrentFormatIndex; } }

		public virtual int FormatRequested { get { return AccessFile.FormatRequested; } }

		public virtual int FormatToUse { get { return AccessFile.FormatToUse; } }

		public string GetFormatName(int iFormat) { return AccessFile.GetFormatName(iFormat); }

		public void ResetFormat() { AccessFile.ResetFormat(); }

		public void SetFormat(string format) { AccessFile.SetFormat(format); }

	#endregion // IOpenFile Members

	#region IGetExtendedResults Members

		public Hashtable ExtendedResults { get { return AccessFile.ExtendedResults; } }

	#endregion


	#region IDataLinkFileData Members

		/// <summary>
		/// Print attributes are not supported on block files.
		/// </summary>
		public void ResetPrintAttr(string memberName, FileOpenAttr attr) { throw new dgException(dgErrorNumber.dgEaINVFTOP); }

		#region IDataLinkPropsProvider Members

		public virtual IDataLinkProps DataLink { get { return BlockProps; } }

		#endregion

		/// <summary>
		/// Disposal goes through Close, so the block is invalidated and the file released the same
		/// way.
		/// </summary>
		void IDisposable.Dispose() { this.Close(); }
	}
}
#endregion
