/*
 * Serializes a PrintDevAttr to and from a DataLink as a 32-bit presence mask followed by the
 * flagged device settings, in one fixed order. Write builds the mask from the attribute names the
 * settings object holds as keys. Read fills in only the settings whose bits arrive and leaves
 * every other setting in m_data as it was. The constructor's flag picks one of two encodings. The
 * wide one sends a Name512BufWrap printer name and raw 32-bit System.Drawing.Printing enum values.
 * The compact one sends a NameBufWrap name and single bytes translated through the private mapping
 * methods. Neither the mask nor the stream records which encoding was used, so writer and reader
 * must agree on the flag and the peer version.
 */
using System;
using System.Collections.Specialized;

namespace CYRIVO.DataGate.DataLink
{
  using Common;
  using Providers;

  internal class NetPrintDeviceAttr : Serializeable
  {
    /// <summary>
    /// The settings being sent or filled in: Write reads its keys and properties, and Read assigns
    /// its properties.
    /// </summary>
    private readonly PrintDevAttr m_data;
    /// <summary>
    /// True selects the wide encoding for printer name, paper size, paper source, resolution and
    /// duplex; false selects the compact byte encoding mapped to the protocol's own enums.
    /// </summary>
    private readonly bool m_isForNetPrintFile;

    public NetPrintDeviceAttr(PrintDevAttr attr, bool isForNetPrintFile)
    {
      this.m_data = attr;
      this.m_isForNetPrintFile = isForNetPrintFile;
    }

