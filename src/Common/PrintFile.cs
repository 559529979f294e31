/*
 * The client side of a print file (AdgSubTypes.NetPrint). Records are not sent to the server:
 * each AddRecord lays out the fields of the record's format on the pages of the current job,
 * following the format's print properties (new page, end page, height, skip before and after)
 * and each field's rectangle and print condition. All positions are in LoMetric (0.1 mm), the
 * unit of the print field rectangles.
 *
 * Pages go to the renderer named by PrintingProps (a spool document handed to that program), or
 * are printed in process through System.Drawing.Printing when RenderInProc is set or no renderer
 * is named. A job ends at Close, ForceEOD or ResetPrintAttr.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Client.Properties;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Common {
	internal class PrintFile : IFileData {
		/// <summary>
		/// Letter paper, DataGate's default paper size, in LoMetric.
		/// </summary>
		private const int LetterLength = 2794;
		private const int LetterWidth = 2159;
		/// <summary>
		/// Indicators 01-99; index 0 is unused. All are off when the caller passes none.
		/// </summary>
		private const int IndicatorCount = 100;

		private readonly PrintCreateAttr m_createAttr;
		private FileAttr m_fileAttr;
		private FormatState m_formatState;
		private NetPrintFormat[] m_formats;
		private Hashtable m_extendedResults;
		private PrintDevAttr m_devAttr;
		private string m_documentName;
		private string m_printToFileName;
		private string m_libraryName;
		private string m_fileName;
		private string m_memberName;
		private AccessMode m_mode;
		private int m_recordCount;

		private List<List<PrintItem>> m_pages;
		private List<PrintItem> m_page;
		private int m_y;
		private int? m_pageLength;

		/// <summary>
		/// One field value placed on a page.
		/// </summary>
		private class PrintItem {
			public NetPrintField Field;
			public string Format;
			public Rectangle Rect;
			public string Text;
		}

		public PrintFile(PrintCreateAttr attr) {
			m_createAttr = attr ?? new PrintCreateAttr();
		}

		#region Open and close

		public void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr,
				string queryFile, string query, string[] queryKeys, KeyUsages[] queryKeyUsages, AdgDataSet ds) {
			if (queryFile != null)
				throw InvalidOperation();
			Open(filePath, memberName, mode, openAttr, fileAttr);
		}

		public void Open(string filePath, string memberName, AccessMode mode, FileOpenAttr openAttr, IFileObject fileAttr) {
			m_fileAttr = (fileAttr as IDgInternalFileObject)?.FileAttr;
			if (m_fileAttr == null || m_fileAttr.FormatAttrs == null)
				throw new dgException(dgErrorNumber.dgEcINVFILETYPE);

			PathUtil.SplitName(filePath ?? string.Empty, out StringBuilder libName, out StringBuilder fileName);
			m_libraryName = libName.ToString();
			m_fileName = fileName.ToString();
			m_memberName = memberName;
			m_mode = mode;

			m_formatState = new FormatState(m_fileAttr.FormatAttrs.Length);
			m_formats = m_fileAttr.FormatAttrs.Select(NewPrintFormat).ToArray();
			m_extendedResults = new Hashtable { { "NetPrintFile", this } };
			ApplyOpenAttr(openAttr);
			StartJob();
		}

		public void Close() {
			if (m_fileAttr == null)
				return;
			try {
				EndJob();
			} finally {
				m_fileAttr = null;
				m_pages = null;
				m_page = null;
			}
		}

		public void Dispose() {
			Close();
		}

		/// <summary>
		/// Ends the current job, so the pages printed so far go to their destination, and starts
		/// a new one.
		/// </summary>
		public void ForceEOD(string memberName, FileOpenAttr openAttr) {
			if (m_fileAttr == null)
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN, new InvalidOperationException(MiscMessages.PrintFile_FeodFileNotOpen));
			try {
				EndJob();
			} catch (Exception e) when (!(e is dgException)) {
				throw new dgException(dgErrorNumber.dgEPRINT, new InvalidOperationException(MiscMessages.PrintFile_FeodFailure, e));
			}
			StartJob();
		}

		/// <summary>
		/// Ends the current job and takes the print attributes of openAttr for the jobs that
		/// follow.
		/// </summary>
		public void ResetPrintAttr(string memberName, FileOpenAttr openAttr) {
			if (m_fileAttr == null)
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			try {
				EndJob();
			} catch (Exception e) when (!(e is dgException)) {
				throw new dgException(dgErrorNumber.dgEPRINT, new InvalidOperationException(MiscMessages.PrintFile_ResetFailure, e));
			}
			m_memberName = memberName;
			ApplyOpenAttr(openAttr);
			StartJob();
		}

		/// <summary>
		/// The device attributes apply from the next page on.
		/// </summary>
		public void ResetDevAttr(PrintDevAttr attr) {
			if (m_fileAttr == null)
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			m_devAttr = attr ?? new PrintDevAttr();
			m_pageLength = null;
		}

		/// <summary>
		/// The open attributes override the creation attributes of the file.
		/// </summary>
		private void ApplyOpenAttr(FileOpenAttr openAttr) {
			m_documentName = m_createAttr.ContainsKey("DocumentName") ? m_createAttr.DocumentName : m_fileName;
			m_devAttr = m_createAttr.ContainsKey("DevAttr") ? m_createAttr.DevAttr : new PrintDevAttr();
			m_printToFileName = null;
			var printAttr = openAttr as PrintFileOpenAttr;
			if (printAttr != null) {
				if (printAttr.ContainsKey("DocumentName"))
					m_documentName = printAttr.DocumentName;
				if (printAttr.ContainsKey("DevAttr"))
					m_devAttr = printAttr.DevAttr;
				if (printAttr.ContainsKey("PrintToFileName"))
					m_printToFileName = printAttr.PrintToFileName;
			}
			m_pageLength = null;
		}

		private NetPrintFormat NewPrintFormat(FormatAttr fmt) {
			var printFields = fmt.PrintFields ?? new PrintFieldAttr[0];
			var netFormat = new NetPrintFormat(fmt.Name, printFields.Length,
				fmt.FormatID == null ? null : Convert.ToBase64String(fmt.FormatID));
			for (int i = 0; i < printFields.Length; i++) {
				PrintFieldAttr attr = printFields[i];
				string className = GetClassName(attr);
				string prefix = null;
				int ixColon = className.IndexOf(':');
				if (ixColon >= 0) {
					prefix = className.Substring(0, ixColon);
					className = className.Substring(ixColon + 1);
				}
				string propData = attr.PropData == null ? string.Empty : Encoding.UTF8.GetString(attr.PropData);
				netFormat.AddField(new NetPrintField(fmt.Record.Fields[i].name, prefix, className, attr, propData));
			}
			return netFormat;
		}

		/// <summary>
		/// Registered classes are named by their 16-byte class ID, the others by their UTF-8 type
		/// name.
		/// </summary>
		private static string GetClassName(PrintFieldAttr attr) {
			if (attr.ApxClassID == null)
				return string.Empty;
			if (attr.ApxLibType < ApxLibraryTypes.DIRECT && attr.ApxClassID.Length == 16)
				return new Guid(attr.ApxClassID).ToString("B");
			return Encoding.UTF8.GetString(attr.ApxClassID);
		}

		public IPrintProperties GetPrintProperties(string format) {
			int iFormat = m_fileAttr?.FormatIndexOf(format) ?? -1;
			return iFormat < 0 ? null : m_formats[iFormat];
		}
		#endregion

		#region Layout

		public void AddRecord(AdgDataSet ds) {
			AddRecord(ds, null);
		}

		/// <summary>
		/// Lays out the active row of the current write format: fields whose print condition is
		/// false under appIndicators are left out. A file opened without Write takes no record.
		/// </summary>
		public void AddRecord(AdgDataSet ds, char[] appIndicators) {
			if (m_fileAttr == null)
				throw new dgException(dgErrorNumber.dgEaINVBFOPEN);
			if ((m_mode & AccessMode.Write) == 0)
				throw new dgException(dgErrorNumber.dgEaBADACCESS);
			m_formatState.SetContextForWrite();
			int iFormat = m_formatState.CurrentFormatIndex;
			ds.NewFormatIndex = iFormat;
			DataRow row = ds.ActiveRow;
			if (row == null)
				throw new dgException(dgErrorNumber.dgEaNOCURR, new InvalidOperationException(MiscMessages.PrintFile_ExpectedActiveRow));

			char[] indicators = appIndicators ?? Enumerable.Repeat('0', IndicatorCount).ToArray();
			FormatProp prop = m_fileAttr.FormatProps != null && iFormat < m_fileAttr.FormatProps.Length
				? m_fileAttr.FormatProps[iFormat] : new FormatProp();
			NetPrintField[] fields = m_formats[iFormat].GetPrintFields();
			int height = prop.Height > 0 ? prop.Height : fields.Select(f => f.Attr.Rectangle.Bottom).DefaultIfEmpty(0).Max();

			if (prop.NewPageStart)
				NewPage();
			if (prop.SkipToBefore > 0)
				SkipTo(prop.SkipToBefore);
			// A record that does not fit on the rest of the page starts the next one.
			if (m_y > 0 && m_y + height > PageLength)
				NewPage();

			foreach (NetPrintField field in fields) {
				if (field.IndExpression != null && !field.IndExpression.Eval(indicators))
					continue;
				Rectangle rect = field.Attr.Rectangle;
				rect.Top += m_y;
				rect.Bottom += m_y;
				if (m_page == null) {
					m_page = new List<PrintItem>();
					m_pages.Add(m_page);
				}
				m_page.Add(new PrintItem { Field = field, Format = m_formats[iFormat].Name, Rect = rect, Text = FormatValue(field, row) });
			}
			m_y += height;

			if (prop.SkipToAfter > 0)
				SkipTo(prop.SkipToAfter);
			if (prop.EndPage)
				NewPage();
			m_recordCount++;
		}

		/// <summary>
		/// Skipping to a position above the current one goes to that position on the next page.
		/// </summary>
		private void SkipTo(int position) {
			if (position < m_y)
				NewPage();
			m_y = position;
		}

		/// <summary>
		/// The next field goes on a new page; a page is only added when something is placed on it.
		/// </summary>
		private void NewPage() {
			m_page = null;
			m_y = 0;
		}

		private static string FormatValue(NetPrintField field, DataRow row) {
			DataColumn col = row.Table.Columns[field.Name.Trim()];
			object val = col == null ? null : row[col];
			if (val == null || val is DBNull)
				return string.Empty;
			FieldType type = field.Attr.FieldType;
			if (val is DateTime && type != null &&
					(type.DataType == DataTypes.Date || type.DataType == DataTypes.Time || type.DataType == DataTypes.Timestamp))
				return DgDateTimeConverter.Create(type.DataType, type.DateTime).ConvertToString(val);
			return Convert.ToString(val, CultureInfo.CurrentCulture);
		}

		private int PageLength => m_pageLength ?? (int)(m_pageLength = GetPageLength());

		/// <summary>
		/// The page length of the device attributes (PaperLength, 1/10 inch), else the printable
		/// height of the printer when printing in process, else the Letter length.
		/// </summary>
		private int GetPageLength() {
			if (m_devAttr.ContainsKey(PrintDeviceAttrGiven.PaperLength.ToString()) && m_devAttr.Length > 0)
				return Laredo.InchesToLoMetric(m_devAttr.Length / 10.0);
			if (RenderInProc)
				using (PrintDocument doc = NewPrintDocument())
					return new PrintableArea(doc.PrinterSettings).Height;
			bool landscape = m_devAttr.ContainsKey(PrintDeviceAttrGiven.Orientation.ToString()) && m_devAttr.Orientation == PaperOrientation.Landscape;
			return landscape ? LetterWidth : LetterLength;
		}
		#endregion

		#region Output

		private static bool RenderInProc => PrintingProps.Default.RenderInProc || string.IsNullOrEmpty(PrintingProps.GetRendererPath());

		private void StartJob() {
			m_pages = new List<List<PrintItem>>();
			NewPage();
		}

		private void EndJob() {
			List<List<PrintItem>> pages = m_pages;
			m_pages = new List<List<PrintItem>>();
			NewPage();
			if (pages == null || pages.Count == 0)
				return;
			if (RenderInProc)
				PrintInProc(pages);
			else
				SendToRenderer(pages);
		}

		private PrintDocument NewPrintDocument() {
			var doc = new PrintDocument { DocumentName = m_documentName ?? string.Empty };
			PrinterSettings ps = doc.PrinterSettings;
			PageSettings pgs = doc.DefaultPageSettings;
			PrintDevAttr da = m_devAttr;
			if (da.ContainsKey(PrintDeviceAttrGiven.PrinterName.ToString()))
				ps.PrinterName = da.PrinterName;
			if (da.ContainsKey(PrintDeviceAttrGiven.Copies.ToString()))
				ps.Copies = (short)da.Copies;
			if (da.ContainsKey(PrintDeviceAttrGiven.Collate.ToString()))
				ps.Collate = da.Collate;
			if (da.ContainsKey(PrintDeviceAttrGiven.Duplex.ToString()))
				ps.Duplex = da.Duplex;
			if (da.ContainsKey(PrintDeviceAttrGiven.Orientation.ToString()))
				pgs.Landscape = da.Orientation == PaperOrientation.Landscape;
			if (da.ContainsKey(PrintDeviceAttrGiven.Color.ToString()))
				pgs.Color = da.Color;
			if (da.ContainsKey(PrintDeviceAttrGiven.PaperSize.ToString())) {
				System.Drawing.Printing.PaperSize size = ps.PaperSizes.Cast<System.Drawing.Printing.PaperSize>().FirstOrDefault(p => p.Kind == da.Size);
				if (size != null)
					pgs.PaperSize = size;
			}
			if (da.ContainsKey(PrintDeviceAttrGiven.DefaultSource.ToString())) {
				System.Drawing.Printing.PaperSource source = ps.PaperSources.Cast<System.Drawing.Printing.PaperSource>().FirstOrDefault(p => p.Kind == da.DefaultSource);
				if (source != null)
					pgs.PaperSource = source;
			}
			if (!string.IsNullOrEmpty(m_printToFileName)) {
				ps.PrintToFile = true;
				ps.PrintFileName = m_printToFileName;
			}
			return doc;
		}

		private void PrintInProc(List<List<PrintItem>> pages) {
			using (PrintDocument doc = NewPrintDocument())
			using (var font = new Font(FontFamily.GenericMonospace, 10f)) {
				int marginLeft = m_devAttr.ContainsKey(PrintDeviceAttrGiven.LeftMargin.ToString()) ? m_devAttr.LeftMargin : 0;
				int marginTop = m_devAttr.ContainsKey(PrintDeviceAttrGiven.TopMargin.ToString()) ? m_devAttr.TopMargin : 0;
				int iPage = 0;
				doc.PrintPage += (sender, e) => {
					Graphics g = e.Graphics;
					g.PageUnit = GraphicsUnit.Millimeter;
					g.PageScale = 0.1f;
					foreach (PrintItem item in pages[iPage]) {
						var layout = new RectangleF(item.Rect.Left + marginLeft, item.Rect.Top + marginTop,
							item.Rect.Right - item.Rect.Left, item.Rect.Bottom - item.Rect.Top);
						g.DrawString(item.Text, font, Brushes.Black, layout);
					}
					e.HasMorePages = ++iPage < pages.Count;
				};
				try {
					doc.Print();
				} catch (Exception e) when (e is InvalidPrinterException || e is System.ComponentModel.Win32Exception) {
					throw new dgException(dgErrorNumber.dgEpOPENPRINT, e);
				}
			}
		}

		/// <summary>
		/// Writes the pages to a spool document and starts the renderer with its path:
		/// printJob (documentName, printToFile, the device attributes as printDevAttr) holding
		/// page elements, which hold one field element (format, name, class, library, left, top,
		/// right, bottom, the field's print properties as prop elements) per value.
		/// </summary>
		private void SendToRenderer(List<List<PrintItem>> pages) {
			string spoolPath = Path.Combine(Path.GetTempPath(), "dgprint-" + Guid.NewGuid().ToString("N") + ".xml");
			var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
			using (XmlWriter writer = XmlWriter.Create(spoolPath, settings)) {
				writer.WriteStartElement("printJob");
				writer.WriteAttributeString("documentName", m_documentName ?? string.Empty);
				if (!string.IsNullOrEmpty(m_printToFileName))
					writer.WriteAttributeString("printToFile", m_printToFileName);
				m_devAttr.WriteXml(writer);
				foreach (List<PrintItem> page in pages) {
					writer.WriteStartElement("page");
					foreach (PrintItem item in page) {
						writer.WriteStartElement("field");
						writer.WriteAttributeString("format", item.Format);
						writer.WriteAttributeString("name", item.Field.Name.Trim());
						writer.WriteAttributeString("class", item.Field.QualifiedClass ?? string.Empty);
						writer.WriteAttributeString("library", item.Field.Attr.LibName ?? string.Empty);
						writer.WriteAttributeString("left", XmlConvert.ToString(item.Rect.Left));
						writer.WriteAttributeString("top", XmlConvert.ToString(item.Rect.Top));
						writer.WriteAttributeString("right", XmlConvert.ToString(item.Rect.Right));
						writer.WriteAttributeString("bottom", XmlConvert.ToString(item.Rect.Bottom));
						if (item.Field.Props != null)
							foreach (DictionaryEntry p in item.Field.Props) {
								writer.WriteStartElement("prop");
								writer.WriteAttributeString("name", (string)p.Key);
								writer.WriteString(Convert.ToString(p.Value, CultureInfo.InvariantCulture));
								writer.WriteEndElement();
							}
						writer.WriteString(item.Text);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			var psi = new ProcessStartInfo(PrintingProps.GetRendererPath(), "\"" + spoolPath + "\"") { UseShellExecute = false };
			try {
				using (Process.Start(psi)) { }
			} catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is FileNotFoundException) {
				throw new dgException(dgErrorNumber.dgEpOPENPRINT, e);
			}
		}
		#endregion

		#region Formats

		public int CurrentFormatIndex => m_formatState?.CurrentFormatIndex ?? 0;
		public int FormatRequested => m_formatState?.FormatRequested ?? 0;
		public int FormatToUse => m_formatState?.FormatToUse ?? 0;

		public string GetFormatName(int iFormat) {
			if (iFormat >= m_fileAttr.FormatAttrs.Length)
				throw new dgException(dgErrorNumber.dgEINVARG);
			return m_fileAttr.FormatAttrs[iFormat].Name;
		}

		public void ResetFormat() {
			m_formatState.ResetFormat();
		}

		public void SetFormat(string Format) {
			int iFormat = m_fileAttr.FormatIndexOf(Format);
			if (iFormat < 0)
				throw new dgException(dgErrorNumber.dgEaBADFRMT);
			m_formatState.SetFormat(iFormat);
		}
		#endregion

		#region File state

		public FileAttr CurrentFileAttr => m_fileAttr;
		public bool EOF => false;
		public bool ExactSeek => false;
		public string LibraryName => m_libraryName;
		public string FileName => m_fileName;
		public string MemberName => m_memberName;
		public uint FileLength => 0;
		public int RecordCount => m_recordCount;
		public int RRN => m_recordCount;
		public Hashtable ExtendedResults => m_extendedResults ?? new Hashtable();
		#endregion

		#region Operations a print file does not support

		private static dgException InvalidOperation() {
			return new dgException(dgErrorNumber.dgEcINVFILETYPE, new InvalidOperationException(MiscMessages.PrintFile_InvalidOperation));
		}

		public void AddRecord(XmlReader xr, AdgDataSet ds) { throw InvalidOperation(); }
		public void ChangeCurrent(AdgDataSet ds) { throw InvalidOperation(); }
		public void ChangeRRN(AdgDataSet ds, int RRN) { throw InvalidOperation(); }
		public void CheckKey(AdgKeyTable keyTable) { throw InvalidOperation(); }
		public void DeleteAllRecords() { throw InvalidOperation(); }
		public void DeleteCurrent() { throw InvalidOperation(); }
		public void DeleteKey(AdgKeyTable keyTable) { throw InvalidOperation(); }
		public void DeleteRange(AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) { throw InvalidOperation(); }
		public void DeleteRRN(int RRN) { throw InvalidOperation(); }
		public void ReadRandomKey(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, AdgKeyTable keyTable) { throw InvalidOperation(); }
		public void ReadRandomRRN(AdgDataSet ds, ReadRandomMode mode, LockRequest lr, int RRN) { throw InvalidOperation(); }
		public void ReadRange(AdgDataSet ds, RangeMode mode, LockRequest lr, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) { throw InvalidOperation(); }
		public void ReadSequential(XmlWriter xw, AdgDataSet ds, ReadSequentialMode mode, LockRequest lr) { throw InvalidOperation(); }
		public void ReadSequential(AdgDataSet ds, ReadSequentialMode mode, LockRequest lr) { throw InvalidOperation(); }
		public void ReadSequentialEqual(AdgDataSet ds, ReadEqualMode mode, LockRequest lr, AdgKeyTable keyTable) { throw InvalidOperation(); }
		public void ReleaseCurrent() { throw InvalidOperation(); }
		public void ReleaseRRN(LockRequest lr, int RRN) { throw InvalidOperation(); }
		public void ReuseRRN(AdgDataSet ds, int RRN) { throw InvalidOperation(); }
		public void SeekKey(SeekMode mode, AdgKeyTable keyTable) { throw InvalidOperation(); }
		public void SeekRange(RangeMode mode, AdgKeyTable firstKey, RangeFirst rangeFirst, AdgKeyTable lastKey, RangeLast rangeLast) { throw InvalidOperation(); }
		public void SeekRRN(SeekMode mode, int RRN) { throw InvalidOperation(); }
		#endregion
	}
}
