/*
 * Contract for objects whose values are reached by property name. Callers list the names, then
 * read or write values, units and a stored reason a value was rejected, all keyed by the same name
 * string.
 */
namespace Talrelor.Lib
{
  public interface IPropertyOwner
  {
    /// <summary>
    /// Readonly list of Property names
    /// </summary>
    /// <returns></returns>
    string[] GetPropertyNames();

    /// <summary>
    /// Get the property units.  Default = given property
    /// </summary>
    /// <param name="name">property name</param>
    /// <returns>units</returns>
    string GetPropertyUnits(string name);

    /// <summary>
    /// Set the Channel units of measure
    /// </summary>
    /// <param name="units"></param>
    void SetPropertyUnits(string name, string units);

    /// <summary>
    /// Untyped read, so value types come back boxed.
    /// </summary>
    object GetPropertyValue(string name);

    /// <summary>
    /// Typed counterpart of the object-returning getter, for callers that know the property's type.
    /// </summary>
    T GetPropertyValue<T>(string name);

    /// <summary>
    /// The propertyName values themselves can be set
    /// By exposing theses records as boxed objects.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    void SetPropertyValue(string name, object value);

    /// <summary>
    /// Store a user specified reason why setting a value is invalid.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    void SetInvalidReason(string name, string reason);

    /// <summary>
    /// Get a user specified reason why setting a particular 
    /// value failed.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    string GetInvalidReason(string name);

  }
}
