/*
 * Extends IPropertyOwner with a Guid kept per property name and a cleanup call.
 */
namespace Talrelor.Lib
{
  using System;

  public interface ICustomPropertyOwner : IPropertyOwner
  {
    Guid GetCustomId(string name);
    void SetCustomId(string name, Guid Id);
    void CleanupCustomProperties();
  }
}
