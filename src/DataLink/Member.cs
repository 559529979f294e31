/*
 * Member wraps one server file member and turns each operation into a request on the connection's
 * current DataLink. Public operations bracket each call with Prepare and a Complete in finally, so
 * Complete runs even when the call throws. Record counts and the extension are fetched together
 * and cached behind a flag that Clear resets, and the extension setter updates that cache. XML
 * reading and writing, the schema identifier and disposal pass through a MemberHelper created in
 * the constructor.
 */
using System;
using System.Xml;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Client;

namespace CYRIVO.DataGate.DataLink {

  /// <summary>
  /// Represents a DataGate File Member.
  /// </summary>
  #region Documentation
  /// <include file='doc/ClientDoc.xml' path='doc/Member/class/*' />
  #endregion
  internal class Member : DataLinkObject, IMember {

    /// <summary>
    /// Set only after a GetMemberAttr reply has been read, so a failed fetch is tried again on the
    /// next property access.
    /// </summary>
    private bool m_memberAttributesRetrieved;
    private long m_cActiveRecords;
    private long m_cDeletedRecords;
    private string m_extension;
    private MemberHelper<Member> m_helper;

    #region DataGate.Member ctors

    /// <include file='doc/ClientDoc.xml' path='doc/Member/ctor/*' />
    public Member(AdgConnection cn, string PathName)
      : base(cn, PathName, AdgObjectTypes.Member) {
      m_helper = new MemberHelper<Member>(this);
      m_memberAttributesRetrieved = false;
    }

    #endregion

    #region DataGate.Member Properties

    /// <include file='doc/ClientDoc.xml' path='doc/Member/ActiveRecords/*' />
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public long ActiveRecords {
      get {
        GetMemberAttributes();
        return m_cActiveRecords;
      }
    }

    /// <include file='doc/ClientDoc.xml' path='doc/Member/DeletedRecords/*' />
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public long DeletedRecords {
      get {
        GetMemberAttributes();
        return m_cDeletedRecords;
      }
    }

    /// <include file='doc/ClientDoc.xml' path='doc/Member/Extension/*' />
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string Extension {
      get {
        GetMemberAttributes();
        return m_extension;
      }
      set {
        if (value == null) {
          throw new dgException(dgErrorNumber.dgEINVARG);
        }
        try {
          Prepare();
          string val = value;
          // Values of 16 or more characters are cut to their first 15. A 20-character value
          // therefore sends 15 characters, and a 15-character value is sent whole.
          if (val.Length >= 16) {
            val = value.Substring(0, 15);
          }
          var dl = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
          dl.CallOutParms(MsgID.SetMemberExtension,
             (DataLink dlink) => {
               PathWrap.Put(dlink, m_pathname);
               DgStringWrap.Put(dlink, val);
             }, null);
          // The cache is updated once the server has taken the value. If attributes were not
          // yet retrieved, the next read fetches them and overwrites this value.
          m_extension = val;
        }

        finally {
          Complete();
        }
      }
    }
    #endregion

    #region GetMemberAttributes
    private void GetMemberAttributes() {
      if (m_memberAttributesRetrieved) {
        return;
      }
      try {
        Prepare();
        var file = new DgStringWrap("");
        var path = new PathWrap(m_pathname);
        var dl = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
        dl.Call(MsgID.GetMemberAttr,
              path.Write,
              (DataLink dlink) => {
                // The reply fields must be consumed in this order; the two trailing longs are read
                // only to step past them.
                m_extension = DgStringWrap.Get(dlink);
                m_cActiveRecords = dlink.GetLong();
                m_cDeletedRecords = dlink.GetLong();
                dlink.GetLong();
                dlink.GetLong();
                m_memberAttributesRetrieved = true;
              }, null);
      }

      finally {
        Complete();
      }
    }
    #endregion

    #region DataGate.Member Methods

