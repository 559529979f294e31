/*
 * Read-only record of an object's type, subtype, ID and parent ID. Only code in the same assembly
 * can create one, because the constructor is internal.
 */
namespace CYRIVO.DataGate.Client
{
  using CYRIVO.DataGate.Common;

  public class ObjectAttributes
  {
    internal ObjectAttributes(AdgObjectTypes adgObjectType, AdgSubTypes adgSubType, int objectID, int parentID)
    {
      AdgObjectType = adgObjectType;
      AdgSubType = adgSubType;
      ObjectID = objectID;
      ParentID = parentID;
    }

    public AdgObjectTypes AdgObjectType { get; }

    public AdgSubTypes AdgSubType { get; }

    public int ObjectID { get; }

    public int ParentID { get; }
  }
}
