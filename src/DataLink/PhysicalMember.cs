/*
 * Reads a physical member's status from a ClientDataLink into read-only properties. The
 * constructor reuses one wrapper per wire type, calling Read and then taking Value, and decodes
 * fifteen fields in the sender's order, ending with the record length as a short. Unlike OpenFile,
 * it takes no lock on the link.
 */
using System;

using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
    internal class PhysicalMember : IPhysicalMember
    {
        public PhysicalMember(ClientDataLink dl)
        {
            // Reusing the wrappers works because each Value is taken out before the next Read; the
            // char values become new strings.
            IntWrap     iWrap    = new IntWrap();
            ShortWrap   sWrap    = new ShortWrap();
            PathWrap    pathWrap = new PathWrap(String.Empty);
            NameWrap    nameWrap = new NameWrap(String.Empty);

            iWrap.   Read(dl); ValidFields  = iWrap.Value;
            iWrap.   Read(dl); ObjectID     = iWrap.Value;
            pathWrap.Read(dl); Path         = new string(pathWrap.Value);
            // The int is narrowed to its low byte before the enum cast; for example, 0x105 becomes
            // 5.
            iWrap.   Read(dl); Type         = (AdgObjectTypes)((byte)iWrap.Value);
            nameWrap.Read(dl); Status       = new string(nameWrap.Value);
            iWrap.   Read(dl); Clients      = iWrap.Value;
            iWrap.   Read(dl); TotalShareReads = iWrap.Value;
            iWrap.   Read(dl); ExclusiveRecordLocks = iWrap.Value;
            iWrap.   Read(dl); WaitsRecord     = iWrap.Value;
            // This read order, not the property declaration order, is what must match the wire:
            // UnlockedShareReads comes before UnlockedExclusives.
            iWrap.   Read(dl); UnlockedShareReads = iWrap.Value;
            iWrap.   Read(dl); UnlockedExclusives    = iWrap.Value;
            iWrap.   Read(dl); Patients     = iWrap.Value;
            iWrap.   Read(dl); RRN          = iWrap.Value;
            iWrap.   Read(dl); DeletedRecords = iWrap.Value;
            sWrap.   Read(dl); UserRecordLength = sWrap.Value;
        }

        public int    ValidFields          { get; }
        public int    ObjectID             { get; }
        public int    Clients              { get; }
        public int    TotalShareReads      { get; }
        public int    ExclusiveRecordLocks { get; }
        public int    WaitsRecord          { get; }
        public int    UnlockedExclusives   { get; }
        public int    UnlockedShareReads   { get; }
        public int    Patients             { get; }
        public Int64  RRN                  { get; }
        public int    DeletedRecords       { get; }

        public AdgObjectTypes Type         { get; }
        public string Path                 { get; }
        public string Status               { get; }

        public int    UserRecordLength     { get; }
    }
}