    /// <summary>
    /// Writes the mask and then each flagged setting in exactly the order Read consumes them, so
    /// any field added or moved here must be added or moved in Read too.
    /// </summary>
    public void Write(DataLink dl)
    {
      // Starts with every bit clear, so a setting is sent only when the loop below finds its name
      // among m_data's keys.
      var bits = new BitVector32(0);

      // Each PrintDeviceAttrGiven member whose name is a key in m_data marks that setting as
      // given; later checks test NetPrintDeviceOptions constants, so both must name the same bits
      // for a given setting to be written.
      foreach (string name in System.Enum.GetNames(typeof(PrintDeviceAttrGiven)))
      {
        if (this.m_data.ContainsKey(name))
        {
          int x = (int)System.Enum.Parse(typeof(PrintDeviceAttrGiven), name);
          // BitVector32's int indexer treats x as a mask and sets every bit in it, so each enum
          // value should be a single bit.
          bits[x] = true;
        }
      }

      // Older peers on the "up-leg" know no margins
      if (dl.PeerVersion < ProtoLevel.Ver15)
        bits[NetPrintDeviceOptions.LEFTMARGIN | NetPrintDeviceOptions.TOPMARGIN] = false;

      // Sent after the margin bits are cleared. Example: with DEVICE, COPIES and LEFTMARGIN given
      // and a pre-Ver15 peer, the stream holds a mask with two bits set, then the name buffer,
      // then the copies short, and no margin value.
      dl.PutLong(bits.Data);

      // The wrapper type follows the encoding flag, and Read chooses its wrapper by the same flag.
      if (bits[NetPrintDeviceOptions.DEVICE])
      {
        if (this.m_isForNetPrintFile)
          new Name512BufWrap(this.m_data.PrinterName).Write(dl);
        else
          new NameBufWrap(this.m_data.PrinterName).Write(dl);
      }

      if (bits[NetPrintDeviceOptions.ORIENTATION])
      {
        // Orientation goes out as its raw enum value in one byte, and Read casts the byte straight
        // back to PaperOrientation.
        dl.PutByte((int)this.m_data.Orientation);
      }

      // Wide form sends the PaperKind value as 32 bits. Compact form maps it through
      // getDgPaperSize first, so kinds missing from that table, such as Custom, are sent as
      // Letter.
      if (bits[NetPrintDeviceOptions.PAPER_SIZE])
      {
        if (this.m_isForNetPrintFile)
          dl.PutLong((int)this.m_data.Size);
        else
          dl.PutByte((int)this.getDgPaperSize(this.m_data.Size));
      }

      // Length, width, scale and copies are each sent as a short with no translation.
      if (bits[NetPrintDeviceOptions.PAGESIZE_LENGTH])
      {
        dl.PutShort(this.m_data.Length);
      }

      if (bits[NetPrintDeviceOptions.PAGESIZE_WIDTH])
      {
        dl.PutShort(this.m_data.Width);
      }

      if (bits[NetPrintDeviceOptions.SCALE])
      {
        dl.PutShort(this.m_data.Scale);
      }

      if (bits[NetPrintDeviceOptions.COPIES])
      {
        dl.PutShort(this.m_data.Copies);
      }

      // Same split as paper size. In compact form unlisted sources go out as Auto, and ManualFeed
      // is sent as EnvManual, which getPaperSourceKind maps back to ManualFeed.
      if (bits[NetPrintDeviceOptions.PAPER_SOURCE])
      {
        if (this.m_isForNetPrintFile)
          dl.PutLong((int)this.m_data.DefaultSource);
        else
          dl.PutByte((int)this.getDgPaperSource(this.m_data.DefaultSource));
      }

      // In compact form, resolution kinds other than Draft, High, Low and Medium, such as Custom,
      // are sent as Medium.
      if (bits[NetPrintDeviceOptions.DEFAULT_RESOLUTION])
      {
        if (this.m_isForNetPrintFile)
          dl.PutLong((int)this.m_data.Quality);
        else
          dl.PutByte((int)this.getDgPrintQuality(this.m_data.Quality));
      }

      if (bits[NetPrintDeviceOptions.COLOR])
      {
        // Sent as a DgBoolean byte of 1 or 0; Read treats any nonzero byte as true.
        var pc = (DgBoolean)(this.m_data.Color ? 1 : 0);
        dl.PutByte((int)pc);
      }

      if (bits[NetPrintDeviceOptions.DUPLEX])
      {
        // In compact form Duplex.Default and any unlisted value go out as Simplex, so the reader
        // gets Simplex back rather than Default.
        if (this.m_isForNetPrintFile)
          dl.PutLong((int)this.m_data.Duplex);
        else
          dl.PutByte((int)this.getDgDuplex(this.m_data.Duplex));
      }

      if (bits[NetPrintDeviceOptions.YRESOLUTION])
      {
        // YResolution is sent as a short, unchanged.
        dl.PutShort(this.m_data.YResolution);
      }

      if (bits[NetPrintDeviceOptions.TODRIVER])
      {
        // The TrueType option is sent as its raw enum byte, and Read casts it straight back.
        dl.PutByte((int)this.m_data.TTOption);
      }

      if (bits[NetPrintDeviceOptions.COLLATE])
      {
        // Same 1/0 DgBoolean byte as Color.
        var pc = (DgBoolean)(this.m_data.Collate ? 1 : 0);
        dl.PutByte((int)pc);
      }

      if (bits[NetPrintDeviceOptions.FORMSIZE])
      {
        // The form name always uses NameBufWrap, whatever the encoding flag says.
        new NameBufWrap(this.m_data.FormName).Write(dl);
      }

      if (bits[NetPrintDeviceOptions.LEFTMARGIN])
      {
        // Margins are written as 32-bit values only for Ver15 and newer peers, because for older
        // ones both margin bits were cleared before the mask was sent.
        dl.PutLong((int)this.m_data.LeftMargin);
      }

      if (bits[NetPrintDeviceOptions.TOPMARGIN])
      {
        dl.PutLong((int)this.m_data.TopMargin);
      }
    }

