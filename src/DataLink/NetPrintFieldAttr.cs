/*
 * Serializes a printed field's attributes to and from a DataLink. The sequence is an optional type
 * descriptor, the field rectangle, two length-prefixed byte blocks, a library type and a library
 * name. The instance Write and Read only forward to the static Externalize and Materialize, which
 * can also be called directly with any PrintFieldAttr. Several parts depend on the data type, the
 * peer version or the library type, so any change to one method must be mirrored in the other.
 */
using System.Data;
using System.Text;

namespace CYRIVO.DataGate.DataLink
{
  using CYRIVO.DataGate.Common;

  internal class NetPrintFieldAttr : Serializeable
  {
    private readonly Common.PrintFieldAttr m_attr;

    public NetPrintFieldAttr(Common.PrintFieldAttr attr)
    {
      this.m_attr = attr;
    }

    public void Write(DataLink dl)
    {
      Externalize(dl, this.m_attr);
    }

    public void Read(DataLink dl)
    {
      Materialize(dl, this.m_attr);
    }

    internal static void Externalize(DataLink dl, Common.PrintFieldAttr attr)
    {
      // A 1 or 0 short says whether a type descriptor follows; for NoType only the 0 is sent and
      // the stream goes straight to the rectangle.
      bool hasData = attr.FieldType.DataType != DataTypes.NoType;
      dl.PutShort(hasData ? 1 : 0);

      if (hasData)
      {
        dl.PutByte((byte)attr.FieldType.DataType);

        // Size information comes first: precision and scale bytes for Binary, Packed and Zoned, or
        // a byte-length short for Char, DBCS, Hex, Float and Integer, and nothing for other types.
        switch (attr.FieldType.DataType)
        {
          case DataTypes.Binary:
          case DataTypes.Packed:
          case DataTypes.Zoned:
            dl.PutByte(attr.FieldType.Precision);
            dl.PutByte(attr.FieldType.Scale);
            break;

          case DataTypes.Char:
          case DataTypes.DBCS:
          case DataTypes.Hex:
          case DataTypes.Float:
          case DataTypes.Integer:
            dl.PutShort(attr.FieldType.ByteLength);
            break;

          default:
            break;
        }

        // One format item follows, so Binary carries both precision and scale and the reserved
        // zero byte.
        switch (attr.FieldType.DataType)
        {
          case DataTypes.DBCS:
            dl.PutByte((byte)attr.FieldType.Dbcs);
            break;

          case DataTypes.Binary:
          case DataTypes.Float:
          case DataTypes.Integer:
            // No Number Format; a zero byte is sent in its place.
            dl.PutByte(0);
            break;

          case DataTypes.Packed:
          case DataTypes.Zoned:
            dl.PutLong(attr.NumericFormat.Value);
            break;

          case DataTypes.Date:
          case DataTypes.Time:
            // Newer peers get the date/time format for Date and Time native types.
            if (dl.PeerVersion > ProtoLevel.WEB30) dl.PutByte((byte)attr.FieldType.DateTime);
            break;

          default:
            break;
        }
      }

      // The rectangle goes through a ByteOrderIgnorer wrapper rather than dl itself, and
      // Materialize reads it through the same wrapper.
      var lio = new ByteOrderIgnorer(dl);
      lio.PutLong(attr.Rectangle.Left);
      lio.PutLong(attr.Rectangle.Top);
      lio.PutLong(attr.Rectangle.Right);
      lio.PutLong(attr.Rectangle.Bottom);

      // Each byte block is prefixed with its 32-bit length, so an empty array sends only a zero
      // count.
      dl.PutLong(attr.PropData.Length);
      dl.PutBytes(attr.PropData, 0, attr.PropData.Length);
      dl.PutLong(attr.ApxClassID.Length);
      dl.PutBytes(attr.ApxClassID, 0, attr.ApxClassID.Length);
      dl.PutByte((byte)attr.ApxLibType);

      // Library types up to HostDotNet send the name's character count and then DgCharWrap
      // characters. Later types send a UTF-8 byte count and then the bytes, so a name of "é" has a
      // prefix of 1 in the first form and 2 in the second.
      if (attr.ApxLibType <= Common.ApxLibraryTypes.HostDotNet)
      {
        dl.PutLong(attr.LibName.Length);
        new DgCharWrap(attr.LibName.ToCharArray(), attr.LibName.Length).Write(dl);
      }
      else
      {
        char[] x = attr.LibName.ToCharArray();
        Encoder enc = Encoding.UTF8.GetEncoder();
        byte[] bytes = new byte[enc.GetByteCount(x, 0, x.Length, true)];
        enc.GetBytes(x, 0, x.Length, bytes, 0, true);
        dl.PutLong(bytes.Length);
        dl.PutBytes(bytes, 0, bytes.Length);
      }
    }

