/*
 * Declares three marker attributes that hold no state; C# nullable analysis finds them by name and
 * namespace, so both must stay as they are.
 */
namespace System.Diagnostics.CodeAnalysis {
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
  internal sealed class DisallowNullAttribute : Attribute {
    public DisallowNullAttribute() {
    }
  }

  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
  internal sealed class MaybeNullAttribute : Attribute {
    public MaybeNullAttribute() {
    }
  }

  [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
  internal sealed class MaybeNullWhenAttribute : Attribute {
    /// <summary>
    /// The flag names the return value at which the marked parameter may be null; nothing stores
    /// it, because the analysis reads it from the attribute usage.
    /// </summary>
    public MaybeNullWhenAttribute(bool when) {
    }
  }
}