    /// <include file='doc/ClientDoc.xml' path='doc/Member/Clear/*' />
    public void Clear() {
      try {
        Prepare();
        var path = new PathWrap(m_pathname);
        var dl = (Connection.SourceProvider as DataLinkSource).CurrentDataLink;
        dl.CallOutParms(MsgID.ClearMember, path.Write, null);
        m_memberAttributesRetrieved = false;
      }

      finally {
        Complete();
      }
    }
    /// <summary>
    /// Create a new physical or logical data base file
    /// </summary>
    /// <exclude />
    protected override void Createx() {
      StringBuilder fileName;
      StringBuilder memberName;
      // The path is split into file and member names, which are sent as separate values.
      PathUtil.SplitName(m_pathname, out fileName, out memberName);
      var sProvider = Connection.SourceProvider as DataLinkSource;
      //  If there's no join or select clauses, then add a physical file.
      if (Enumerable.Any(BaseObjects) == false) {
        sProvider.CurrentDataLink.CallOutParms(MsgID.AddPhysicalMember,
          (DataLink dl) => {
            PathWrap.Put(dl, fileName.ToString());
            NameWrap.Put(dl, memberName.ToString());
          }, null);
      }
      else {
        //  We have a logical file
        sProvider.CurrentDataLink.CallOutParms(MsgID.AddLogicalMember,
          (DataLink dl) => {
            PathWrap.Put(dl, fileName.ToString());
            NameWrap.Put(dl, memberName.ToString());
            // The base object count goes out as one byte ahead of the names, so it must stay below
            // 256.
            ByteWrap.Put(dl, (byte)BaseObjects.Count<string>());
            StringArrayWrap.Put(dl, BaseObjects);
          }, null);
      }
    }

    /// <include file='doc/ClientDoc.xml' path='doc/Member/Initial/*' />
    public void Initialize(InitMemberOptions Options, long Records) {
      try {
        Prepare();
        var sProvider = Connection.SourceProvider as DataLinkSource;
        sProvider.CurrentDataLink.CallOutParms(MsgID.InitMember,
          (DataLink dl) => {
            PathWrap.Put(dl, m_pathname);
            IntWrap.Put(dl, (int)Options);
            // Records is narrowed to int, so counts above int.MaxValue do not reach the server
            // intact.
            IntWrap.Put(dl, (int)Records);
          }, null);
      }

      finally {
        Complete();
      }
    }
    #endregion

    #region DataGate.Member Selected Protected Methods
    internal override void ReadXmlContent(XmlReader reader, ReadXmlContext ctx) {
      // Base content is read first, then the helper reads its creation details from the same
      // reader position.
      base.ReadXmlContent(reader, ctx);
      m_helper.ReadXmlCreate(reader, ctx);
    }
    #endregion

    #region DataGate.Member Overriden Methods

    internal override bool ReadXmlAttributes(XmlReader reader, string newName, ReadXmlContext ctx) {
      bool isAdgObject = base.ReadXmlAttributes(reader, newName, ctx);
      // The helper sees the attributes only when the base class accepted the element as an object,
      // and its answer then decides the result.
      if (isAdgObject) {
        isAdgObject = m_helper.ReadXmlAttributes(reader, newName, ctx);
      }
      return isAdgObject;
    }
    
    protected internal override WriteXmlContext GetWriteXmlContext(XmlOptions options, XmlCancelEventHandler hndlr, OpenFileAdapterDelegate opener) {
      return m_helper.GetWriteXmlContext(options, hndlr, opener);
    }

    internal override void WriteXmlContent(XmlWriter writer, WriteXmlContext ctx) {
      base.WriteXmlContent(writer, ctx);
      m_helper.WriteXmlContent(writer, ctx);
    }

    #region DataGate.AdgObject Overriden Properties
    /// <summary>
    /// Returns DGMEMBER schema identifier of the current schema version.
    /// </summary>
    public override AdgObjectElement SchemaID {
      get { return m_helper.SchemaID; }
    }
    #endregion
    #endregion
    #region IAdgObject Members

    public override IEnumerable<IAdgObject> ChildObjects {
      get { return Enumerable.Empty<IAdgObject>(); }
    }

    protected override void Dispose(bool isDisposing) {
      MemberHelper<Member> memberHelper = m_helper;
      // The helper field is cleared before the helper is disposed, so a second Dispose finds null
      // and skips it.
      m_helper = null;
      if (memberHelper != null) {
        ((IDisposable)memberHelper).Dispose();
      }
      base.Dispose(isDisposing);
    }

    #endregion
  }
}
