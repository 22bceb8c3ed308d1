/*
 * NotChecked is -1, below Pass. Pass, Warning and Error rise from 0 to 2, so numeric order follows
 * severity.
 */
namespace Talrelor.Lib
{
  public enum Fault
  {
    NotChecked = -1,
    Pass = 0,
    Warning = 1,
    Error = 2,
  }
}
