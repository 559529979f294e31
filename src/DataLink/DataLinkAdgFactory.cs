/*
 * Creates client objects for a connection, such as data areas, directories, files, members,
 * licenses and library lists, through one shared instance. Path-based kinds all pass through the
 * static type switch, so the typed New methods and the generic NewObject share one mapping from
 * AdgObjectTypes to a concrete class.
 */
using System;
using CYRIVO.DataGate.Client;
using CYRIVO.DataGate.Common;

namespace CYRIVO.DataGate.DataLink
{
  internal class DataLinkAdgFactory : IAdgFactory
  {
    /// <summary>
    /// The static constructor sets Default once and the constructor is private, so every caller
    /// shares this single factory.
    /// </summary>
    public static IAdgFactory Default { get; private set; }
    static DataLinkAdgFactory() 
    { Default = new DataLinkAdgFactory(); }
    DataLinkAdgFactory() { }

    /// <summary>
    /// Any type outside the four listed cases leaves obj null, so callers get null back rather than
    /// an exception.
    /// </summary>
    public static IAdgObject GetNewObject(AdgConnection cn, AdgObjectTypes type, string path)
    {
      IAdgObject obj = null;

      switch (type)
      {
        case AdgObjectTypes.DataArea: obj = new DataArea(cn, path); break;
        case AdgObjectTypes.Directory: obj = new Directory(cn, path); break;
        case AdgObjectTypes.File: obj = new FileObject(cn, path); break;
        case AdgObjectTypes.Member: obj = new Member(cn, path); break;
      }
      return obj;
    }



    public IFileObject NewFile(AdgConnection cn, string PathName) 
    { return (FileObject)GetNewObject(cn, AdgObjectTypes.File, PathName); }

    public IMember NewMember(AdgConnection cn, string PathName)
    { return (Member)GetNewObject(cn, AdgObjectTypes.Member, PathName); }

    public IServerLicense ServerLicense(AdgConnection cn) { return new ServerLicense(cn); }

    public ILibraryList NewLibraryList(AdgConnection cn) { return new LibraryList(cn); }

    /// <summary>
    /// Calls the constructor directly because the switch has no way to pass the DataAreaType
    /// subtype.
    /// </summary>
    public IDataArea NewDataArea(AdgConnection cn, string PathName, AdgSubTypes DataAreaType)
    { return new DataArea(cn, PathName, DataAreaType); }

    public IDirectory NewDirectory(AdgConnection cn, string PathName)
    { return (Directory)GetNewObject(cn, AdgObjectTypes.Directory, PathName); }

    public IAdgObject NewObject(AdgConnection cn, AdgObjectTypes type, string path)
    { return GetNewObject(cn, type, path); }

    public ISystemValue NewSystemValue(AdgConnection cn, bool withNewTransaction)
    { throw new NotSupportedException(); }
  }
}
