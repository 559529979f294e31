/*
 * Converts a field's type description to and from a DataLink stream. NetFormatFieldTypeChild
 * writes a data-type byte, then what that type needs: a length, a representation or format byte,
 * integer digits and scale, or, for Print fields, a rectangle, class info and a print-data block.
 * NetFormatFieldType just passes both directions to this child. Peers below
 * UnicodeBooleanPeerVersion get Unicode sent as Hex, with a byte length and a DBCS-format byte,
 * and get a Boolean length of 1. Read works out several lengths instead of reading them, for date,
 * time and timestamp types and for Binary, Packed and Zoned fields.
 */
using System;
using System.Xml;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
  /// <summary>
  /// Print data is a presence byte followed, when present, by an empty name string and then the
  /// type, text, default, headings and reference parts.
  /// </summary>
  class NetPrintDataElement : PrintDataElementConverter, Serializeable
  {
      protected override Func<FormatFieldType> FieldTypeGen { get { return () => new NetFormatFieldType(Element); } }
      protected override Func<FileDefText> TextGen { get { return () => new NetFileDefText(Element, TextElementName); } }
      protected override Func<DefaultValueNode> DefaultValueGen { get { return () => new NetDefaultValueNode(Element, DataType); } }
      protected override Func<HeadingsElementConverter> HeadingsGen { get { return () => new NetHeadingsElement(Element); } }
      protected override Func<ReferenceNode> ReferenceGen { get { return () => new NetReferenceNode(Element, false); } }
 
      //*******************
      //* .NET Ctor
      //*******************

      public NetPrintDataElement(XmlNode container) : base (container) {}
      //************************
      //* Casting properties
      //************************
      private NetFileDefText NetText { get { return (NetFileDefText)Text; } }
      private NetDefaultValueNode NetDefault { get { return (NetDefaultValueNode)Default; } }
      private NetReferenceNode NetReference { get { return (NetReferenceNode)Reference; } }
      private NetHeadingsElement NetHeadings { get { return (NetHeadingsElement)Headings; } }
      private NetFormatFieldType NetFieldType { get { return (NetFormatFieldType)FieldType; } }
      //*******************
      //*    Serializable
      //*******************
      #region Serializable

      public void Write(DataLink dl)
      {
        dl.PutByte(IsNull == false ? (byte)1 : (byte)0);
        if (IsNull == false)
        {
          // An empty name string keeps the layout in place; Read consumes it and throws it away.
          PersistStrWrap pzs = new PersistStrWrap(string.Empty);    // the element name - unused
          pzs.Write(dl);
          NetFieldType.Write(dl);
          NetText.Write(dl);
          NetDefault.Write(dl);
          NetHeadings.Write(dl);
          NetReference.Write(dl);
        }
      }
      public void Read(DataLink dl)
      {
        // A zero byte means null; any other value means the block follows.
        IsNull = dl.GetByte() == 0;
        if (IsNull == false)
        {
          PersistStrWrap pzs = new PersistStrWrap();
          pzs.Read(dl);
          NetFieldType.Read(dl);
          NetText.Read(dl);
          NetDefault.Read(dl);
          NetHeadings.Read(dl);
          NetReference.Read(dl);
        }
      }
      #endregion Serializable
    }
  class NetFormatFieldTypeChild : FormatFieldTypeChild, Serializeable
  {
      /// <summary>
      /// Peers below this version get the older Unicode and Boolean encoding.
      /// </summary>
      private const int UnicodeBooleanPeerVersion = 0x05000006;

      protected override Func<PrintDataElementConverter> PrintDataGen { get { return () => new NetPrintDataElement(Element); } } 
      protected override Func<RectangleDef> RectangleGen { get { return () => new NetRectangleDef(Element); } }
      protected override Func<ClassInfoDef> ClassInfoGen { get { return () => new NetClassInfoDef(Element); } }
    
    //*******************
    //* .NET Ctor
    //*******************

    public NetFormatFieldTypeChild(XmlNode container) : base (container) { }
    //************************
    //* Casting properties
    //************************
    private NetRectangleDef NetRectangleDef { get { return (NetRectangleDef)RectangleDef; } }
    private NetClassInfoDef NetClassInfo { get { return (NetClassInfoDef)ClassInfo; } }
    private NetPrintDataElement NetPrintData { get { return (NetPrintDataElement)PrintData; } }

    //*******************
    //*  Serialization
    //*******************

    #region Serializable

    public void Write(DataLink dl)
    {
      // FieldType
      if (FieldType == DataTypes.Boolean && (int)dl.PeerVersion < UnicodeBooleanPeerVersion)
        dl.PutByte((byte)DataTypes.Boolean);
      else if (FieldType == DataTypes.Unicode && (int)dl.PeerVersion < UnicodeBooleanPeerVersion)
        dl.PutByte((byte)DataTypes.Hex);
      else
        dl.PutByte((byte)FieldType);
      // FieldLength
      switch (FieldType)
      {
          // Lengths for Char, Hex and DBCS are sent unchanged.
          case DataTypes.Char:
          case DataTypes.Hex:
          case DataTypes.DBCS:
              dl.PutShort(FieldLength);
              break;
          // Newer peers get the Unicode length in characters (FieldLength / 2) and Read doubles
          // it, so a 20-byte field is sent as 10 and read back as 20. Older peers get the length
          // in bytes.
          case DataTypes.Unicode:
              if ((int)dl.PeerVersion < UnicodeBooleanPeerVersion)
                  dl.PutShort(FieldLength);
              else
                  dl.PutShort(FieldLength / 2);
              break;
          // Older peers always get a Boolean length of 1.
          case DataTypes.Boolean:
              if ((int)dl.PeerVersion < UnicodeBooleanPeerVersion)
                  dl.PutShort(1);
              else
                  dl.PutShort(FieldLength);
              break;
      }
      switch (FieldType)
      {
          case DataTypes.DBCS:
              dl.PutByte((byte)DbcsFormat);
              break;
          // Only older peers get a DbcsFormat.None byte for Unicode, to match the Hex type byte
          // they were sent.
          case DataTypes.Unicode:
              if ((int)dl.PeerVersion < UnicodeBooleanPeerVersion)
              {
                  dl.PutByte((byte)DbcsFormat.None);
                  break;
              }
              break;
          case DataTypes.Date:
          case DataTypes.Time:
          case DataTypes.Timestamp:
              // The format comes from the dateTimeFormat attribute, defaulting to "iso". No length
              // is written for these types, because Read derives it from the format.
              string strDfdFormat = "iso";
              DateTimeFormat dtfieldFormat = DateTimeTimestampElement.GetFormatEnum(GetAttribute("dateTimeFormat", strDfdFormat));
              dl.PutByte((byte)dtfieldFormat);
              break;
          case DataTypes.Float:
          case DataTypes.Integer:
              dl.PutByte((byte)BiRep);
              break;
          case DataTypes.Packed:
          case DataTypes.Zoned:
          case DataTypes.Binary:
              // Sends integer digits and scale. For example, precision 9 with scale 2 gives bytes
              // 7 and 2, and Read rebuilds 7 + 2 = 9.
              dl.PutByte((byte)(Precision - Scale));
              dl.PutByte((byte)Scale);
              switch (FieldType)
              {
                  case DataTypes.Packed:
                  case DataTypes.Zoned:
                      // Packed and Zoned send their representation as a long and Binary as a byte;
                      // Read uses the same widths.
                      dl.PutLong((int)ZpRep);
                      break;
                  case DataTypes.Binary:
                      dl.PutByte((byte)BiRep);
                      break;
              }
              break;
          case DataTypes.Print:
              // Print fields write the rectangle, class info and print data in that order, each
              // built from a new Net object over Element.
              NetRectangleDef netRectDef = new NetRectangleDef(Element);

              netRectDef.Write(dl);
              NetClassInfoDef netClassInfoDef = new NetClassInfoDef(Element);
              netClassInfoDef.Write(dl);
              NetPrintDataElement netPrintDataElement = new NetPrintDataElement(Element);
              netPrintDataElement.Write(dl);
              break;
      }
    }
    public void Read(DataLink dl)
    {
      // For types with no case below, only the type byte is consumed.
      FieldType = (DataTypes)dl.GetByte();
      switch (FieldType)
      {
          // The Unicode length arrives in characters and is stored in bytes.
          case DataTypes.Unicode:
              var len = dl.GetShort();
              FieldLength = len * 2;
              break;
          case DataTypes.Boolean:
              FieldLength = dl.GetShort();
              break;
          case DataTypes.Char:
          case DataTypes.Hex:
              FieldLength = dl.GetShort();
              break;
          case DataTypes.DBCS:
              FieldLength = dl.GetShort();
              DbcsFormat = (DbcsFormat)dl.GetByte();
              break;
          case DataTypes.Date:
          case DataTypes.Time:
          case DataTypes.Timestamp:
              DtFormat = (DateTimeFormat)dl.GetByte();
              // Format bytes outside ISO..HMS fall back to ISO.
              if (DtFormat < DateTimeFormat.ISO || DtFormat > DateTimeFormat.HMS)
                  DtFormat = DateTimeFormat.ISO;
              switch (FieldType)
              {
                  // A timestamp always ends up ISO, whatever format byte arrived, and its length
                  // comes from TimestampField.
                  case DataTypes.Timestamp:
                      FieldLength = TimestampField.GetByteLength();
                      DtFormat = DateTimeFormat.ISO;
                      break;
                  case DataTypes.Time:
                      FieldLength = TimeField.GetByteLength(DtFormat);
                      break;
                  default/*.Date*/:
                      FieldLength = DateField.GetByteLength(DtFormat);
                      break;
              }
              break;
          case DataTypes.Integer:
              FieldLength = dl.GetShort();
              BiRep = (FormatDef.BIRep)dl.GetByte();
              break;
          case DataTypes.Float:
              FieldLength = dl.GetShort();
              BiRep = (FormatDef.BIRep)dl.GetByte();
              break;
          case DataTypes.Packed:
          case DataTypes.Zoned:
          case DataTypes.Binary:
              {
                  // The first byte is the integer digits and the second is the scale; precision is
                  // their sum.
                  int i = dl.GetByte();
                  Scale = dl.GetByte();
                  Precision = i + Scale;

                  switch (FieldType)
                  {
                      case DataTypes.Binary:
                          // Binary length is 4 when precision is above 4 and 2 otherwise; for
                          // example, precision 5 gives 4 and precision 3 gives 2.
                          FieldLength = ((Precision > 4) ? 4 : 2);
                          BiRep = (FormatDef.BIRep)dl.GetByte();
                          break;
                      case DataTypes.Packed:
                          PackedField pf = new PackedField(Precision, Scale, 0);
                          // After the length is computed, precision and scale are copied back from
                          // PackedField, so any values it settles on replace the ones read.
                          FieldLength = pf.GetByteLength(dl);
                          Precision = pf.Precision;
                          Scale = pf.Scale;
                          ZpRep = (FormatDef.ZPRep)dl.GetLong();
                          break;
                      case DataTypes.Zoned:
                          ZonedField z = new ZonedField(Precision, Scale, 0);
                          // A Zoned field's length equals the precision held by ZonedField.
                          FieldLength = z.Precision;
                          ZpRep = (FormatDef.ZPRep)dl.GetLong();
                          break;
                  }
              }
              break;
          case DataTypes.Print:

            NetRectangleDef.Read(dl);
            NetClassInfo.Read(dl);
            NetPrintData.Read(dl);
            // A Print field's length comes from its print data, or is zero when the print data is
            // null.
            FieldLength = (PrintData.IsNull) ? 0 : PrintData.FieldLength;
            break;
      }
    }

    #endregion Serializable
  }

    class NetFormatFieldType : FormatFieldType, Serializeable
    {
        /// <summary>
        /// ChildGen makes the child a NetFormatFieldTypeChild, which the NetChild cast relies on.
        /// </summary>
        protected override Func<FormatFieldTypeChild> ChildGen { get { return () => new NetFormatFieldTypeChild(Element); } }
        //***********************
        // casting property
        //***********************"
        private NetFormatFieldTypeChild NetChild { get { return (NetFormatFieldTypeChild)Child; } }

        //*******************
        //* .NET CTOR
        //*******************

        public NetFormatFieldType(XmlNode container) : base(container) { }

        //*******************
        //*  Serialization
        //*******************

        #region Serializable

        public void Write(DataLink dl)
        {
            NetChild.Write(dl);
        }
        public void Read(DataLink dl)
        {
            NetChild.Read(dl);
        }

        #endregion Serializable
    }

}
