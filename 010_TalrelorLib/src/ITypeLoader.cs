/*
 * Contract for a loader with one refresh call that reports whether anything changed.
 */
namespace Talrelor.Lib
{
  public interface ITypeLoader
  {
    /// <summary>
    /// Force refresh of any serialized/deserialized Udf's on the server
    /// Return True if any UDF's changed
    /// </summary>
    bool RefreshUdfRegistration();
  }
}