    /// <summary>
    /// Reads the mask, then each flagged setting in Write's order; settings whose bits are clear
    /// keep the value m_data already had.
    /// </summary>
    public void Read(DataLink dl)
    {
      // For a pre-Ver15 peer the margin bits are cleared after this even if the peer set them, so
      // no margin values are consumed.
      var bits = new BitVector32(dl.GetLong());

      // Older peers on the "down-leg" know no margins
      if (dl.PeerVersion < ProtoLevel.Ver15)
        bits[NetPrintDeviceOptions.LEFTMARGIN | NetPrintDeviceOptions.TOPMARGIN] = false;

      // Chooses the name wrapper by the same flag as Write, so both sides use the same buffer
      // type.
      if (bits[NetPrintDeviceOptions.DEVICE])
      {
        if (this.m_isForNetPrintFile)
        {
          var name = new Name512BufWrap();
          name.Read(dl);
          this.m_data.PrinterName = name.ToString();
        }
        else
        {
          var name = new NameBufWrap();
          name.Read(dl);
          this.m_data.PrinterName = name.ToString();
        }
      }

      if (bits[NetPrintDeviceOptions.ORIENTATION])
      {
        this.m_data.Orientation = (PaperOrientation)dl.GetByte();
      }

      // Wide form reads a 32-bit PaperKind; compact form reads one protocol byte and maps it with
      // getPaperKind, where unknown bytes become Letter.
      if (bits[NetPrintDeviceOptions.PAPER_SIZE])
      {
        if (this.m_isForNetPrintFile)
        {
          this.m_data.Size = (System.Drawing.Printing.PaperKind)(dl.GetLong());
        }
        else
        {
          PaperSize paperSize = (PaperSize)dl.GetByte();
          this.m_data.Size = this.getPaperKind(paperSize);
        }
      }

      // Length and width are reinterpreted as ushort, so a value that reads as -1 comes back as
      // 65535.
      if (bits[NetPrintDeviceOptions.PAGESIZE_LENGTH])
      {
        this.m_data.Length = (ushort)(dl.GetShort());
      }

      if (bits[NetPrintDeviceOptions.PAGESIZE_WIDTH])
      {
        this.m_data.Width = (ushort)(dl.GetShort());
      }

      if (bits[NetPrintDeviceOptions.SCALE])
      {
        this.m_data.Scale = (short)(dl.GetShort());
      }

      if (bits[NetPrintDeviceOptions.COPIES])
      {
        this.m_data.Copies = (short)(dl.GetShort());
      }

      // Compact form maps the byte with getPaperSourceKind, where unknown bytes become
      // AutomaticFeed.
      if (bits[NetPrintDeviceOptions.PAPER_SOURCE])
      {
        if (this.m_isForNetPrintFile)
        {
          this.m_data.DefaultSource = (System.Drawing.Printing.PaperSourceKind)(dl.GetLong());
        }
        else
        {
          PaperSource paperSource = (PaperSource)dl.GetByte();
          this.m_data.DefaultSource = this.getPaperSourceKind(paperSource);
        }
      }

      // Compact form maps the byte with getPrinterResolutionKind, where unknown bytes become
      // Medium.
      if (bits[NetPrintDeviceOptions.DEFAULT_RESOLUTION])
      {
        if (this.m_isForNetPrintFile)
        {
          this.m_data.Quality = (System.Drawing.Printing.PrinterResolutionKind)(dl.GetLong());
        }
        else
        {
          PrintQuality quality = (PrintQuality)dl.GetByte();
          this.m_data.Quality = this.getPrinterResolutionKind(quality);
        }
      }

      if (bits[NetPrintDeviceOptions.COLOR])
      {
        // Any nonzero byte reads as true, which matches the 1 or 0 that Write sends.
        this.m_data.Color = dl.GetByte() != 0;
      }

      // Compact form maps the byte with getDuplex, where unknown bytes become Duplex.Default.
      if (bits[NetPrintDeviceOptions.DUPLEX])
      {
        if (this.m_isForNetPrintFile)
        {
          this.m_data.Duplex = (System.Drawing.Printing.Duplex)(dl.GetLong());
        }
        else
        {
          this.m_data.Duplex = this.getDuplex((PrintDuplex)dl.GetByte());
        }
      }

      if (bits[NetPrintDeviceOptions.YRESOLUTION])
      {
        this.m_data.YResolution = dl.GetShort();
      }

      if (bits[NetPrintDeviceOptions.TODRIVER])
      {
        this.m_data.TTOption = (PrintTrueType)dl.GetByte();
      }

      if (bits[NetPrintDeviceOptions.COLLATE])
      {
        this.m_data.Collate = dl.GetByte() != 0;
      }

      // Always NameBufWrap, matching Write whatever the encoding flag says.
      if (bits[NetPrintDeviceOptions.FORMSIZE])
      {
        var name = new NameBufWrap();
        name.Read(dl);
        this.m_data.FormName = name.ToString();
      }

      // Reached only for Ver15 and newer peers, since the margin bits were cleared for older ones.
      if (bits[NetPrintDeviceOptions.LEFTMARGIN])
      {
        this.m_data.LeftMargin = dl.GetLong();
      }

      if (bits[NetPrintDeviceOptions.TOPMARGIN])
      {
        this.m_data.TopMargin = dl.GetLong();
      }
    }

