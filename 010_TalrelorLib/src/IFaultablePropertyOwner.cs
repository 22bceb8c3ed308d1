/*
 * Adds per-property fault levels to IPropertyOwner, with optional limit text passed in or returned
 * by reference.
 */
namespace Talrelor.Lib
{
  using System;

  public interface IFaultablePropertyOwner : IPropertyOwner
  {
    Fault GetFault(string name);
    Fault HasFaults();
    bool SetFault(string name, Fault fault);
    Fault GetFault(string name, ref string limitInfo);
    bool SetFault(string name, Fault fault, String limitInfo);
    void ClearFaults();
  }
}