    internal static void Materialize(DataLink dl, Common.PrintFieldAttr attr)
    {
      attr.FieldType = new Common.FieldType();    // FieldType constructor initializes to something

      // Any nonzero flag means a descriptor follows, not only the 1 that Externalize writes.
      if (dl.GetShort() == 0)
      {
        attr.FieldType.DataType = DataTypes.NoType;
      }
      else
      {
        attr.FieldType.DataType = (DataTypes)dl.GetByte();
        switch (attr.FieldType.DataType)
        {
          case DataTypes.Binary:
          case DataTypes.Packed:
          case DataTypes.Zoned:
            attr.FieldType.Precision = dl.GetByte();
            attr.FieldType.Scale = dl.GetByte();
            break;

          case DataTypes.Char:
          case DataTypes.DBCS:
          case DataTypes.Hex:
          case DataTypes.Float:
          case DataTypes.Integer:
            attr.FieldType.ByteLength = dl.GetShort();
            break;

          default:
            break;
        }

        switch (attr.FieldType.DataType)
        {
          case DataTypes.DBCS:
            attr.FieldType.Dbcs = (DbcsFormat)dl.GetByte();
            break;

          case DataTypes.Binary:
          case DataTypes.Float:
          case DataTypes.Integer:
            dl.GetByte();    // (not in use; reserved)
            break;

          case DataTypes.Packed:
          case DataTypes.Zoned:
            attr.NumericFormat = new DecNumZPRep(dl.GetLong());
            break;

          case DataTypes.Date:
          case DataTypes.Time:
            // Peers at WEB30 or below send no format byte, so ISO is kept as the format.
            DateTimeFormat format = DateTimeFormat.ISO;
            if (dl.PeerVersion > ProtoLevel.WEB30)
              format = (DateTimeFormat)dl.GetByte();
            attr.FieldType.DateTime = format;
            break;

          default:
            break;
        }
      }

      var lio = new ByteOrderIgnorer(dl);
      attr.Rectangle = new Common.Rectangle
      {
        Left = lio.GetLong(),
        Top = lio.GetLong(),
        Right = lio.GetLong(),
        Bottom = lio.GetLong()
      };

      // Each array is sized from the received count before the bytes are read into it.
      attr.PropData = new byte[dl.GetLong()];
      dl.GetBytes(attr.PropData, 0, attr.PropData.Length);
      attr.ApxClassID = new byte[dl.GetLong()];
      dl.GetBytes(attr.ApxClassID, 0, attr.ApxClassID.Length);
      attr.ApxLibType = (Common.ApxLibraryTypes)dl.GetByte();

      // Uses the same library-type comparison as Externalize, because the length prefix counts
      // characters in one form and UTF-8 bytes in the other.
      if (attr.ApxLibType <= Common.ApxLibraryTypes.HostDotNet)
      {
        DgCharWrap cw = new DgCharWrap(dl.GetLong());
        cw.Read(dl);
        attr.LibName = new string(cw.Value);
      }
      else
      {
        Decoder dec = Encoding.UTF8.GetDecoder();
        byte[] bytes = new byte[dl.GetLong()];
        dl.GetBytes(bytes, 0, bytes.Length);
        char[] value = new char[dec.GetCharCount(bytes, 0, bytes.Length)];
        dec.GetChars(bytes, 0, bytes.Length, value, 0);
        attr.LibName = new string(value);
      }
    }
  }
}
