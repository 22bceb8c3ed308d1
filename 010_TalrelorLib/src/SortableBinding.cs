/*
 * Binding choices for public properties, public fields and private fields, plus a zero-valued
 * Default.
 */
namespace Talrelor.Lib
{
  public enum SortableBinding
  {
    Default,
    PublicProperty,
    PublicField,
    PrivateField
  }
}
