/*
 * Holds one open file's status, read once from a ClientDataLink in a fixed order: ValidFields,
 * ObjectID, path, I/O count, access mode, share type, RRN and status name.
 */
using System;

using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink
{
    internal class OpenFile : IOpenFile
    {
        public OpenFile(ClientDataLink dl)
        {
            // Holding the link's lock keeps the eight reads together, so other code that locks the
            // same link cannot interleave; the order must match the sender's.
            lock (dl)
            {
                ValidFields = IntWrap.Get(dl);
                ObjectID    = IntWrap.Get(dl);
                Path        = PathWrap.Get(dl);
                IOCount     = IntWrap.Get(dl);
                AccessMode  = (AccessMode)IntWrap.Get(dl);
                ShareType   = (ShareTypes)IntWrap.Get(dl);
                RRN         = IntWrap.Get(dl);
                Status      = NameWrap.Get(dl);
            }
        }

        public string         Path        { get; }
        public int            IOCount     { get; }
        public AccessMode     AccessMode  { get; }
        public ShareTypes     ShareType   { get; }
        public Int64          RRN         { get; }
        public string         Status      { get; }
        public int            ObjectID    { get; }
        public int            ValidFields { get; }

        public override string ToString() { return this.Path; }
    }
}
