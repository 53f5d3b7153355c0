/*
 * Declares marker enums and one attribute; none of it runs logic. The attribute tags
 * on_property_changed in filter_view_model. The flag enums combine bits: for example,
 * UpdatedContent is 6, which is ModifyExistingContent (2) plus bit 4.
 */
using System;

namespace brinorix.Annotations
{
  public enum AssertionConditionType {
    IS_TRUE     = 0,
    IS_FALSE    = 1,
    IS_NULL     = 2,
    IS_NOT_NULL = 3,
  }

  [Flags]
  public enum CollectionAccessType {
    None                  = 0,
    Read                  = 1,
    ModifyExistingContent = 2,
    UpdatedContent        = 6,
  }

  [Flags]
  public enum ImplicitUseKindFlags {
    /// <summary>
    /// Default is 7, the union of Access, Assign and InstantiatedWithFixedConstructorSignature, and
    /// it leaves out 8.
    /// </summary>
    Default                                   = 7,
    Access                                    = 1,
    Assign                                    = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature   = 8,
  }

  [Flags]
  public enum ImplicitUseTargetFlags {
    Default     = 1,
    Itself      = 1,
    Members     = 2,
    /// <summary>
    /// WithMembers is 3, which is Itself plus Members.
    /// </summary>
    WithMembers = 3,
  }

  /// <summary>
  /// Marks a method that raises PropertyChanged for the property name it is given.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
    public NotifyPropertyChangedInvocatorAttribute() { }
    public NotifyPropertyChangedInvocatorAttribute(string parameterName) {
      ParameterName = parameterName;
    }

    public string ParameterName { get; }
  }
}