    /// <summary>
    /// Maps the compact protocol paper size to PaperKind as the inverse of getDgPaperSize; any
    /// value not listed, including an unknown byte from the wire, falls back to Letter.
    /// </summary>
    private System.Drawing.Printing.PaperKind getPaperKind(PaperSize paperSize)
    {
      switch (paperSize)
      {
        case PaperSize.Letter:       
          return System.Drawing.Printing.PaperKind.Letter;
        case PaperSize.LetterSmall:
          return System.Drawing.Printing.PaperKind.LetterSmall;
        case PaperSize.Tabloid:
          return System.Drawing.Printing.PaperKind.Tabloid;
        case PaperSize.Ledger:
          return System.Drawing.Printing.PaperKind.Ledger;
        case PaperSize.Legal:
          return System.Drawing.Printing.PaperKind.Legal;
        case PaperSize.Statement:
          return System.Drawing.Printing.PaperKind.Statement;
        case PaperSize.Executive:
          return System.Drawing.Printing.PaperKind.Executive;
        case PaperSize.A3:
          return System.Drawing.Printing.PaperKind.A3;
        case PaperSize.A4:
          return System.Drawing.Printing.PaperKind.A4;
        case PaperSize.A4Small:
          return System.Drawing.Printing.PaperKind.A4Small;
        case PaperSize.A5:
          return System.Drawing.Printing.PaperKind.A5;
        case PaperSize.B4:
          return System.Drawing.Printing.PaperKind.B4;
        case PaperSize.B5:
          return System.Drawing.Printing.PaperKind.B5;
        case PaperSize.Folio:
          return System.Drawing.Printing.PaperKind.Folio;
        case PaperSize.Quarto:
          return System.Drawing.Printing.PaperKind.Quarto;
        case PaperSize.TenX14:
          return System.Drawing.Printing.PaperKind.Standard10x14;
        case PaperSize.ElevenX17:
          return System.Drawing.Printing.PaperKind.Standard11x17;
        case PaperSize.Note:
          return System.Drawing.Printing.PaperKind.Note;
        case PaperSize.Env9:
          return System.Drawing.Printing.PaperKind.Number9Envelope;
        case PaperSize.Env10:
          return System.Drawing.Printing.PaperKind.Number10Envelope;
        case PaperSize.Env11:
          return System.Drawing.Printing.PaperKind.Number11Envelope;
        case PaperSize.Env12:
          return System.Drawing.Printing.PaperKind.Number12Envelope;
        case PaperSize.Env14:
          return System.Drawing.Printing.PaperKind.Number14Envelope;
        case PaperSize.CSheet:
          return System.Drawing.Printing.PaperKind.CSheet;
        case PaperSize.DSheet:
          return System.Drawing.Printing.PaperKind.DSheet;
        case PaperSize.ESheet:
          return System.Drawing.Printing.PaperKind.ESheet;
        case PaperSize.EnvDL:
          return System.Drawing.Printing.PaperKind.DLEnvelope;
        case PaperSize.EnvC5:
          return System.Drawing.Printing.PaperKind.C5Envelope;
        case PaperSize.EnvC3:
          return System.Drawing.Printing.PaperKind.C3Envelope;
        case PaperSize.EnvC4:
          return System.Drawing.Printing.PaperKind.C4Envelope;
        case PaperSize.EnvC6:
          return System.Drawing.Printing.PaperKind.C6Envelope;
        case PaperSize.EnvC65:
          return System.Drawing.Printing.PaperKind.C65Envelope;
        case PaperSize.EnvB4:
          return System.Drawing.Printing.PaperKind.B4Envelope;
        case PaperSize.EnvB5:
          return System.Drawing.Printing.PaperKind.B5Envelope;
        case PaperSize.EnvB6:
          return System.Drawing.Printing.PaperKind.B6Envelope;
        case PaperSize.EnvItaly:
          return System.Drawing.Printing.PaperKind.ItalyEnvelope;
        case PaperSize.EnvMonarch:
          return System.Drawing.Printing.PaperKind.MonarchEnvelope;
        case PaperSize.EnvPersonal:
          return System.Drawing.Printing.PaperKind.PersonalEnvelope;
        case PaperSize.FanfoldUS:
          return System.Drawing.Printing.PaperKind.USStandardFanfold;
        case PaperSize.FanfoldStdGerman:
          return System.Drawing.Printing.PaperKind.GermanStandardFanfold;
        case PaperSize.FanfoldLglGerman:
          return System.Drawing.Printing.PaperKind.GermanLegalFanfold;
        default:
          return System.Drawing.Printing.PaperKind.Letter;
      }
    }

