/*
 * Two sort directions. Ascending is zero, so it is the default value.
 */
namespace Talrelor.Lib
{
  public enum SortableOrder
  {
    Ascending,
    Descending
  }
}
