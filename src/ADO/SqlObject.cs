namespace CYRIVO.DataGate.ADO
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.SqlClient;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Xml;

  using CYRIVO.DataGate.Common;
  using CYRIVO.DataGate.Client;
  using CYRIVO.DataGate.Client.Properties;


  internal abstract class SqlObject : AdgObject, IDisposable, ISqlObjectName, ISqlDatabaseObject
  {
    protected static readonly DateTime s_defaultDateTime = new DateTime(0);
    protected static readonly Regex s_qtempFieldRefRegex
      = new Regex("[\\daAbBcCdDeEfF]{8}\\*FIELDREF", RegexOptions.IgnoreCase);

    private bool m_isVirtualDatabaseResolved;
    private bool? m_isInPerSessionQtemp;
    private bool m_isSqlNameParsed;
    private string m_sqlDatabaseName;
    private string m_sqlSchemaName;
    private string m_sqlObjectName;
    private string m_sqlName;
    private string m_lockName;
    private SqlMemberMode m_memberMode;
    private List<object> m_strongReferences;
    protected ObjectAttr m_objectAttr;
    protected string m_text;
    protected Authority m_authority;
    protected AuthorityEntry[] m_authorityEntries;
    protected bool m_isSystemObject;
    protected DateTime m_dateCreated;
    protected DateTime m_dateModified;
    protected DateTime m_dateReferenced;
    protected WeakReference<XmlDocument> m_basesXmlRef;

    protected abstract void Createx();

    protected abstract void ParseSqlNames();

    [Obsolete]
    public override AuthorityEntry[] AuthorityEntries
    {
      get { return Authorities.ToArray(); }
      set { Authorities = value; }
    }

    /// <summary>
    /// Gets the SQL name of the object on the server.
    /// </summary>
    public override string NameOnServer
    {
      get { return SqlName; }
    }

    public override string ResolvePathName()
    {
      // First evaluate if the original pathname has already been
      //  resolved, by testing for a null backup. If the original
      //  pathname has already been resolved, return the current
      //  resolved pathname. If not, scan the current path name for a *LIBL
      if (m_originalPathName == null)
      {
        // Save the original...
        m_originalPathName = m_pathname;

        // Trim the path name just in case..
        m_pathname = m_pathname.Trim();

        // Check if the path begins with a *LIBL..
        if (m_pathname.StartsWith("*LIBL", StringComparison.OrdinalIgnoreCase))
        {
          // Create a string builder to build the resolved pathname...
          if (m_pathname.Length > 5 && (m_pathname[5] == '/' || m_pathname[5] == '\\'))
          {
            // Example: "*LIBL/F" resolved to database LIB with owner s becomes "/LIB/[s]F", or
            // "/LIB/s.F" under the old schema syntax.
            var b = new StringBuilder("/");
            b.Append(PathHelper.SsToDgName(DatabaseName));
            if (AdgObjectType != AdgObjectTypes.Directory)
            {
              b.Append('/');

              if (!string.IsNullOrEmpty(OwnerName))
              {
                if (Dss.Default.UseOldSchemaSyntax)
                {
                  b.Append(OwnerName);
                  b.Append('.');
                }
                else
                {
                  b.Append('[');
                  b.Append(OwnerName);
                  b.Append(']');
                }
              }

              if (AdgObjectType != AdgObjectTypes.Member)
              {
                b.Append(PathHelper.SsToDgFileName(ObjectName, Source));
              }
              else
              {
                // Member paths are written as file/member, using the file and member names of the
                // SqlMember.
                SqlMember sqlMember = this as SqlMember;
                b.Append(sqlMember.FileName);
                b.Append('/');
                b.Append(sqlMember.MemberName);
              }
            }

            m_pathname = b.ToString();
          }
        }
      }

      return m_pathname;
    }

    public SqlObject(AdgConnection cn, string path, AdgObjectTypes objType, IDbTransaction transaction)
      : base(cn, path)
    {
      AdgObjectType = objType;

      m_objectAttr = null;
      m_text = null;
      m_isSystemObject = false;
      m_dateCreated = s_defaultDateTime;
      m_dateModified = s_defaultDateTime;
      m_dateReferenced = s_defaultDateTime;
      m_basesXmlRef = new WeakReference<XmlDocument>(null);
      BasesAccess = new object();

      // parsing-related members...
      m_isSqlNameParsed = false;
      m_isInPerSessionQtemp = null;
      m_isVirtualDatabaseResolved = false;

      // sql names. The simple database and object names may not fully resolve
      // The  libl and qtemp. Therefore, we will HOLD betting on resolving
      // those final three names on a demand basis.
      m_sqlDatabaseName = null;
      m_sqlSchemaName = null;
      m_sqlObjectName = null;
      m_sqlName = null;
      m_lockName = null;
      m_memberMode = SqlMemberMode.Unknown;
      m_strongReferences = null;

      Transaction = transaction;
    }

    internal void Initialize(ObjectAttr attr, string text, DateTime createTime,
      DateTime modTime, bool bIsInQtemp)
    {
      m_objectAttr = attr;
      m_text = text;
      m_dateModified = modTime;
      m_dateCreated = createTime;
      m_isInPerSessionQtemp = bIsInQtemp;
    }

    /// <summary>
    /// WeakReferences have a minor flaw in that it is up to the client to keep
    /// the object referenced alive as long as it is to be used.  This
    /// functions does exactly that in a list of strong references, and removes
    /// any weak reference when they fall out of the list.  This is a .NET
    /// constraint, as .NET does not allow for close subscription to GC handles.
    /// </summary>
    /// <typeparam name="T">Any class that we care to hold a weak reference of
    /// </typeparam>
    /// <param name="reference">Weak reference that most likely can be nulled
    /// by GC unless we do this ourselves</param>
    /// <param name="strongRef">reference to be kept alive</param>
    protected void SetStrongReference<T>(WeakReference<T> reference,
      T strongRef) where T : class
    {
      // The list is created on first use. A later call removes the previous target before the new
      // one is added, so each weak reference has at most one strong entry.
      if (m_strongReferences == null)
        m_strongReferences = new List<object>();
      else
      {
        T oldRef;
        if (reference.TryGetTarget(out oldRef) &&
            m_strongReferences.Contains(oldRef))
          m_strongReferences.Remove(oldRef);
      }

      // A null target only drops the strong entry, which lets the collector reclaim the previous
      // value.
      if (strongRef != null)
        m_strongReferences.Add(strongRef);

      reference.SetTarget(strongRef);
    }

    #region AdgObject Properties and methods...

    public override AdgObjectTypes AdgObjectType { get; }

    public override AdgSubTypes AdgSubType
    {
      // Get the ADG Sub type from the database host. Note
      // that this is NOT the BASE class AdgType mapping. It consistes
      // of the sub types that sit alongside the *TABLE base type in the
      // /QSYS.LIB/yourlib.library/*FILE.file/*YOUROBJECTS.objects pairs
      // in DssServer.
      get
      {
        ObjectAttr objectAttr = EnsureObjectAttr();
        return objectAttr.SubType;
      }
    }

    #region [Long]ObjectID Property...

    /// <summary>
    /// The ID is narrowed from long to int by a plain cast.
    /// </summary>
    public override int ObjectID { get { return (int)LongObjectID; } }

    public long LongObjectID
    {
      get
      {
        ObjectAttr objectAttr = EnsureObjectAttr();
        return objectAttr.ObjectID;
      }
    }

    #endregion

    /// <summary>
    /// True if sql type is a table, false if it is a view
    /// </summary>
    public bool IsTable
    {
      get
      {
        ObjectAttr objectAttr = EnsureObjectAttr();
        // Only SQL type 'T' is a table. Every other type counts as a view for SQL generation and
        // extended-property levels.
        return objectAttr.SqlType == 'T';
      }
    }
    public string TableOrView { get { return IsTable ? "TABLE" : "VIEW"; } }

    public override int ParentID { get { return 0; } }

    protected virtual ObjectAttr GetObjectAttr()
    {
      string cmd = SqlScript.GetAttr;
      var internalCmd = new ObjectCommand(this, cmd,
        CommandBehavior.SingleResult);
      string mediumName = PathHelper.Bracketed(OwnerNameOrDbo) + '.' +
                          PathHelper.Bracketed(ObjectName);
      internalCmd.AddInputParameter("@Filename", mediumName);
      return internalCmd.ExecFunction(rdr =>
                                      {
                                        // No row means the name does not resolve to a supported
                                        // object type.
                                        if (!rdr.HasRows || !rdr.Read())
                                          throw new dgException(
                                            dgErrorNumber.dgEmINVOTYPE);

                                        try
                                        {
                                          return new ObjectAttr
                                                 {
                                                   ObjectID = Convert
                                                     .ToInt32(rdr["objectID"],
                                                       CultureInfo.InvariantCulture),
                                                   SubType = (AdgSubTypes)
                                                     Convert.ToInt32(
                                                       rdr["fileType"],
                                                       CultureInfo.InvariantCulture),
                                                   SqlType = Convert.ToChar(
                                                     rdr["sqlType"],
                                                     CultureInfo.InvariantCulture)
                                                 };
                                        }
                                        catch
                                          when (CommandHelper.IsDBNull(rdr,
                                            "objectID") &&
                                                CommandHelper.IsDBNull(rdr,
                                                  "fileType") &&
                                                CommandHelper.IsDBNull(rdr,
                                                  "sqlType"))
                                        {
                                          throw new dgException(
                                            dgErrorNumber.dgEmNOTFND,
                                            new ArgumentException(ToString()));
                                        }
                                      });
    }

    private ObjectAttr EnsureObjectAttr()
    {
      // Attributes are fetched once and then cached; Initialize can supply them in advance.
      if (m_objectAttr == null)
        m_objectAttr = GetObjectAttr();
      return m_objectAttr;
    }

    /// retrieves the creation and modification times if needed
    private void EnsureDates()
    {
      // The server is queried only while either date still holds the default. When no row is
      // found, both dates keep the default, so the query runs again on the next read.
      if (m_dateCreated != s_defaultDateTime &&
          m_dateModified != s_defaultDateTime)
        return;

      string cmd = SqlScript.GetObjectDates;
      var objCmd = new ObjectCommand(this, cmd, CommandBehavior.SingleRow);
      objCmd.AddInputParameter("@ObjectID",
        LongObjectID.ToString(CultureInfo.InvariantCulture));

      objCmd.Exec(rdr =>
                  {
                    if (rdr.HasRows && rdr.Read())
                    {
                      m_dateCreated = Convert.ToDateTime(rdr["create_date"],
                        CultureInfo.InvariantCulture);
                      m_dateModified = Convert.ToDateTime(rdr["modify_date"],
                        CultureInfo.InvariantCulture);
                    }
                  });
    }


    public override DateTime DateCreated
    {
      get
      {
        EnsureDates();
        return m_dateCreated;
      }
    }


    public override DateTime DateModified
    {
      get
      {
        EnsureDates();
        return m_dateModified;
      }
    }


    public override DateTime DateReferenced { get { return m_dateReferenced; } }


    public override bool IsSystemObject
    {
      get { return m_isSystemObject; }
    }

    /// <summary>
    /// Base table or tables for this object. This method will fetch the base(s)
    /// from our stored procedure DataPower_DependentObjects and populate our
    /// m_bases cache with them. Subsequent calls to get Bases will be satisfied
    /// by the cached version and not make expensive server calls. Therefore to
    /// refresh bases after they may have been changed, run the BaseObjects Set
    /// with a null value before getting.
    /// </summary>
    public override IEnumerable<string> BaseObjects
    {
      get { return GetBasesInternal(); }
      set { SetBasesInternal(value?.ToArray()); }
    }

    internal IEnumerable<string> GetBasesQuery(bool bFullPath, bool bWithOwner)
    {
      return UseConnection(cn =>
      {
        var nameList = new List<(string, long)>();

        string cmd = SqlScript.GetBaseObjects;
        var objCmd = new ObjectCommand(this, cmd);
        string mediumName = PathHelper.Bracketed(OwnerName) + '.' +
                            PathHelper.Bracketed(ObjectName);
        objCmd.AddInputParameter("@OwnerDotObject", mediumName);

        objCmd.Exec(rdr =>
                    {
                      while (rdr.Read())
                      {
                        string xtype = Convert.ToString(rdr["xtype"],
                          CultureInfo.InvariantCulture);

                        // determine object type
                        if (xtype.Length != 2 ||
                            (xtype[0] != 'U' && xtype[0] != 'S'))
                          continue;

                        var pathBuilder = new StringBuilder();

                        // build path in the format libname/filename.mbrname
                        //  libname part in usual path format begins with a slash

                        if (bFullPath)
                        {
                          pathBuilder.Append('/');
                          if (IsInQtemp)
                            pathBuilder.Append("QTEMP");
                          else
                            pathBuilder.Append(
                              PathHelper.SsToDgName(DatabaseName));
                          pathBuilder.Append('/');
                        }

                        if (bWithOwner)
                        {
                          string qualifier =
                            Convert.ToString(rdr["Owner"],
                              CultureInfo.InvariantCulture);
                          if (!bFullPath)
                            pathBuilder.Append(PathHelper.Bracketed(qualifier))
                              .Append('.');
                          else if (!qualifier.Equals("DBO",
                            StringComparison.OrdinalIgnoreCase))
                          {
                            if (Dss.Default.UseOldSchemaSyntax)
                              pathBuilder.Append(qualifier).Append('.');
                            else
                              pathBuilder.Append('[').Append(qualifier)
                                .Append(']');
                          }
                        }

                        string objectName = Convert.ToString(rdr["name"],
                          CultureInfo.InvariantCulture);
                        if (!bFullPath)
                          pathBuilder.Append(PathHelper.Bracketed(objectName));
                        else
                        {
                          if (IsInQtemp)
                            objectName = objectName.Substring(8); // Remove
                                                                  // hash*name
                          pathBuilder.Append(
                            PathHelper.SsToDgFileName(objectName, Source));
                        }

                        nameList.Add((pathBuilder.ToString(),
                          Convert.ToInt64(
                            rdr["depid"], CultureInfo.InvariantCulture))); // depid is ordinal of the dependency
                      }
                    });

        // With a single base there is nothing to reorder, so the extra query is skipped.
        if (nameList.Count > 1)
        {
          // we need to re-arrange it, unless the base ID is not part of the
          // base list.
          var orderedNames = new string[nameList.Count];
          bool bIsJoin = false;

          // the GetBaseObjects gets the list of base objects and their ID.
          // Also, the list is ordered by id. If there is a join (more than one
          // base object), the primary base object's id will be greater than
          // any of the others. Using a new script that returns that one
          // value,  we can figure out if this is a join, and which of the
          // names in the default list need to be moved to the top spot.
          // The first file in the base list for SQL is the primary file

          objCmd.Script = SqlScript.GetPrimaryBase;
          // The command object is reused, so the old @OwnerDotObject parameter has to be cleared
          // before the new script runs.
          objCmd.InputParameters.Clear();
          objCmd.AddInputParameter("@Join", ObjectName);

          objCmd.Exec(rdr =>
                 {
                   // the script that retrieved the object names may not retrieve any names,
                   //  in which case we don't want to retrieve anything here.

                   if (rdr.HasRows)
                   {
                     rdr.Read(); //read max = maximum base index for this database
                     long maxId = Convert.ToInt64(rdr[0],
                       CultureInfo.InvariantCulture);
                     // GetPrimaryBase returns the maximum ID in its first row. A second row means
                     // this is not a join, and the IDs are then left in their original order.
                     if (!rdr.Read()) // if there is no second row, this is a
                       // join
                     {
                       // Slot 0 is kept for the primary base, whose ID equals maxId. All other
                       // bases fill slots from 1 upward in the order they were read.
                       int i = 1;
                       foreach ((string item1, long item2) in nameList)
                       {
                         string name = item1;
                         if (item2 != maxId)
                           orderedNames[i++] = name;
                         else
                         {
                           orderedNames[0] = name;
                           // Resetting maxId means a second row with the same ID cannot take slot
                           // 0 again.
                           maxId = 0; // a non-issue, here to guard logic
                         }
                       }

                       bIsJoin = true;
                     }
                   }
                 });
          if (bIsJoin)
            return orderedNames;
        }

        return nameList.Select(t => t.Item1);
      }, null);
    }

    protected internal object BasesAccess { get; }

    protected virtual string[] GetBasesInternal()
    {
      // Double-checked lock: the server query runs at most once even when several threads read the
      // bases at the same time.
      if (m_bases == null)
        lock (BasesAccess)
          if (m_bases == null)
            m_bases = GetBasesQuery(true, false).ToArray();
      return m_bases;
    }

    protected virtual bool SetBasesInternal(string[] value)
    {
      lock (BasesAccess)
      {
        // if equal, no set needed
        if (m_bases != null && value != null && value.SequenceEqual(m_bases, StringComparer.OrdinalIgnoreCase))
          return false;
        m_bases = value;
        // When the bases change, the cached XML is released so the next BasesXml read rebuilds it
        // from the new list.
        SetStrongReference(m_basesXmlRef, null);
        return true;
      }
    }
    /// <summary>
    /// Gets the base objects as an XML document.
    /// </summary>
    /// <return>Returns a <c>XmlDocument</c> containing the definitions of the
    /// base objects. If no base objects were found for the object, this
    /// property returns <c>null</c>.</return>
    public override XmlDocument BasesXml
    {
      get
      {
        XmlDocument bases;
        // The document is held by a weak reference, so it may be rebuilt from BaseObjects after a
        // collection.
        if (!m_basesXmlRef.TryGetTarget(out bases))
        {
          // if dependents change...
          lock (BasesAccess)
            if (!m_basesXmlRef.TryGetTarget(out bases))
            {
              // get adg XML strings
              bases = new XmlBaseObjects(SchemaNamespace.CreateSecureDoc())
              {
                BaseStrings = BaseObjects.ToArray()
              }.CreateDoc();

              m_basesXmlRef.SetTarget(bases);
            }
        }

        return bases;
      }

      // set the base object strings from an XML structure and clear the strong
      // reference.
      set
      {
        var xBases = new XmlBaseObjects(value);
        string[] baseStrings = xBases.BaseStrings;
        lock (BasesAccess)
          if (SetBasesInternal(baseStrings))
            SetStrongReference(m_basesXmlRef, value);
      }
    }

    /// <summary>
    /// Overridden in base classes to resolve database while creating paths to
    /// dependents.  This will most notably affect the library QTEMP in file and
    /// member classes. 
    /// </summary>
    /// <param name="sqlObjectName"></param>
    /// <param name="bResolveTable">true if SQL object is a table</param>
    /// <returns>return value the same as SqlObjectName in this
    ///  base class as there is nothing to resolve</returns>
    protected virtual string ResolveRelatedPath(string sqlObjectName,
      bool bResolveTable)
    {
      var sb = new StringBuilder();

      sb.Append('/').Append(PathHelper.SsToDgName(DatabaseName)).Append('/');
      string objectName = sqlObjectName;
      if (IsInQtemp)
        objectName = objectName.Substring(8); // Remove hash*name
      sb.Append(PathHelper.SsToDgFileName(objectName, Source));

      return sb.ToString();
    }

    public override IEnumerable<Dependent> DependentObjects
    {
      get
      {
        return UseConnection(cn =>
        {
          string cmd = SqlScript.GetDependentObjects;
          var sqlCmd = new ObjectCommand(this, cmd);
          sqlCmd.AddInputParameter("@Object", ObjectName);

          return sqlCmd.ExecFunction(rdr =>
          {
            var dependentObjects = new List<Dependent>();

            while (rdr.Read())
            {
              var dt = (DependentTypes)
              (Convert.ToString(rdr["xtype"], CultureInfo.InvariantCulture) == "V "
                ? (int)DependentTypes.View
                : (int)DependentTypes.Table);

              var dependent = new Dependent(AdgObjectType,
                dt, Convert.ToString(rdr["name"], CultureInfo.InvariantCulture));
              dependentObjects.Add(dependent);
            }

            return dependentObjects;
          })
          .Select(d => new Dependent(d.AdgObjectType, d.DependentType,
            ResolveRelatedPath(d.PathName, false))).ToArray();
        }, null);
      }
    }


    #region Text, Owner, Group, Authorities

    [System.Diagnostics.DebuggerBrowsable(
     System.Diagnostics.DebuggerBrowsableState.Never)]
    public override string Text
    {
      get
      {
        if (m_text == null)
          m_text = GetProperty("CYRIVO_Description");
        return m_text;
      }

      set
      {
        // Setting null stores an empty description, which SetProperty treats as a request to drop
        // the property.
        string description = value ?? string.Empty;
        SetProperty("CYRIVO_Description", description);
        m_text = description;
      }
    }

    public override bool OwnerIsGroup { get { return m_authority.OwnerIsGroup; } }

    public override string Owner { get { return m_authority.Owner; } }


    public override string PrimaryGroup { get { return m_authority.PrimaryGroup; } }

    public override IEnumerable<AuthorityEntry> Authorities
    {
      get { throw new dgException(dgErrorNumber.dgENOTIMPL); }

      // believe it or not, Security types can have their ownership changed to
      // a user and different users can be granted access to the object
      set { throw new dgException(dgErrorNumber.dgENOTIMPL); }
    }
    #endregion

    public override void Create()
    {
      UseConnection(cn => Createx(), null);
    }

    protected virtual void ValidateDuplicateImplTargetPath(
      string TargetPath)
    {
      if (string.IsNullOrEmpty(TargetPath))
        throw new ArgumentException("TargetPath");
    }

    /// <summary>
    /// Creates a physical or logical file (or member) definition from a physical or logical file.
    /// </summary>
    /// <param name="FromDirectory">
    /// Source directory of the file to copy.
    /// </param>
    /// <param name="SubDirectory">
    /// Sub-directory within source library to copy file.
    /// </param>
    /// <param name="BaseName">
    /// Source file name to copy.
    /// </param>
    /// <param name="TargetPath">
    /// Directory of new file created.
    /// </param>
    /// <param name="NewName">
    /// New name of file to create.
    /// </param>
    /// <param name="options">
    /// Data Definition options to follow while creating new file.
    /// </param>
    public override void DuplicateImpl(string FromDirectory,
                                       string SubDirectory,
                                       string BaseName,
                                       string TargetPath,
                                       string NewName,
                                       DuplicateOptions options)
    {
      ValidateDuplicateImplTargetPath(TargetPath);
      const char dirSep1 = '\\', dirSep2 = '/';
      var DirSeps = new[] {dirSep1, dirSep2};

      string objPathName = FromDirectory;
      // Path pieces are joined with single separators. For example, FromDirectory "LIB",
      // SubDirectory "" and BaseName "/F" give "/LIB/F".
      if (String.IsNullOrEmpty(objPathName) || objPathName.IndexOfAny(DirSeps) == -1)
        objPathName = '/' + (objPathName ?? String.Empty);

      if (!String.IsNullOrEmpty(objPathName) && !DirSeps.Any(s => s == objPathName[objPathName.Length - 1]))
        objPathName += '/';
      objPathName += SubDirectory;

      if (!String.IsNullOrEmpty(objPathName) && !DirSeps.Any(s => s == objPathName[objPathName.Length - 1]))
        objPathName += '/';
      while (!String.IsNullOrEmpty(BaseName) && DirSeps.Any(s => s == BaseName[0]))
        BaseName = BaseName.Substring(1);
      objPathName += BaseName;

      var adgObj = AdgFactory.NewObject(Connection, AdgObjectType, objPathName) as SqlObject;
      if (AdgObjectType == AdgObjectTypes.File)
      {
        var objectAttr = adgObj.GetObjectAttr();
        if (objectAttr.SubType != AdgSubTypes.Physical
            && objectAttr.SubType != AdgSubTypes.SqlLogical)
          throw new dgException(dgErrorNumber.dgENOTIMPL, 0,
          dgErrorClass.dgEC_Unknown, Strings.SqlObject_DuplicateNotSupported, string.Empty);

        // Logical files hold no data of their own, so the Data option is cleared for them.
        if (objectAttr.SubType == AdgSubTypes.SqlLogical)
          options &= ~DuplicateOptions.Data;
      }
      else if (AdgObjectType == AdgObjectTypes.DataArea)
        options |= DuplicateOptions.Data;


      // "*SAME" keeps the source library or the source name for the copy.
      if ("*SAME".Equals(TargetPath, StringComparison.OrdinalIgnoreCase))
        TargetPath = PathHelper.SsToDgName(adgObj.DatabaseName);
      if ("*SAME".Equals(NewName, StringComparison.OrdinalIgnoreCase))
        NewName = adgObj.Basename;

      adgObj.SqlDuplicate(TargetPath, NewName, options);
    }

    protected virtual void SqlDuplicate(string targetLib, string newName, DuplicateOptions options)
    {
      throw new dgException(dgErrorNumber.dgENOTIMPL);
    }

    /// <summary>
    /// Grants a specified user authority to access an object of this type.
    /// The object on which you invoke this method is the resource
    /// to which the user is granted access.
    /// </summary>
    /// <param name="userName">The name of the user who will access the
    /// object.The <c>*PUBLIC</c> value can be used to specify all users.
    /// </param>
    /// <param name="authorityType">Type of authority granted to the user.
    /// </param>
    public override void GrantAuthority(string userName,
      AuthorityTypes authorityType)
    { throw new dgException(dgErrorNumber.dgENOTIMPL); }

    public override bool HasLock(ShareTypes shareType)
    {
      return UseConnection(cn =>
      {
        // Get the database ID and object ID into a string. Separate values by a colon
        //  for a unique resource name.
        string cmd = "select APPLOCK_MODE('public'," + QuotedLiteral(LockName) + ",'Session')";
        var internalCmd = new ObjectCommand(this, cmd);
        return internalCmd.ExecFunction(
                        rdr =>
                        {
                          rdr.Read();
                          return DoesLockModeCoverShareType(Convert.ToString(rdr[0],
                            CultureInfo.InvariantCulture), shareType);
                        });
      }, null);
    }

    private string LockName
    {
      get
      {
        if (m_lockName == null)
          m_lockName = new StringBuilder(DatabaseName).Append(':').Append(LongObjectID).ToString();
        return m_lockName;
      }
    }

    private static readonly WeakReference<IDictionary<ShareTypes, string>> s_shareTypeToLockMode =
      new WeakReference<IDictionary<ShareTypes, string>>(null);

    protected static IDictionary<ShareTypes, string> ShareTypeToLockMode
    {
      get
      {
        IDictionary<ShareTypes, string> shareTypeMap;
        // The map is held only weakly, so it may be collected and rebuilt on a later call. Callers
        // must not rely on getting the same instance back.
        if (!s_shareTypeToLockMode.TryGetTarget(out shareTypeMap))
        {
          shareTypeMap = new Dictionary<ShareTypes, string>
                         {
                           {ShareTypes.Exclusive, "Exclusive"},
                           {ShareTypes.ExclusiveRead, "IntentExclusive"},
                           {ShareTypes.ShareUpdate, "Update"},
                           {ShareTypes.ShareNoUpdate, "IntentShared"},
                           {ShareTypes.ShareRead, "Shared"}
                         };
          s_shareTypeToLockMode.SetTarget(shareTypeMap);
        }

        return shareTypeMap;
      }
    }

    private static string GetLockMode(ShareTypes shareType)
    {
      string ret;
      if (ShareTypeToLockMode.TryGetValue(shareType, out ret))
        return ret;
      // Share types missing from the map fall back to the Shared lock mode.
      return "Shared";
    }

    // sp_getapplock returns numerous others but these three are the ones DataGate needs to map
    //  from. Note that the three DataGate share modes really only have two SQL analogues
    //  (IntentExclusive, IntentShared, Shared, Update, Exclusive).
    private static ShareTypes? GetShareType(string lockMode)
    {
      foreach (KeyValuePair<ShareTypes,string> kv in ShareTypeToLockMode)
        if (kv.Value == lockMode)
          return kv.Key;

      // Modes missing from the map are matched by name. NoLock means no lock is held, the two
      // intent-exclusive combinations count as ExclusiveRead, and any other unrecognised mode is
      // treated as Exclusive.
      switch (lockMode)
      {
        case "NoLock":
          return null;
        case "SharedIntentExclusive":
        case "UpdateIntentExclusive":
          // technically, both these modes have exclusive on the object and read on other
          // subject we are whether writing on the object...
          return ShareTypes.ExclusiveRead;
        default:
          return ShareTypes.Exclusive;
      }
    }

    private static bool DoesLockModeCoverShareType(string lockMode, ShareTypes shareType)
    {
      ShareTypes? mode = GetShareType(lockMode);
      // This relies on the ShareTypes enum ordering: a held mode covers the request when its value
      // is less than or equal to the requested share type. NoLock maps to null, so it never covers
      // anything.
      return mode != null && mode.Value <= shareType;
    }

    /// <summary>
    /// Returns the required timeout value taking account of WaitOption values
    /// </summary>
    /// <param name="option"></param>
    /// <param name="waitTime"></param>
    /// <returns></returns>
    private static string GetLockTimeout(WaitOptions option, short waitTime)
    {
      switch (option)
      {
        case WaitOptions.Definite:
          // Wait time is given in seconds and the lock timeout in milliseconds, so 5 becomes
          // "5000". A short times 1000 is at most 32767000, which fits in an int.
          return (waitTime * 1000).ToString(CultureInfo.InvariantCulture);
        case WaitOptions.Immediate:
          return "0";
        case WaitOptions.Indefinite:
          // -1 makes the server wait with no time limit, and 0 makes it fail at once if the lock
          // is taken.
          return "-1";
        case WaitOptions.Default:
        default:
          return "60000"; // default to 60 seconds
      }
    }

    /// <summary>
    /// Obtains a lock on the object given the lock's desired sharing properties.
    /// This corresponds to the SQL sp_getapplock routine. This server stored procedure
    /// corresponds roughly to the DataPrower DataPower_Lock, two arguments 
    /// (UniqueResourceName := DataBaseName + ':' + ObjectId, LockMode := ShareType (from DataPower),
    /// while LockTimeout corresponds to the WaitOption's value. IN addition, LockOwner := 'Session' is 
    /// supplied. This would correspond to a lock 'owner'. A session is a door from/to this object
    /// like a socket connection...
    /// 
    /// We ignore the string returned from the SP. Throwing an exception presents the DataGate caller with
    /// the negative error number, which needs the same treatment as a DataPower error <7002>, or
    /// <dgEmBUSYOBJ 7002>. See SpDbAttr=>MapSpErrorCodeToDg.
    /// </summary>
    /// <param name="ShareType"></param>
    /// <param name="WaitOption"></param>
    /// <param name="WaitTime"></param>
    public override void Lock(ShareTypes ShareType, WaitOptions WaitOption, short WaitTime)
    {
      UseConnection(cn =>
      {
        var internalCmd = new ObjectCommand(this, SqlScript.GetAppLockFmt);
        internalCmd.AddInputParameter("@LockName", LockName);
        internalCmd.AddInputParameter("@LockMode", GetLockMode(ShareType));
        internalCmd.AddInputParameter("@LockTimeout", int.Parse(
          GetLockTimeout(WaitOption, WaitTime), CultureInfo.InvariantCulture));

        internalCmd.Exec(rdr =>
        {
          rdr.Read();
          int ret = Convert.ToInt32(rdr[0], CultureInfo.InvariantCulture);
          if (ret < 0)
          {
            // -999 is reported as an invalid argument. Every other negative result is reported as
            // a busy object and carries the server code.
            if (ret == -999)
              throw new dgException(dgErrorNumber.dgEINVARG);
            throw new dgException(dgErrorNumber.dgEmBUSYOBJ, ret,
              dgErrorClass.dgEC_Unknown, string.Empty, string.Empty);
          }
        });
      }, null);
    }

    public override void Unlock(ShareTypes shareType)
    {
      UseConnection(cn =>
                    {
                      var internalCmd = new ObjectCommand(this,
                        SqlScript.ReleaseAppLockFmt);
                      internalCmd.AddInputParameter("@LockName", LockName);

                      internalCmd.Exec(rdr =>
                                       {
                                         rdr.Read();
                                         int ret = Convert.ToInt32(rdr[0],
                                           CultureInfo.InvariantCulture);
                                         // A negative release result is reported as the lock not
                                         // being found, and carries the server code.
                                         if (ret < 0)
                                           throw new dgException(
                                             dgErrorNumber.dgEmLCKNOTFND, ret,
                                             dgErrorClass.dgEC_Unknown,
                                             string.Empty, string.Empty);
                                       });
                    }, null);
    }

    // only implemented in derivations
    public override void MoveTo(string NewPathName) 
    { throw new dgException(dgErrorNumber.dgEmINVSQLOP); }
    /// <summary>
    /// Removes the object from the library, suppressing confirmation messages.
    /// If the object has dependent objects or the deletion of the object
    /// fails, an error is also returned.
    /// </summary>
    public override void Remove()
    {
      UseConnection(cn =>
      {
        // Check dependencies:
        if (DependentObjects.Any())
          throw new dgException(dgErrorNumber.dgEmHASDEPEND);

        string cmd;
        if (IsTable)
        {
          cmd = "DROP TABLE " + SqlName;
          var tableCmd =
            new ObjectCommand(this, cmd,
              CommandBehavior.SingleResult)
            {
              Behavior = CommandBehavior.Default
            };
          tableCmd.ExecNonQuery();
        }
        else
        {
          // A view with bases may own a key index on its base table, and that index is dropped
          // before the view.
          if (BaseObjects.Any())
          {
            List<FormatKeyInfo> accessKeys = null;
            bool isUnique = false;
            string indexTable = string.Empty;

            string basePath = BaseObjects.First();
            // If reading keys fails, accessKeys stays null and the code falls through to drop the
            // index named after the object.
            try
            {
              accessKeys = GetAccessPathFromFileOrMember(basePath,
                NewSqlKeyInfo, out isUnique, out indexTable);
            }
            catch (Exception ex) when (ex is SqlException || ex is dgException)
            {
              // ignore exceptions caused by indexes not having DataGate entry
              // (caused by a table-level index where base is a view).
              // Continue below to remove the file or member by removing index
              //  first.
            }

            // gets table on which index is based from stored procedure if not
            // already gotten from XML
            if (string.IsNullOrEmpty(indexTable))
            {
              using (var basePhysical = SqlAdgFactory.GetNewObject(Connection,
                AdgObjectType, basePath, Transaction) as SqlObject)
                indexTable = basePhysical.GetSchemaObjectName();
            }

            if (accessKeys != null)
            {
              cmd = null;
              // Keys created by this class are named CYRIVO_KEY_ plus the object name, so the
              // drop uses the same name.
              string keyName = PathHelper.Bracketed("CYRIVO_KEY_" + ObjectName);
              // files (DDS Access Paths) are sometimes (not
              // the general case) constraints,  if so, the
              // drop involves ALTER TABLE ... DROP CONSTRAINT,
              // otherwise it is a drop index
              if (isUnique)
                cmd = "ALTER TABLE " + indexTable +
                      " DROP CONSTRAINT " + keyName;
              else if (accessKeys.Any())
                cmd = "DROP INDEX " + indexTable + '.' + keyName;
              if (!string.IsNullOrEmpty(cmd))
              {
                var indexCmd =
                  new ObjectCommand(this, cmd,
                    CommandBehavior.SingleResult)
                  {
                    Behavior = CommandBehavior.Default
                  };
                indexCmd.ExecNonQuery();
              }
            }
            else
            {
              // views have no keys, so drop the dummy index per logical
              // having no key
              cmd = "DROP INDEX " + indexTable + '.'
                    + GetSchemaObjectName();
              var indexCmd =
                new ObjectCommand(this, cmd,
                  CommandBehavior.SingleResult)
                {
                  Behavior = CommandBehavior.Default
                };
              indexCmd.ExecNonQuery();
            }
          }

          // Create the DROP command...
          cmd = "DROP VIEW " + GetSchemaObjectName();
          var dropCmd = new ObjectCommand(this, cmd,
            CommandBehavior.SingleResult)
          {
            Behavior = CommandBehavior.Default
          };
          dropCmd.ExecNonQuery();
        }
      }, null);
    }

    /// <summary>
    /// See the structure comments in the SqlField object
    /// </summary>
    /// <param name="newName"></param>
    public override void Rename(string newName)
    {
      // retain folder/library names intact but do not change name object
      // wraps in-memory only, until saved.
      StringBuilder directory, objname;
      PathUtil.SplitName(m_pathname, out directory, out objname);
      // The rename only changes the in-memory path. Clearing the modified date makes the next
      // DateModified read query the server again.
      m_pathname = directory?.ToString() + '/' + newName;
      m_dateModified = s_defaultDateTime;
    }

    protected bool HasDependents
    {
      get
      {
        string cmd = SqlScript.GetDependentObjects;
        var sqlCmd = new ObjectCommand(this, cmd,
          CommandBehavior.SingleRow);
        sqlCmd.AddInputParameter("@Object", ObjectName);

        return sqlCmd.ExecFunction(rdr => rdr.HasRows);
      }
    }

    protected void RenameTableOrView(string newName)
    {
      // The field reference file and objects with dependents cannot be renamed.
      if (IsFieldRefFile)
        throw new dgException(dgErrorNumber.dgEqINVOPFIELDREF);
      if (HasDependents)
        throw new dgException(dgErrorNumber.dgEmHASDEPEND);
      newName = PathHelper.DgToSsFileName(newName, Source);
      // execute sp_rename on both the file object as well as the constraint name
      // (which in a native DDS DataPower-DB2 environment, represents a main 
      // index on the file)

      IEnumerable<FormatKeyInfo> keys = Enumerable.Empty<FormatKeyInfo>();
      bool isUnique = false;
      XmlDocument xDoc = GetAccessPathXml();

      // GetAccessPathXml tells us if the object HAS an XML access path, in
      // which case we know that any key needs to be a constraint.  How we
      // handle making the rename depends on whether the object has a main
      // index in the CYRIVO DB/2 paradigm (a view never does, nor does a
      // logical without SELECT or OMIT clause).  Also if the object was
      // created in DataGate/DataPower, we have the name of the table/view
      // on which the key is built.
      bool hasXmlAccessPath = xDoc != null;
      string indexTable = string.Empty;
      // A stored access path means the key was created by this code under the CYRIVO_KEY_ name,
      // so its index can be renamed by that name.
      if (hasXmlAccessPath)
        keys = GetAccessPathFromXml(xDoc, () => new SqlKeyInfo(null, null),
          out indexTable, out isUnique);

      // if views are not based on a table, the base view may be what is returned
      // in the key access path information.  Check for isTable (false here is
      // outuput of isUnique which is always false for views) and see if base view
      // will reset the table name.
      if (!IsTable)
      {
        // For views, the index table comes from the bases: it is left empty when there are none,
        // taken from the single base when there is one, and kept as found when there is a join.
        IEnumerable<string> baseObjects = GetBasesQuery(false, false);
        if (!baseObjects.Any())
          indexTable = string.Empty;
        else if (baseObjects.Count() < 2)
          indexTable = baseObjects.First();
      }

      // The stored procedure sp_rename works the same for all combinations of objects
      //  and keys, but if we have the key access path info, we use we know, we can use
      //  it to formulate the ALTER TABLE statement for unique constraints.  Note that
      //  intrinsics such as UNIQUE1/2, GETSEQ, SETLL, and DDS-alternative collating sequences
      //  may require more re-factoring before supporting these objects on SQL, so there is
      //  a lot of conservatism in the code paths implemented here.
      if (hasXmlAccessPath)
      {
        // Creating the file always seems to create a constraint index.
        // However, when a drop is going to occur, we cannot assume "dbo"...
        if (keys.Any())
          RenameObjectWithConstraint(newName, isUnique, indexTable);
        else
          RenameObjectOnly(newName);
      }
      else
      {
        // if the object was created pre-DataGate... there is far more tolerance
        //  for assuming the indexes are "old school", created by SQL Server Management
        //  Studio or a long ago version of DataGate, in which case some sp_renames are 
        //  required.

        // if the object is a logical and the base is not yet known, do the best we can
        if (AdgObjectType == AdgObjectTypes.File ||
            AdgObjectType == AdgObjectTypes.Member)
          RenameOldSchoolIndexAndOrObject(newName, IsTable ? ObjectName : indexTable);
        else
          RenameObjectOnly(newName);
      }

    }

    private void RenameOldSchoolIndexAndOrObject(string newName, string indexTable)
    {
      using (new Transactor(this, "RenameOldSchoolIndexAndOrObject"))
        try
        {
          // renaming a file without an index?
          if (!string.IsNullOrEmpty(indexTable) &&
              OldSchoolIndexExists(indexTable))
          {
            // The index named after the object is renamed first, and then the object, both under
            // the same transaction.
            string cmd = "exec sp_rename " + QuotedLiteral(indexTable + '.' +
                         PathHelper.Bracketed(ObjectName)) +
                         ", " + QuotedLiteral(newName) + ", 'INDEX'";
            var indexCommand = new ObjectCommand(this, cmd,
              CommandBehavior.SingleResult)
            {
              Behavior = CommandBehavior.Default
            };
            indexCommand.ExecNonQuery();
          }
          RenameObjectOnly(newName);
          Transaction.Commit();
        }
        catch
        {
          Transaction.Rollback();
          throw;
        }
    }

    private bool OldSchoolIndexExists(string indexTable)
    {
      // if the index either exists, or is not the name of the new object,
      // rename the index
      string indexSql = "select [name] from sys.indexes where [object_id] = OBJECT_ID(" +
                        QuotedLiteral(PathHelper.Bracketed(OwnerNameOrDbo) + "." + PathHelper.Bracketed(
                          indexTable)) + ")";
      var cmd = new ObjectCommand(this, indexSql,
        CommandBehavior.SingleResult);

      // no index exists
      return cmd.ExecFunction(rdr =>
                              {
                                while (rdr.Read())
                                {
                                  string indexName =
                                    Convert.ToString(rdr["name"],
                                      CultureInfo.InvariantCulture);
                                  // An index counts as old-style only when its name equals the
                                  // object name, ignoring case.
                                  if (indexName != null &&
                                      indexName.Equals(ObjectName,
                                        StringComparison.OrdinalIgnoreCase))
                                    return true;
                                }
                                return false;
                              }); /* no keys for the file object */
    }

    private void RenameObjectOnly(string newName)
    {
      string statement = "exec sp_rename "
                         + QuotedLiteral(PathHelper.Bracketed(ObjectName))
                         + ", " + QuotedLiteral(newName) + ", 'OBJECT'";
      var cmdObj = new ObjectCommand(this, statement, CommandBehavior.Default);
      cmdObj.ExecNonQuery();
    }

    private void RenameObjectWithConstraint(string newName,
      bool bUniqueKey, string indexTable)
    {
      var cmd = new StringBuilder();

      // A unique constraint is tied to the old object name. It is dropped here and recreated under
      // the new name once the object has been renamed.
      if (bUniqueKey)
        cmd.Append("ALTER TABLE " + PathHelper.Bracketed(ObjectName) + ' ')
            .Append("DROP CONSTRAINT ")
            .Append(PathHelper.Bracketed("CYRIVO_KEY_" + ObjectName));
      else
      {
        // A non-unique key index is looked up on its recorded base table if there is one,
        // otherwise on the object itself.
        string indexTableName = PathHelper.Bracketed(
          !string.IsNullOrEmpty(indexTable)
            ? indexTable
            : ObjectName);
        cmd.Append("exec sp_rename ")
            .Append(QuotedLiteral(indexTableName + '.' +
              PathHelper.Bracketed("CYRIVO_KEY_" + ObjectName)))
            .Append(", " + QuotedLiteral("CYRIVO_KEY_" + newName) +
                    ", 'INDEX'");
      }

      // The index or constraint step, the object rename and the constraint recreation run in one
      // batch inside one transaction, so a failure rolls all of them back.
      cmd.Append(
        "; exec sp_rename " + QuotedLiteral(PathHelper.Bracketed(ObjectName))
        + ", " + QuotedLiteral(newName) + ", 'OBJECT'; ");

      if (bUniqueKey)
      {
        cmd.Append("ALTER TABLE " + PathHelper.Bracketed(newName) + ' ')
            .Append(" ADD CONSTRAINT ")
            .Append(PathHelper.Bracketed(
              "CYRIVO_KEY_" + newName)).Append(" UNIQUE (");
        // Only SqlFileObject instances can take this unique branch, and their first format
        // supplies the key columns.
        var def = (this as SqlFileObject).SqlFileDef;

        //  append the signature (with ASC or DESC.)  We cannot use
        //   the parameter directly as we are retuning back to SQL
        //   directly.
        cmd.Append(
          def.Formats[0].KeyCollection.Keys.Aggregate(new StringBuilder(),
              (sb, k) =>
              {
                if (sb.Length > 0)
                  sb.Append(", ");
                sb.Append(PathHelper.Bracketed(k.Name));
                if ((k.KeyUsage & KeyUsages.DESCEND) == KeyUsages.DESCEND)
                  sb.Append(" DESC");
                else
                  sb.Append(" ASC");
                return sb;
              }));

        cmd.Append("); ");
      }

      using (new Transactor(this, "RenameObjectWithConstraint"))
        try
        {
          var constraintCmd =
            new ObjectCommand(this, cmd.ToString(),
              CommandBehavior.Default);
          constraintCmd.ExecNonQuery();
          Transaction.Commit();
        }
        catch
        {
          Transaction.Rollback();
          throw;
        }
    }

    private static string QuotedLiteral(string text)
    {
      // Single quotes are doubled to keep the text inside one SQL literal. Null becomes ''.
      return "'" + (text ?? string.Empty).Replace("'", "''") + "'";
    }

    /// <summary>
    /// Revoke all authorities for the given <c>userName</c>.
    /// </summary>
    /// <param name="userName">The name of the user who will access the object.
    /// The <c>*PUBLIC</c> value can be used to specify all users.</param>
    /// <param name="authorityType">Type of authority granted to the user.</param>
    public override void RevokeAuthority(string userName,
      AuthorityTypes authorityType)
    { throw new dgException(dgErrorNumber.dgENOTIMPL); }

    #region ISqlObjectName implementation

    public SqlSource Source
    {
      get { return Connection.SourceProvider as SqlSource; }
    }

    public IDbTransaction Transaction { get; private set; }

    internal virtual void SetProperty(string propName, string value)
    {
      SetProperty(propName, value, DatabaseName, OwnerNameOrDbo, ObjectName,
        AdgObjectType, TableOrView);
    }

    internal virtual void SetProperty(string propName, string value, string db,
      string schema, string objectName, AdgObjectTypes adgType, string sqlType,
      string sqlMinorType = null, string minorName = null)
    {
      UseConnection(cn =>
      {
        var args = new StringBuilder(" ").Append(QuotedLiteral(propName)).Append(',');
        // valuePos marks the point just after the property name. The list/drop argument list has
        // no value, and add/update insert the value at this point. For " 'P'," valuePos is 5.
        int valuePos = args.Length;
        if (adgType == AdgObjectTypes.Directory)
          args.Append("NULL,NULL,NULL,NULL,");
        else
        {
          // Servers with a major version below 9 name the level-0 type USER, and later versions
          // name it SCHEMA.
          string level0Type = Source.GetSqlDatabaseAttributes(
            () => GetTransactedCommand(db)).SqlVersion.Major < 9 ? "USER" : "SCHEMA";
          args.Append('\'').Append(level0Type).Append("',");
          args.Append(QuotedLiteral(schema)).Append(',');
          args.Append(QuotedLiteral(sqlType)).Append(',');
          args.Append(QuotedLiteral(objectName)).Append(',');
        }

        if (string.IsNullOrEmpty(sqlMinorType))
          args.Append("NULL,NULL");
        else
          args.Append(QuotedLiteral(sqlMinorType)).Append(',').Append(QuotedLiteral(minorName));

        string argList = args.ToString();

        // does the property already exist?
        bool exists;
        string countSql = "select count([name]) from fn_listextendedproperty(" + argList + ')';
        using (SqlCommand countCmd = GetTransactedCommand(db, countSql))
        using (SqlDataReader rdr = countCmd.ExecuteReader())
          exists = rdr.Read() && Convert.ToInt32(rdr[0], CultureInfo.InvariantCulture) > 0;

        // A null or empty value removes the property, if it exists, instead of storing an empty
        // string.
        if (string.IsNullOrEmpty(value))
        {
          if (exists)
            using (SqlCommand dropCmd = GetTransactedCommand(db,
              "exec sp_dropextendedproperty" + argList))
              dropCmd.ExecuteNonQuery();
          return;
        }

        var statement = new StringBuilder("Exec ");
        // sp_addextendedproperty fails on an existing property, so the count taken above decides
        // between add and update.
        statement.Append(exists ? "sp_updateextendedproperty" : "sp_addextendedproperty");
        statement.Append(argList.Substring(0, valuePos));
        statement.Append(CommandHelper.QuoteEscape(value)).Append(',');
        statement.Append(argList.Substring(valuePos));
        using (SqlCommand setCmd = GetTransactedCommand(db, statement.ToString()))
          setCmd.ExecuteNonQuery();
      }, e => { throw CommandHelper.GetErrorFromSqlClient(e); });
    }

    protected string GetProperty(string propName)
    {
      return GetProperty(propName, OwnerNameOrDbo, ObjectName, AdgObjectType, TableOrView);
    }

    protected string GetProperty(string propName, string schema, string objectName,
      AdgObjectTypes adgType, string sqlType)
    {
      var query = new StringBuilder();
      query.Append("select name, value from ::fn_listextendedproperty(");
      query.Append('N').Append(QuotedLiteral(propName)).Append(',');
      if (adgType == AdgObjectTypes.Directory)
        query.Append("NULL,NULL,NULL,NULL,");
      else
        query.Append("N'SCHEMA',N" + QuotedLiteral(schema) + ",N" + QuotedLiteral(sqlType) +
                     ",N" + QuotedLiteral(objectName) + ",");
      query.Append("NULL,NULL)");

      var propCmd = new ObjectCommand(this, query.ToString(), CommandBehavior.SingleRow);
      return propCmd.ExecFunction(rdr =>
        !rdr.HasRows || !rdr.Read()
          ? string.Empty
          : Convert.ToString(rdr["value"], CultureInfo.InvariantCulture));
    }

    public int GetFields(DataSet ds)
    {
      ObjectCommand fieldsCmd;
      if (IsFieldRefFile)
      {
        fieldsCmd = new ObjectCommand(this, SqlScript.FieldRefFields);
        fieldsCmd.AddInputParameter("@Database", DatabaseName);
      }
      else
      {
        fieldsCmd = new ObjectCommand(this, SqlScript.GetFormatFields);
        fieldsCmd.AddInputParameter("@object", PathHelper.Unbracketed(ObjectName));
        fieldsCmd.AddInputParameter("@OwnerOrDbo", OwnerNameOrDbo);
      }

      return fieldsCmd.ExecToDataSet(ds);
    }

    public int GetFieldTextAndHeadings(DataSet ds)
    {
      return UseConnection(cn =>
      {
        SqlDatabaseAttributes dbAttributes = Source.GetSqlDatabaseAttributes(GetTransactedCommand);
        var textCmd = new ObjectCommand(this, SqlScript.GetFieldTextAndHeadings);
        textCmd.AddInputParameter("@Object", ObjectName);
        textCmd.AddInputParameter("@OwnerOrDbo", OwnerNameOrDbo);
        string userOrSchema = dbAttributes.SqlVersion.Major < 9 ? "USER" : "SCHEMA";
        textCmd.AddInputParameter("@UserOrSchema", userOrSchema);
        textCmd.AddInputParameter("@TableOrView", TableOrView);
        return textCmd.ExecToDataSet(ds);
      }, null);
    }

    public virtual XmlDocument GetAccessPathXml()
    {
      string accessPath = GetProperty("CYRIVO_AccessPath", OwnerNameOrDbo, ObjectName,
        AdgObjectType, TableOrView);
      // No stored access path, or one that does not parse as XML, gives null. Callers read null as
      // an object that was not created with a recorded key.
      if (string.IsNullOrEmpty(accessPath))
        return null;

      try
      {
        XmlDocument doc = SchemaNamespace.CreateSecureDoc();
        using (var stringReader = new StringReader(accessPath))
        using (XmlReader xmlReader = XmlReader.Create(stringReader))
          doc.Load(xmlReader);
        return doc;
      }
      catch (XmlException)
      {
        return null;
      }
    }

    public List<FormatKeyInfo> GetAccessPathFromFileOrMember(string basePath,
      Func<SqlKeyInfo> itemGen, out bool isUnique, out string primaryBase)
    {
      primaryBase = string.Empty;
      List<FormatKeyInfo> keys;
      XmlDocument doc = GetAccessPathXml();
      if (doc != null)
      {
        string primaryTable;
        keys = GetAccessPathFromXml(doc, itemGen, out primaryTable, out isUnique);
        // the primary table only matters for joins
        if (BaseObjects.Any() && BaseObjects.Skip(1).Any())
          primaryBase = primaryTable;
      }
      else
      {
        using (SqlObject baseObj = string.IsNullOrEmpty(basePath)
          ? null
          : SqlAdgFactory.GetNewObject(Connection, AdgObjectType, basePath, Transaction) as SqlObject)
          keys = GetAccessPathFromSP(itemGen, baseObj, out isUnique);
      }

      return keys;
    }

    public static List<FormatKeyInfo> GetAccessPathFromXml(XmlDocument doc,
      Func<SqlKeyInfo> itemGen, out string primaryTable, out bool isUnique)
    {
      isUnique = false;
      primaryTable = string.Empty;

      foreach (XmlElement accessPath in doc.GetElementsByTagName("AccessPath").Cast<XmlElement>())
      {
        // A unique access path stops the scan before its Primary attribute is read, so
        // primaryTable is empty for unique paths.
        if (accessPath.GetAttribute("Unique") == "T")
        {
          isUnique = true;
          break;
        }
        primaryTable = accessPath.GetAttribute("Primary");
      }

      XmlNodeList keyFields = doc.GetElementsByTagName("KeyField");
      var keys = new List<FormatKeyInfo>(keyFields.Count);
      foreach (XmlElement keyField in keyFields.Cast<XmlElement>())
      {
        string name = keyField.GetAttribute("Name");
        // Any Order value other than "A", including a missing attribute, is read as descending.
        KeyUsages usage = keyField.GetAttribute("Order") == "A"
          ? default(KeyUsages)
          : KeyUsages.DESCEND;
        SqlKeyInfo keyInfo = itemGen();
        keyInfo.SetNameAndUsage(name, usage);
        keys.Add(keyInfo);
      }

      return keys;
    }

    public IDictionary<string, bool> GetKeysViaSP()
    {
      var fileName = new StringBuilder();
      if (!string.IsNullOrEmpty(OwnerName))
      {
        fileName.Append(PathHelper.Bracketed(OwnerName));
        fileName.Append('.');
      }
      fileName.Append(PathHelper.Bracketed(ObjectName));

      string cmd = SqlScript.GetFileKeyAttr;
      var keyCmd = new ObjectCommand(this, cmd, CommandBehavior.Default);
      keyCmd.AddInputParameter("@FileName", fileName.ToString());
      return keyCmd.ExecFunction(rdr =>
      {
        // the keys are in the second result
        if (!rdr.NextResult())
          throw new InvalidProgramException("expected more than one stored procedure result.");

        var keys = new Dictionary<string, bool>();
        while (rdr.Read())
        {
          string name = Convert.ToString(rdr[0], CultureInfo.InvariantCulture);
          // A nonzero second column marks a descending key.
          bool descending = Convert.ToInt64(rdr[1], CultureInfo.InvariantCulture) != 0;
          // Dictionary.Add throws if the same key column name comes back twice.
          keys.Add(name, descending);
        }
        return keys;
      });
    }

    public bool HasObsoleteUniqueIndex(string index)
    {
      var indexCmd = new ObjectCommand(this, SqlScript.DeprecatedUniqueIndexCols,
        CommandBehavior.SingleRow);
      indexCmd.AddInputParameter("@Index", index);
      indexCmd.AddInputParameter("@Table", PathHelper.Unbracketed(ObjectName));
      return indexCmd.ExecFunction(rdr => rdr.Read());
    }

    public virtual List<FormatKeyInfo> GetAccessPathFromSP(Func<SqlKeyInfo> itemGen,
      SqlObject baseObj, out bool isUnique)
    {
      IDictionary<string, bool> keyAttrs = GetKeysViaSP();
      var keys = new List<FormatKeyInfo>(keyAttrs.Count);
      foreach (KeyValuePair<string, bool> kv in keyAttrs)
      {
        KeyUsages usage = kv.Value ? KeyUsages.DESCEND : default(KeyUsages);
        SqlKeyInfo keyInfo = itemGen();
        keyInfo.SetNameAndUsage(kv.Key, usage);
        keys.Add(keyInfo);
      }

      string schema = OwnerNameOrDbo;
      string table = ObjectName;
      // If a base object is given, the unique-index check runs against the base table rather than
      // this object.
      if (baseObj != null)
      {
        schema = baseObj.OwnerNameOrDbo;
        table = baseObj.ObjectName;
      }

      var indexName = new StringBuilder();
      indexName.Append(PathHelper.Bracketed(schema));
      indexName.Append('.');
      indexName.Append(PathHelper.Bracketed(table));
      isUnique = HasObsoleteUniqueIndex(indexName.ToString());
      return keys;
    }

    protected void SetAccessPath(SqlFileDefInfo fileDef, string baseTable,
      string indexedObject, bool bCreateProperty = true)
    {
      FormatDef format = fileDef.Formats.First();

      if (bCreateProperty)
      {
        // store the access path as an extended property
        XmlDocument doc = SchemaNamespace.CreateSecureDoc();
        XmlElement accessPath = doc.CreateElement("AccessPath");
        doc.AppendChild(accessPath);
        XmlAttribute attr = doc.CreateAttribute("Unique");
        accessPath.Attributes.Append(attr);
        // The path is stored as unique when the FileUsages.none flag is set. The same test decides
        // further down between a unique constraint and a plain index.
        attr.Value = (fileDef.FileUsage & FileDefInfo.FileUsages.none) == FileDefInfo.FileUsages.none
          ? "T"
          : "F";
        attr = doc.CreateAttribute("Primary");
        accessPath.Attributes.Append(attr);
        attr.Value = baseTable;

        foreach (FormatKeyInfo key in format.KeyCollection.Keys)
        {
          XmlElement keyField = doc.CreateElement("KeyField");
          accessPath.AppendChild(keyField);
          XmlAttribute nameAttr = doc.CreateAttribute("Name");
          keyField.Attributes.Append(nameAttr);
          nameAttr.Value = key.Name;
          XmlAttribute orderAttr = doc.CreateAttribute("Order");
          keyField.Attributes.Append(orderAttr);
          orderAttr.Value = (key.KeyUsage & KeyUsages.DESCEND) == KeyUsages.DESCEND ? "D" : "A";
        }

        SetProperty("CYRIVO_AccessPath", doc.OuterXml, DatabaseName, OwnerNameOrDbo,
          indexedObject, AdgObjectType, TableOrView);
      }

      int keyCount = format.KeyCollection.Keys.Count;
      // An index is built only for 1 to 32 key fields. With no keys, or with more than 32, only
      // the extended property is written.
      if (0 < keyCount && keyCount < 33)
      {
        var statement = new StringBuilder();
        if ((fileDef.FileUsage & FileDefInfo.FileUsages.none) == FileDefInfo.FileUsages.none)
        {
          statement.Append("ALTER TABLE ");
          statement.Append(PathHelper.Bracketed(baseTable));
          statement.Append(" ADD CONSTRAINT ");
          statement.Append(PathHelper.Bracketed("CYRIVO_KEY_" + indexedObject));
          statement.Append(" UNIQUE (");
        }
        else
        {
          statement.Append("CREATE INDEX ");
          statement.Append(PathHelper.Bracketed("CYRIVO_KEY_" + indexedObject));
          statement.Append(" ON ");
          statement.Append(PathHelper.Bracketed(baseTable));
          statement.Append(" ( ");
        }

        var columns = new StringBuilder();
        foreach (FormatKeyInfo key in format.KeyCollection.Keys)
        {
          columns.Append(PathHelper.Bracketed(key.Name));
          if ((key.KeyUsage & KeyUsages.DESCEND) == KeyUsages.DESCEND)
            columns.Append(" DESC");
          else
            columns.Append(" ASC");
          columns.Append(',');
        }
        // Every column is written with a trailing comma, so the last one is removed. For example,
        // "[A] ASC,[B] DESC," becomes "[A] ASC,[B] DESC".
        if (columns.Length > 0)
          columns.Length -= 1;

        statement.Append(columns);
        statement.Append(')');

        try
        {
          var indexCmd = new ObjectCommand(this, statement.ToString(), CommandBehavior.Default);
          indexCmd.ExecNonQuery();
        }
        catch (dgException ex) when (ex.Error == dgErrorNumber.dgEcFLDNOTFND)
        {
          throw new dgException(dgErrorNumber.dgEqKEYNAMENOTINBASE, 0,
            dgErrorClass.dgEC_Unknown, ex.Message, ex.Text);
        }
      }
    }

    protected void EnsureSqlNamesParsed()
    {
      if (!m_isSqlNameParsed)
      {
        ParseSqlNames();
        m_isSqlNameParsed = true;
      }
    }

    internal static SqlKeyInfo NewSqlKeyInfo()
    {
      return new SqlKeyInfo(null, null);
    }

    public class ObjectAttr
    {
      public AdgSubTypes SubType;
      public long ObjectID;
      public char SqlType;
    }

    protected class Transactor : IDisposable
    {
      private readonly SqlTransRef m_transaction;

      private class NestableSqlTransaction : SqlTransRef
      {
        private readonly IDbTransaction m_outer;
        private SqlObject m_transactor;

        private static SqlTransaction GetNewTransactionOrNull(SqlObject sqlObj, string transName)
        {
          SqlTransaction trans = null;

          // A new server transaction starts only when no active one exists. Otherwise this wrapper
          // runs inside the outer transaction.
          if (!IsActive(sqlObj.Transaction))
            trans = sqlObj.Source.SqlConnection.BeginTransaction(transName);

          return trans;
        }

        public NestableSqlTransaction(SqlObject transactor, string name) :
          base(GetNewTransactionOrNull(transactor, name))
        {
          m_transactor = transactor;
          m_outer = m_transactor.Transaction;
          // The wrapper stands in as the object's Transaction while it is in scope, so commands
          // created meanwhile are enlisted in it.
          m_transactor.Transaction = this;
        }

        protected override void Dispose(bool bIsDisposing)
        {
          // if first transaction or did not create own
          if (m_transactor != null)
          {
            // On dispose the outer transaction is restored, so nesting unwinds in reverse order.
            m_transactor.Transaction = m_outer;
            m_transactor = null;
          }

          base.Dispose(bIsDisposing);
        }

        public override void Commit()
        {
          // Commit and Rollback act only on a transaction this wrapper started. When nested, the
          // outer owner finishes the work.
          if (base.IsValid)
            base.Commit();
        }

        public override void Rollback()
        {
          if (base.IsValid)
            base.Rollback();
        }

        public override bool IsValid
        {
          get
          {
            if (base.IsValid)
              return true;

            var trans = m_outer as SqlTransRef;
            if (trans != null)
              return trans.IsValid;

            return m_outer?.Connection != null;
          }
        }

        public override SqlTransaction SqlTrans
        {
          get
          {
            if (base.IsValid)
              return base.SqlTrans;

            var trans = m_outer as SqlTransRef;
            if (trans != null)
              return trans.SqlTrans;

            return m_outer as SqlTransaction;
          }
        }
      }

      public Transactor(SqlObject sqlObj, string name)
      {
        m_transaction = new NestableSqlTransaction(sqlObj, name);
      }

      public void Dispose()
      {
        m_transaction.Dispose();
      }
    }

    protected class ObjectCommand : SingleCommand<SqlObject>
    {
      public ObjectCommand(SqlObject parent, string script,
        CommandBehavior cmdBehavior = CommandBehavior.SingleResult,
        CommandType cmdType = CommandType.Text,
        List<KeyValuePair<string, Tuple<Type, object>>> parameters = null)
        : base(parent, true, script, cmdBehavior, cmdType, parameters)
      {
        // Commands join the object's current SQL transaction, if there is one, so they run in the
        // same unit of work as a Transactor.
        SqlTransaction sqlTrans = SqlTransRef.GetSqlTrans(parent.Transaction);
        if (sqlTrans != null) Transaction = sqlTrans;
      }
    }

    /// <summary>
    /// Gets a boolean value indicating whether the object is in the 
    /// client's configuration-qtemp database.  This is not a DataGate property,
    /// but a SQL language implementation property.
    /// </summary>
    public bool IsInQtemp
    {
      get
      {
        if (m_isInPerSessionQtemp != null)
          return m_isInPerSessionQtemp.Value;

        // test the path first
        if (string.IsNullOrEmpty(Source.GetQtempConfig()))
          m_isInPerSessionQtemp = false;
        else
        {
          var directory = new StringBuilder();
          var lastToken = new StringBuilder(m_pathname);

          // strip directory (obtain the last token without slashes)
          while (lastToken.Length > 0)
            PathUtil.SplitName(lastToken.ToString(), out lastToken,
              out directory);

          // Only a path whose library component is QTEMP, in any case, counts as being in the
          // session QTEMP. The result is cached.
          m_isInPerSessionQtemp = "QTEMP".Equals(directory.ToString(),
            StringComparison.OrdinalIgnoreCase);
        }

        return m_isInPerSessionQtemp.Value;
      }
    }


    [System.Diagnostics.DebuggerBrowsable(
      System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsFieldRefFile
    {
      get
      {
        // In QTEMP the field reference file is stored as eight hex digits followed by *FIELDREF,
        // which is why the regex is needed alongside the plain name comparison.
        return "*FIELDREF".Equals(ObjectName,
                 StringComparison.OrdinalIgnoreCase)
               || (IsInQtemp && s_qtempFieldRefRegex.IsMatch(ObjectName));
      }
    }

    /// <summary>
    /// Get/Set the member mode.
    /// </summary>
    /// <remarks>The <c>MemberType</c> property gets or sets how a physical or
    /// logical table prepares records for push and pull operations. This
    /// value is defined by the contents of the table and cannot be set or
    /// cleared by a method.
    /// </remarks>
    public virtual SqlMemberMode MemberMode
    {
      get { return m_memberMode; }
      protected set { m_memberMode = value; }
    }

    private void ResolveQtemp()
    {
      // If you are connected, a QTEMP is available if you (not another user)
      //  has already opened the database, and definition.config had something
      //  in it. Open on database... gives you:
      //  DataMode=LIBL, LiblName=database name, definition.config has 
      //  a name if you have executed CRTS with a definition settings...
      //  QTEMP points to (QTEMP) if the name hasn't been used yet.
      //  DatabaseName = "QTEMP"   (database name)
      //  OwnerName    = null      (schema name)
      //  ObjectName   = "QTEMP"   (table or view)

      // if the name hasn't been used yet, expect to get back the name we already have.
      //  With multiple users signed on. each will use a different database.

      if (Connection.State != ConnectionState.Open)
        throw new InvalidOperationException(
          Strings.SqlObject_QtempResReqOpenDb);

      string config = Source.GetQtempConfig();
      if (!string.IsNullOrEmpty(config))
      {
        // need to set name so that the fully qualified name will point to the QTEMP
        // database on the server
        m_sqlDatabaseName = config;

        // typically this is not done for databases, database names are Dgnames, and don't need
        //  to be resolved, but QTEMP is always referenced from the user data area.  If database
        //  is a user's data library (typically a single path component), the database will not
        //  be QTEMP

        // Directories can only be databases, and do not possess extended properties of their own,
        //  so they never get tagged with the HHHHHHHH in QTEMP
        if (this as Client.IDirectory == null)
          ObjectName = GetSessionTaggedObjectName(m_sqlObjectName);
        m_isInPerSessionQtemp = true;
      }
    }

    protected string GetSessionTaggedObjectName(string objName)
    {
      // get the session ID
      int sessionId = Source.GetSessionID(GetTransactedCommand);
      // The session ID is written as exactly eight lowercase hex digits ahead of the name. For
      // example, session 26 with "MyTbl" gives "0000001aMyTbl". Every Substring(8), the FIELDREF
      // regex and IsValidQtempName depend on that fixed width of 8.
      return string.Format(CultureInfo.InvariantCulture, "{0:x8}{1}", sessionId, objName);
    }

    private void GetConfigQtempAndObjectName(string objName,
      out string qtemp, out string decoratedName)
    {
      string name = Source.GetQtempConfig();
      if (string.IsNullOrEmpty(name))
      {
        // With no configured library, the plain QTEMP name and the untagged object name are used.
        qtemp = "QTEMP";
        decoratedName = objName; // return the same name provided
      }
      else
      {
        qtemp = name;
        decoratedName = GetSessionTaggedObjectName(objName);
      }
    }

    /// Returns the TWO-part name that should be used by the SRC for LIBL. The file and object
    ///  name whould be QTempObj. This could be QTEMP.HHHHHHHHMyFileOrObjName IF there is a 
    ///  /config/qtemp value TAG, otherwise, it should be QTEMP.MyFileOrObjName
    /// If the "MyFileOrObjName" does not exist in QTEMP, one of the remaining databases in
    /// the *LIBL list will be used
    private void ResolveStarLibl()
    {
      // eg: Libl(SsDb)="SYSTEM;DB2", QTempLibrary="QTEMP", QTempFileOrObject="QTEMP.B457C2BEMyTbl" (however, 
      //   value for QTempFile if in shift would always be "QTEMP.MyTbl"), ObjectName="dbo.tbl",DatabaseName=*LIBL,
      //   OwnerName="dbo"

      int numberOfLibraries;
      string libl = Source.GetCurrentLibl(out numberOfLibraries);
      string ownerName = PathHelper.Bracketed(OwnerNameOrDbo);

      // qtempLibrary will be session-specific if the config value is tagged
      string qtempLibrary, qtempObject;
      // Both QTEMP candidates are passed to the script, so the object is searched for in QTEMP
      // first and then in each library of the list.
      GetConfigQtempAndObjectName(m_sqlObjectName, out qtempLibrary, out qtempObject);
      string script = SqlScript.ResolveLibl3;

      var lib = new SingleDatabaseCommand(SqlSession, null, script, CommandBehavior.Default);

      lib.AddInputParameter("@ObjectName", PathHelper.Bracketed(m_sqlObjectName));
      lib.AddInputParameter("@OwnerName", ownerName);
      lib.AddInputParameter("@QTempLibrary", PathHelper.Bracketed(qtempLibrary));
      lib.AddInputParameter("@QTempObject", PathHelper.Bracketed(qtempObject));
      lib.AddInputParameter("@LiblIn", libl);

      // find *LIBL (family of UDFs that accept this generic libl)
      DatabaseName = lib.ExecFunction(Connection.Canceler, rdr =>
      {
        // If no library in the list holds the object, the object is reported as not found.
        if (!rdr.Read())
          throw new dgException(dgErrorNumber.dgEmNOTFND);

        return Convert.ToString(rdr[0], CultureInfo.InvariantCulture);
      });
    }

    // if the database name is truly *LIBL or QTEMP, resolve that here
    private void ResolveVirtualDatabase()
    {
      // A database name starting with 'Q' is taken as QTEMP and is resolved against the configured
      // session library. Any other name that still needs resolving is treated as *LIBL, so this
      // relies on the setter leaving only those two names unresolved.
      if (m_sqlDatabaseName.Length > 0 && char.ToUpperInvariant(m_sqlDatabaseName[0]) == 'Q')
        ResolveQtemp();
      else // libl resolution...
        ResolveStarLibl();
      m_isVirtualDatabaseResolved = true;
    }

    [System.Diagnostics.DebuggerBrowsable(
      System.Diagnostics.DebuggerBrowsableState.Never)]
    public string DatabaseName
    {
      get
      {
        EnsureSqlNamesParsed();
        if (!m_isVirtualDatabaseResolved)
          ResolveVirtualDatabase();
        return m_sqlDatabaseName;
      }
      protected set
      {
        // A null database name is rejected here. ResolveVirtualDatabase reads its length and first
        // character without a null check.
        m_sqlDatabaseName = value ?? throw new ArgumentException(Strings.SqlObject_DatabaseNameCantBeNull);
        // Only QTEMP and *LIBL are left unresolved, so reading DatabaseName or ObjectName triggers
        // a server lookup for them. Any other name is used exactly as given.
        m_isVirtualDatabaseResolved = !("QTEMP".Equals(value,
                                          StringComparison.OrdinalIgnoreCase)
                                        || IsStarLibl(value));
      }
    }

    [System.Diagnostics.DebuggerBrowsable(
      System.Diagnostics.DebuggerBrowsableState.Never)]
    public string OwnerName
    {
      get
      {
        EnsureSqlNamesParsed();
        return m_sqlSchemaName;
      }
      protected set
      {
        m_sqlSchemaName = value;
      }
    }

    [System.Diagnostics.DebuggerBrowsable(
      System.Diagnostics.DebuggerBrowsableState.Never)]
    public string ObjectName
    {
      get
      {
        EnsureSqlNamesParsed();
        if (!m_isVirtualDatabaseResolved)
          ResolveVirtualDatabase();
        return m_sqlObjectName;
      }
      protected set
      {
        m_sqlObjectName = value;
        // The cached three-part name depends on the object name, so it is cleared here.
        m_sqlName = null;
      }
    }

    protected static bool IsStarLibl(string name)
    {
      return "*LIBL".Equals(name, StringComparison.OrdinalIgnoreCase);
    }


    protected static bool IsStarUnique(string name, bool bInQtemp,
      SqlSource source)
    {
      string dgName = PathHelper.SsToDgFileName(name, source);
      // Objects in QTEMP carry the 8-character session tag, which has to be stripped before
      // comparing with *UNIQUE.
      if (bInQtemp)
        dgName = dgName.Substring(8);
      return "*UNIQUE".Equals(dgName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsValidQtempName(string name, out int sessionID)
    {
      sessionID = 0;
      var style = NumberStyles.AllowHexSpecifier;
      var info = NumberFormatInfo.GetInstance(CultureInfo.InvariantCulture);
      // The name is valid only if it is longer than 8 characters and its first 8 characters parse
      // as hex. On success sessionID holds that value, for example "0000001aX" gives 26. On
      // failure sessionID is 0.
      return name != null && name.Length > 8 &&
             int.TryParse(name.Substring(0, 8), style, info,
               out sessionID);
    }

    private string GetNonDirectorySqlNameInternal(string objectName)
    {
      // This builds the three-part name [db].[owner].[obj]. With no owner it becomes [db]..[obj],
      // which makes the server use the default schema.
      var sb = new StringBuilder(PathHelper.Bracketed(DatabaseName));
      sb.Append('.');

      // No owner for a directory...
      if (!string.IsNullOrEmpty(OwnerName))
        sb.Append(PathHelper.Bracketed(OwnerName));

      sb.Append('.');
      sb.Append(PathHelper.Bracketed(objectName));

      return sb.ToString();
    }

    [System.Diagnostics.DebuggerBrowsable(
      System.Diagnostics.DebuggerBrowsableState.Never)]
    public virtual string SqlName
    {
      get
      {
        if (m_sqlName == null)
          m_sqlName = GetNonDirectorySqlNameInternal(ObjectName);
        return m_sqlName;
      }
    }

    public virtual string GetSchemaObjectName(bool bracketed = true)
    {
      StringBuilder mediumName = new StringBuilder();
      // The schema is left out when the owner is empty, which gives a one-part name.
      if (!string.IsNullOrEmpty(OwnerName))
      {
        string schemaName = bracketed ? PathHelper.Bracketed(OwnerName) : OwnerName;
        mediumName.Append(schemaName);
        mediumName.Append('.');
      }
      string objName = bracketed ? PathHelper.Bracketed(ObjectName) : ObjectName;
      mediumName.Append(objName);
      return mediumName.ToString();
    }

    [System.Diagnostics.DebuggerBrowsable(
      System.Diagnostics.DebuggerBrowsableState.Never)]
    public string OwnerNameOrDbo
    {
      get
      {
        // An empty or null owner means the default dbo schema.
        return (!string.IsNullOrEmpty(OwnerName)) ? OwnerName : "dbo";
      }
    }

    /// <summary>
    /// Get the open session ID connection (DataGate SqlSource)
    /// </summary>
    public SqlConnection SqlSession
    {
      get { return Source.SqlConnection; }
    }

    protected SqlCommand GetTransactedCommand(string db, string cmdText)
    {
      SqlTransaction trans = SqlTransRef.GetSqlTrans(Transaction);
      return CommandHelper.GetDatabaseCommand(SqlSession, DatabaseName, cmdText, trans);
    }

    protected SqlCommand GetTransactedCommand(string db)
    {
      return GetTransactedCommand(db, string.Empty);
    }

    protected SqlCommand GetTransactedCommand()
    {
      return GetTransactedCommand(DatabaseName);
    }

    #endregion

    #endregion
  }
}