    /// <summary>
    /// Inverse of getDgPaperSource for the compact encoding: EnvManual maps to ManualFeed, and
    /// unknown values fall back to AutomaticFeed.
    /// </summary>
    private System.Drawing.Printing.PaperSourceKind getPaperSourceKind(PaperSource paperSource)
    {
      switch (paperSource)
      {
        case PaperSource.Auto:
          return System.Drawing.Printing.PaperSourceKind.AutomaticFeed;
        case PaperSource.Cassette:
          return System.Drawing.Printing.PaperSourceKind.Cassette;
        case PaperSource.Envelope:
          return System.Drawing.Printing.PaperSourceKind.Envelope;
        case PaperSource.EnvManual:
          return System.Drawing.Printing.PaperSourceKind.ManualFeed;
        case PaperSource.LargeCapacity:
          return System.Drawing.Printing.PaperSourceKind.LargeCapacity;
        case PaperSource.LargeFMT:
          return System.Drawing.Printing.PaperSourceKind.LargeFormat;
        case PaperSource.Lower:
          return System.Drawing.Printing.PaperSourceKind.Lower;
        case PaperSource.Manual:
          return System.Drawing.Printing.PaperSourceKind.Manual;
        case PaperSource.Middle:
          return System.Drawing.Printing.PaperSourceKind.Middle;
        case PaperSource.SmallFMT:
          return System.Drawing.Printing.PaperSourceKind.SmallFormat;
        case PaperSource.Tractor:
          return System.Drawing.Printing.PaperSourceKind.TractorFeed;
        case PaperSource.Upper:
          return System.Drawing.Printing.PaperSourceKind.Upper;
        default:
          return System.Drawing.Printing.PaperSourceKind.AutomaticFeed;
      }
    }

    /// <summary>
    /// Maps the four protocol quality levels to resolution kinds; anything else becomes Medium.
    /// </summary>
    private System.Drawing.Printing.PrinterResolutionKind getPrinterResolutionKind(PrintQuality quality)
    {
      switch (quality)
      {
        case PrintQuality.Draft:
          return System.Drawing.Printing.PrinterResolutionKind.Draft;
        case PrintQuality.High:
          return System.Drawing.Printing.PrinterResolutionKind.High;
        case PrintQuality.Low:
          return System.Drawing.Printing.PrinterResolutionKind.Low;
        case PrintQuality.Medium:
          return System.Drawing.Printing.PrinterResolutionKind.Medium;
        default:
          return System.Drawing.Printing.PrinterResolutionKind.Medium;
      }
    }

