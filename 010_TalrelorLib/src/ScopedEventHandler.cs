/*
 * Delegate for events whose data is a ScopedEventArgs, with the raising object as sender.
 */
namespace Talrelor.Lib
{
  public delegate void ScopedEventHandler(object sender, ScopedEventArgs e);
}
