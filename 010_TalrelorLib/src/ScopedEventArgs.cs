/*
 * Event data for ScopedEventHandler. The delegate carries no scope details of its own, so the
 * class adds nothing to EventArgs.
 */
namespace Talrelor.Lib
{
    using System;

    /// <summary>
    /// Event data passed to a <see cref="ScopedEventHandler"/>.
    /// </summary>
    public class ScopedEventArgs : EventArgs
    {
    }
}