    /// <summary>
    /// Unknown protocol values become Duplex.Default here, while getDgDuplex sends unlisted values
    /// as Simplex.
    /// </summary>
    private System.Drawing.Printing.Duplex getDuplex(PrintDuplex duplex)
    {
      switch (duplex)
      {
        case PrintDuplex.Simplex:
          return System.Drawing.Printing.Duplex.Simplex;
        case PrintDuplex.Horizontal:
          return System.Drawing.Printing.Duplex.Horizontal;
        case PrintDuplex.Vertical:
          return System.Drawing.Printing.Duplex.Vertical;
        default:
          return System.Drawing.Printing.Duplex.Default;
      }
    }

    /// <summary>
    /// Maps PaperKind to the protocol paper size for the compact encoding; kinds not in the table,
    /// such as Custom or A6, are sent as Letter and come back as Letter.
    /// </summary>
    private PaperSize getDgPaperSize(System.Drawing.Printing.PaperKind paperKind)
    {
      switch (paperKind)
      {
        case System.Drawing.Printing.PaperKind.Letter:
          return PaperSize.Letter;
        case System.Drawing.Printing.PaperKind.LetterSmall:
          return PaperSize.LetterSmall;
        case System.Drawing.Printing.PaperKind.Tabloid:
          return PaperSize.Tabloid;
        case System.Drawing.Printing.PaperKind.Ledger:
          return PaperSize.Ledger;
        case System.Drawing.Printing.PaperKind.Legal:
          return PaperSize.Legal;
        case System.Drawing.Printing.PaperKind.Statement:
          return PaperSize.Statement;
        case System.Drawing.Printing.PaperKind.Executive:
          return PaperSize.Executive;
        case System.Drawing.Printing.PaperKind.A3:
          return PaperSize.A3;
        case System.Drawing.Printing.PaperKind.A4:
          return PaperSize.A4;
        case System.Drawing.Printing.PaperKind.A4Small:
          return PaperSize.A4Small;
        case System.Drawing.Printing.PaperKind.A5:
          return PaperSize.A5;
        case System.Drawing.Printing.PaperKind.B4:
          return PaperSize.B4;
        case System.Drawing.Printing.PaperKind.B5:
          return PaperSize.B5;
        case System.Drawing.Printing.PaperKind.Folio:
          return PaperSize.Folio;
        case System.Drawing.Printing.PaperKind.Quarto:
          return PaperSize.Quarto;
        case System.Drawing.Printing.PaperKind.Standard10x14:
          return PaperSize.TenX14;
        case System.Drawing.Printing.PaperKind.Standard11x17:
          return PaperSize.ElevenX17;
        case System.Drawing.Printing.PaperKind.Note:
          return PaperSize.Note;
        case System.Drawing.Printing.PaperKind.Number9Envelope:
          return PaperSize.Env9;
        case System.Drawing.Printing.PaperKind.Number10Envelope:
          return PaperSize.Env10;
        case System.Drawing.Printing.PaperKind.Number11Envelope:
          return PaperSize.Env11;
        case System.Drawing.Printing.PaperKind.Number12Envelope:
          return PaperSize.Env12;
        case System.Drawing.Printing.PaperKind.Number14Envelope:
          return PaperSize.Env14;
        case System.Drawing.Printing.PaperKind.CSheet:
          return PaperSize.CSheet;
        case System.Drawing.Printing.PaperKind.DSheet:
          return PaperSize.DSheet;
        case System.Drawing.Printing.PaperKind.ESheet:
          return PaperSize.ESheet;
        case System.Drawing.Printing.PaperKind.DLEnvelope:
          return PaperSize.EnvDL;
        case System.Drawing.Printing.PaperKind.C5Envelope:
          return PaperSize.EnvC5;
        case System.Drawing.Printing.PaperKind.C3Envelope:
          return PaperSize.EnvC3;
        case System.Drawing.Printing.PaperKind.C4Envelope:
          return PaperSize.EnvC4;
        case System.Drawing.Printing.PaperKind.C6Envelope:
          return PaperSize.EnvC6;
        case System.Drawing.Printing.PaperKind.C65Envelope:
          return PaperSize.EnvC65;
        case System.Drawing.Printing.PaperKind.B4Envelope:
          return PaperSize.EnvB4;
        case System.Drawing.Printing.PaperKind.B5Envelope:
          return PaperSize.EnvB5;
        case System.Drawing.Printing.PaperKind.B6Envelope:
          return PaperSize.EnvB6;
        case System.Drawing.Printing.PaperKind.ItalyEnvelope:
          return PaperSize.EnvItaly;
        case System.Drawing.Printing.PaperKind.MonarchEnvelope:
          return PaperSize.EnvMonarch;
        case System.Drawing.Printing.PaperKind.PersonalEnvelope:
          return PaperSize.EnvPersonal;
        case System.Drawing.Printing.PaperKind.USStandardFanfold:
          return PaperSize.FanfoldUS;
        case System.Drawing.Printing.PaperKind.GermanStandardFanfold:
          return PaperSize.FanfoldStdGerman;
        case System.Drawing.Printing.PaperKind.GermanLegalFanfold:
          return PaperSize.FanfoldLglGerman;
        default:
          return PaperSize.Letter;
      }
    }

