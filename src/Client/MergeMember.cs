/*
 * Presents all members of a file as a single member-like object. Metadata, dates, ownership,
 * authorities and names come from one "star" member: the member named like the file, or else the
 * first member. Record counts and mutating operations throw NotSupportedException. XML export is
 * the only place every member is used: WriteXmlContent writes one data element holding the records
 * of each real member in turn through MemberHelper.DumpDataAsXml.
 */
namespace CYRIVO.DataGate.Client {
    using CYRIVO.DataGate.Common;
    using System;
    using System.Security.Principal;
    using System.Security.AccessControl;
    using System.Xml;
    using System.Collections.Generic;
    using System.Linq;

    internal class MergeMember : AdgObject, IMember {
        readonly IFileObject  m_file;
        readonly IMember      m_starMbr;

        /// <summary>
        /// Prefers a member whose base name matches the file's base name, ignoring case. Example:
        /// file CUST with members A and CUST picks CUST; with members A and B it picks A; a file
        /// with no members yields null.
        /// </summary>
        private static IMember GetStarMember(IFileObject file) {
            var members = file.MemberObjects;
            var starMbr = members.FirstOrDefault( m => string.Equals(m.Basename, file.Basename, StringComparison.OrdinalIgnoreCase) );
            if ( starMbr == null && members.Any() ) starMbr = members.First();
            return starMbr;
        }
        public MergeMember(IFileObject file) :

            // Merged 'view' has the same name as merged 'file'
            //
            // Place in the same namespace as the file
            //
            // Create reference to the file
            // and a reference to the member that has the same name as the file. It will actually carry out all operations
            // (other than data) with this member.
            base(file.Connection, file.ToString() + "/" +  GetStarMember(file).Basename)  {
            this.m_file = file;
            this.m_starMbr = GetStarMember(file);
        }

        // IMember items
        Int64 IMember.ActiveRecords  { get { throw new NotSupportedException(); } }
        /// <summary>
        /// These IMember members throw NotSupportedException. Export reads ActiveRecords from each
        /// real member, not from this object.
        /// </summary>
        Int64 IMember.DeletedRecords { get { throw new NotSupportedException(); } }
        string IMember.Extension     { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        void IMember.Clear() { throw new NotSupportedException(); }
        void IMember.Initialize(InitMemberOptions Options, Int64 Records) { throw new NotSupportedException(); }

        // *******  AdgObject abstract members having merge-specific implementations

        // The following properties must be overridden to enable correct sorting in the tree view
        // Same object id as star member
        public override Int32 ObjectID { get { return m_starMbr.ObjectID; } }
        /// <summary>
        /// The parent is the file itself, so this view sorts under the file.
        /// </summary>
        public override Int32 ParentID { get { return m_file.ObjectID; } }

        public override IEnumerable<Dependent> DependentObjects {
            get { return  this.m_starMbr.DependentObjects; }
        }
        public override IEnumerable<string> BaseObjects {
            get { return this.m_starMbr.BaseObjects; }
            set { throw new NotSupportedException(); }
        }
        public override string Text {
            get { return this.m_starMbr.Text; }
            set { throw new NotSupportedException(); }
        }
        public override DateTime DateCreated {
            get { return this.m_starMbr.DateCreated; }
        }
        public override DateTime DateModified {
            get { return this.m_starMbr.DateModified; }
        }
        public override DateTime DateReferenced {
            get { return this.m_starMbr.DateReferenced; }
        }
        public override bool IsSystemObject {
            get { return this.m_starMbr.IsSystemObject; }
        }

        public override bool OwnerIsGroup {
            get { return this.m_starMbr.OwnerIsGroup; }
        }
        public override string Owner {
            get { return this.m_starMbr.Owner; }
        }
        public override string PrimaryGroup {
            get { return this.m_starMbr.PrimaryGroup;  }
        }
        public override IEnumerable<AuthorityEntry> Authorities {
            get { return  this.m_starMbr.Authorities; }
            set { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Creation, duplication, locking, moving, renaming, removal and authority changes all
        /// throw NotSupportedException.
        /// </summary>
        public override void Create() { throw new NotSupportedException(); }
        public override void DuplicateImpl(string ScopePath, string SubDirectory, string BaseName, string TargetPath, 
                                                        string NewName, DuplicateOptions options) { 
            throw new NotSupportedException();
        }
        
        public override void GrantAuthority( string userName, AuthorityTypes authorityType ) { throw new NotSupportedException(); }
        public override bool HasLock( ShareTypes ShareType ) { throw new NotSupportedException(); }
        public override void Lock( ShareTypes ShareType,  WaitOptions WaitOption,  Int16 WaitTime ) { throw new NotSupportedException(); }
        public override void MoveTo( string NewPathName ) { throw new NotSupportedException(); }
        public override void Remove() { throw new NotSupportedException(); }
        public override void Rename( string NewName ) { throw new NotSupportedException(); }
        public override void RevokeAuthority( string userName, AuthorityTypes authorityType ) { throw new NotSupportedException(); }
        public override void Unlock( ShareTypes ShareType ) { throw new NotSupportedException(); }

        // Merged member Xml Schema ID is the db2 member schema ID
        public override AdgObjectElement SchemaID
        {
            get { return MbrObjectElement.Default; }
        }

        public override CYRIVO.DataGate.Common.AdgObjectTypes AdgObjectType
        {
            get { return AdgObjectTypes.Member; }
        }

        public override CYRIVO.DataGate.Common.AdgSubTypes AdgSubType
        {
            get { return this.m_starMbr.AdgSubType; }
        }

        /// <summary>
        /// Unlike the throwing setters of Text, BaseObjects and Authorities, assigning BasesXml is
        /// passed on to the star member.
        /// </summary>
        public override XmlDocument BasesXml
        {
            get
            {
                return this.m_starMbr.BasesXml;
            }
            set
            {
                this.m_starMbr.BasesXml = value;
            }
        }

        public override IEnumerable<IAdgObject> ChildObjects {
            get {
                return this.m_starMbr.ChildObjects;
            }
        }

        /// <summary>
        /// Path resolution and the server name are the star member's, so anything that uses them
        /// addresses that one member.
        /// </summary>
        public override string ResolvePathName() {
            return this.m_starMbr.ResolvePathName();
        }
        public override string NameOnServer {
            get {
                return this.m_starMbr.NameOnServer;
            }
        }

        // --------  Overrides using both object types [mbr and file] ---  //

        // Create data element, write all records from each contained member
        internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx) {
            base.WriteXmlContent(writer, ctx); // base emits the tag and attrs and directs processing to the mbr-specific member writer [this class]

            // The base call above has already written the tag and attributes. With WithData, the
            // records of every member that is not a MergeMember are appended in member order, and
            // each member gets its own pass, error handling and count messages from DumpDataAsXml.
            writer.WriteStartElement("data");
            if (ctx.IsSet(XmlOptions.WithData)) {
                // Merge views are filtered out so that only real members contribute records.
                var mbrs = from m in this.m_file.MemberObjects.OfType<IMember>() where !(m is MergeMember) select m;
                foreach ( var mbr in mbrs ) MemberHelper<MergeMember>.DumpDataAsXml(mbr, writer, ctx);
            }
            writer.WriteEndElement();
            ctx.InfoDbg(this, XmlInfoMsgType.EndWriteMember);
        }
    }
}
