/*
 * Immutable value describing a dependent by its object type, dependent type and path name, created
 * only within the client assembly. Equals and GetHashCode both combine the same three values, so
 * instances can act as dictionary keys or set members.
 */
using CYRIVO.DataGate.Common;
using CYRIVO.DataGate.Common.Util;
using System;

namespace CYRIVO.DataGate.Client {

  /// <summary>Represents a client O/S dependent</summary>
  public class Dependent : IEquatable<Dependent> {
    #region Constructors

    /// <summary>
    /// Values are stored unchanged; pathName may be null, which the equality and hashing methods
    /// accept.
    /// </summary>
    internal Dependent(AdgObjectTypes adgObjectType, DependentTypes dependentType, string pathName) {
      AdgObjectType = adgObjectType;
      DependentType = dependentType;
      PathName = pathName;
    }

    #endregion Constructors

    #region APIs

    /// <summary>DataGate object type</summary>
    public AdgObjectTypes AdgObjectType { get; }

    /// <summary>Dependent type</summary>
    public DependentTypes DependentType { get; }

    /// <summary>Pathname</summary>
    public string PathName { get; }

    /// <summary>ToString override</summary>
    public override string ToString() {
      return PathName;
    }

    /// <summary>IEquatable Equals</summary>
    public bool Equals(Dependent other) {
      // A null argument gives false; two null path names count as equal.
      return other != null
          && AdgObjectType == other.AdgObjectType
          && DependentType == other.DependentType
          && string.Equals(PathName, other.PathName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Object override of Equals</summary>
    public override bool Equals(object obj) {
      // A non-Dependent argument becomes null through the cast and so yields false.
      return Equals(obj as Dependent);
    }

    /// <summary>Object override of HashCode</summary>
    public override int GetHashCode() {
      int hashCode = 0;
      hashCode ^= AdgObjectType.GetHashCode();
      hashCode ^= DependentType.GetHashCode();
      // A null path adds nothing, keeping equal null-path instances' hashes identical.
      if (PathName != null) hashCode ^= ClrStringHelpers.GetHashCodeOrdinalIgnoreCase(PathName);
      return hashCode;
    }

    #endregion APIs
  }
}