    /// <summary>
    /// Protocol form of the paper source; unlisted kinds such as Custom or FormSource go out as
    /// Auto.
    /// </summary>
    private PaperSource getDgPaperSource(System.Drawing.Printing.PaperSourceKind paperSource)
    {
      switch (paperSource)
      {
        case System.Drawing.Printing.PaperSourceKind.AutomaticFeed:
          return PaperSource.Auto;
        case System.Drawing.Printing.PaperSourceKind.Cassette:
          return PaperSource.Cassette;
        case System.Drawing.Printing.PaperSourceKind.Envelope:
          return PaperSource.Envelope;
        case System.Drawing.Printing.PaperSourceKind.ManualFeed:
          return PaperSource.EnvManual;
        case System.Drawing.Printing.PaperSourceKind.LargeCapacity:
          return PaperSource.LargeCapacity;
        case System.Drawing.Printing.PaperSourceKind.LargeFormat:
          return PaperSource.LargeFMT;
        case System.Drawing.Printing.PaperSourceKind.Lower:
          return PaperSource.Lower;
        case System.Drawing.Printing.PaperSourceKind.Manual:
          return PaperSource.Manual;
        case System.Drawing.Printing.PaperSourceKind.Middle:
          return PaperSource.Middle;
        case System.Drawing.Printing.PaperSourceKind.SmallFormat:
          return PaperSource.SmallFMT;
        case System.Drawing.Printing.PaperSourceKind.TractorFeed:
          return PaperSource.Tractor;
        case System.Drawing.Printing.PaperSourceKind.Upper:
          return PaperSource.Upper;
        default:
          return PaperSource.Auto;
      }
    }

    /// <summary>
    /// Protocol form of the resolution kind; Custom and any other unlisted value go out as Medium.
    /// </summary>
    private PrintQuality getDgPrintQuality(System.Drawing.Printing.PrinterResolutionKind resolution)
    {
      switch (resolution)
      {
        case System.Drawing.Printing.PrinterResolutionKind.Draft:
          return PrintQuality.Draft;
        case System.Drawing.Printing.PrinterResolutionKind.High:
          return PrintQuality.High;
        case System.Drawing.Printing.PrinterResolutionKind.Low:
          return PrintQuality.Low;
        case System.Drawing.Printing.PrinterResolutionKind.Medium:
          return PrintQuality.Medium;
        default:
          return PrintQuality.Medium;
      }
    }

    /// <summary>
    /// Protocol form of the duplex mode; Default and any unlisted value go out as Simplex.
    /// </summary>
    private PrintDuplex getDgDuplex(System.Drawing.Printing.Duplex duplex)
    {
      switch (duplex)
      {
        case System.Drawing.Printing.Duplex.Simplex:
          return PrintDuplex.Simplex;
        case System.Drawing.Printing.Duplex.Horizontal:
          return PrintDuplex.Horizontal;
        case System.Drawing.Printing.Duplex.Vertical:
          return PrintDuplex.Vertical;
        default:
          return PrintDuplex.Simplex;
      }
    }
  }
}
