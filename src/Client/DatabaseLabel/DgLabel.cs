namespace CYRIVO.DataGate.Client.DatabaseLabel
{
    /// <summary>
    /// Database-Name (aka label by 3.x programmers) is a different concept in DataGate than it was in System/38 and AS/400. 
    /// DataGate is a Windows program so it can support a little more flexibilty in how Database-Name's are managed.
    /// </summary>
    internal class DgLabel : ILabel
    {

        /// <summary>
        /// Recomputed from the properties on every read, so it always matches their current values.
        /// </summary>
        public int LabelFlags  { get { return GetServerFlags(this); } }

        /// <summary>
        /// A null label and a label with a null or empty Name both count as empty.
        /// </summary>
        public static bool IsEmpty(ILabel label) { return label == null || string.IsNullOrEmpty(label.Name); }

        /// <summary>
        /// Packs the booleans into the server's flags column. Level20 plus IsOpen gives 0x2 | 0x4 =
        /// 0x6. The constructor taking serverFlags must test the same bits, or a round trip loses
        /// flags.
        /// </summary>
        public static int GetServerFlags(ILabel label)
        {
            // AutoRecover uses the sign bit, so any label with it set yields a negative int.
            // Example: AutoRecover alone gives int.MinValue.
            return 0
                | (label.Level20 ? 0x2 : 0)
                | (label.IsOpen ? 0x4 : 0)
                | (label.UniqueQtemp ? 0x10 : 0)
                | (label.AutoRecover ? unchecked((int)0x80000000) : 0)
                | (label.Offline ? 0x40000000 : 0)
                | (label.Maintenance ? 0x20000000 : 0)
                | (label.Private ? 0x10000000 : 0)
                ;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public DgLabel()
        {
            // Strings start empty rather than null, so IsEmpty and ToString behave predictably on
            // a new label.
            Text = string.Empty;
            RootPath = string.Empty;
            Name = string.Empty;
        }

        /// <summary>
        /// Construct a label object from the flags column in DG's internal table.
        /// </summary>
        public DgLabel(int serverFlags)
        {
            // Bits not listed here are ignored. Text, Name and RootPath stay null in this
            // constructor.
            Level20 = (serverFlags & 0x2) != 0 ? true : false;
            IsOpen = (serverFlags & 0x4) != 0 ? true : false;
            UniqueQtemp = (serverFlags & 0x10) != 0 ? true : false;
            // unchecked is needed because 0x80000000 does not fit in a signed int without wrapping
            // to the sign bit.
            AutoRecover = (serverFlags & unchecked((int)0x80000000)) != 0 ? true : false;
            Offline = (serverFlags & 0x40000000) != 0 ? true : false;
            Maintenance = (serverFlags & 0x20000000) != 0 ? true : false;
            Private = (serverFlags & 0x10000000) != 0 ? true : false;
        }

        /// <summary>
        /// Label's description.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Label's name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Server-side path to where logical file definitions exist and hold the descriptions of each of the database's tables.
        /// </summary>
        public string RootPath { get; set; }

        public bool Level20 { get; set; }
        public bool UniqueQtemp { get; set; }
        public bool AutoRecover { get; set; }
        /// <summary>
        /// These four can only be set from the serverFlags constructor, so the default constructor
        /// leaves them false.
        /// </summary>
        public bool IsOpen { get; }
        public bool Offline { get; }
        public bool Maintenance { get; }
        public bool Private { get; }

        /// <summary>
        /// The label's name.
        /// </summary>
        /// <returns></returns>
        public override string ToString() 
        {
            return Name;
        }
    }
}
