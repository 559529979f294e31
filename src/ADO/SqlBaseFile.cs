/*
 * Describes a SQL-backed base file that reads its metadata from the database object at its stored
 * path. Extract opens that object on the caller's connection and transaction, records its object
 * and owner names, and then has the generated format and format ID fill themselves from it.
 */
namespace CYRIVO.DataGate.ADO
{
using System ;
using System.IO ;
using System.Xml ;
using CYRIVO.DataGate.Common ;

internal class SqlBaseFile : BaseFile, ISqlFileDef 
{
    public SqlBaseFile(XmlNode container, XmlElement element, String path)
    : base(container, element) {
        Path = path;
    }

    // Derived Properties ***
    // ---------------------

    protected override Func<FormatDef> FormatGen { get {
        return () => new SqlFormatDef(Element,null,"*basefmt",false) ;
    }}
    
    protected override Func<FileDefFormatID> FormatIDGen { get {
        return () => new SqlBaseFileFormatID() ;
    }}

    public SqlFormatDef SqlFormat { get { return Format as SqlFormatDef ; }}
    public SqlBaseFileFormatID SqlFormatID { get { return FormatID as SqlBaseFileFormatID ; }}

    public String ExtractedObjectName    { get; private set; }
    public String ExtractedOwnerNameOrDbo { get; private set; }

    // Extract ***
    // -------

    public void Extract(SqlFileObject file, ISqlFileDef parent) {
        // Opened with this definition's Path rather than the passed file's, and disposed only
        // after both extracts have run.
        using (var f = new SqlFileObject(file.Connection, Path, file.Transaction)) {
            ExtractedObjectName = f.ObjectName ;
            ExtractedOwnerNameOrDbo = f.OwnerNameOrDbo ;
            SqlFormat.Extract(f, this);
            SqlFormatID.Extract(f, this);
        }
    }
}

internal class SqlBaseFileFormatID : FileDefFormatID, ISqlFileDef 
{
    public void Extract(SqlFileObject file, ISqlFileDef parent) {
        // The same fixed string is set for every file; neither argument is read.
        AsString = "CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC";
    }
}
}
