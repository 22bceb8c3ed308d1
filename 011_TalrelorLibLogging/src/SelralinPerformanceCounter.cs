/*
 * Wraps a single writable system performance counter so that creating and incrementing it never
 * throws to the caller. Create checks the names and builds the counter, logging a warning and
 * returning null on bad input or any failure. The Increment extension accepts that null and
 * returns false. Once a counter exists, failures while incrementing go through LogWarning, which
 * writes only the first warning for that instance and then stays silent.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// A wrapper class around performance counter.
    /// All performance counters are atomic and all members in this
    /// class are thread safe.
    /// It is recommened to pass the same instance of the class around
    /// to write to the same counter from multiple threads.
    /// Depending on the category used the counter(s) can be accessed from other processes.
    /// Note that normal permission restriction applies i.e.
    /// only users with correct access can read counter data 
    /// (system restrictions, exceptions are raised within the class).
    /// </summary>
    public sealed class SelralinPerformanceCounter : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose. The PerformanceCounter property then returns null, so Increment
        /// throws inside its try and reports a warning instead of crashing.
        /// </summary>
        PerformanceCounter _counter;
        readonly string _counterName;
        readonly CounterCategoryInstance _categoryInstance;
        readonly string _loggingCategory; 
               
        SelralinPerformanceCounter(CounterCategoryInstance categoryInstance, string counterName, bool reset, string logCategory)
        {
            _counterName = counterName;
            _categoryInstance = categoryInstance;
            _loggingCategory = logCategory;
            // The final false opens the counter writable, which IncrementBy and the RawValue
            // assignment need. Any exception thrown here propagates to Create, which logs it and
            // returns null.
            _counter = new PerformanceCounter(categoryInstance.CategoryName, counterName, categoryInstance.InstanceName, false);
            if (reset)
            {
                // Resetting writes the raw value directly, discarding whatever count the counter
                // already held.
                _counter.RawValue = 0;
            }
        }

        //do not want any warnings to get logged more than once
        bool _enableLogging=true;

        /// <summary>
        /// Create a new counter without initialising it.  
        /// Faults are only reported once per counter.
        /// </summary>
        /// <param name="categoryName">The category name to use for this counter</param>
        /// <param name="counterName">The name of the countesr</param>
        /// <param name="instanceName">The instance name for the counter</param>
        /// <param name="reset">Set to true to reset the counter</param>
        /// <param name="logCategory">The category to use for logging by the <see cref="Logger.Write(string,Exception)"/> method</param>
        /// <returns></returns>
        public static SelralinPerformanceCounter Create(string categoryName, string counterName, string instanceName, bool reset,string logCategory )
        {
            // Stays null on every failure path, so callers must be ready for a null result.
            // Increment treats null as a no-op that returns false.
            SelralinPerformanceCounter counter = null;
            try
            {
                if (String.IsNullOrWhiteSpace(categoryName))
                {
                    Logger.Write(LogLevel.Warn, logCategory, "Invalid performance counter category name.");
                }
                else
                {
                    // A null instance name becomes the empty string. A blank category name never
                    // reaches this point because the branch above rejects it.
                    var cat = new CounterCategoryInstance(categoryName, instanceName ?? string.Empty);

                    if (String.IsNullOrWhiteSpace(counterName))
                    {
                        Logger.Write(LogLevel.Warn, logCategory, string.Format("Unable to create unnamed counter in: {0}", cat));
                    }
                    else
                    {
                        counter = new SelralinPerformanceCounter(cat, counterName, reset, logCategory);
                    }
                }
            }
            catch (Exception ex)
            {
                //don't want to rethrow exceptions, only put a warning in the log
                Logger.Write(logCategory, ex);
            }

            return counter;
        }

        /// <summary>
        /// Closes the performance counter and its category, frees all resources used.
        /// </summary>
        public void Dispose()
        {
            // Clearing the field after disposing means a repeat call finds null and does nothing.
            if (_counter != null)
            {
                _counter.Dispose();
                _counter = null;
            }
        }

        /// <summary>
        /// Provides direct access to the performance counter
        /// </summary>
        public PerformanceCounter PerformanceCounter{
            get { return _counter; }
        }

        /// <summary>
        /// Logs a warning for this counter, only the first warning is written
        /// </summary>
        public void LogWarning(string message)
        {
            // After the first warning the flag stays false for the life of this instance. A
            // counter that keeps failing therefore produces one log line, not one per increment.
            if (_enableLogging)
            {
                // The counter and category names are appended so that the single warning
                // identifies which counter failed.
                Logger.Write(LogLevel.Warn, _loggingCategory, message + string.Format(" Counter Name: {0}, Category {1}", _counterName, _categoryInstance));
                _enableLogging = false;
            }
        }
    }

    /// <summary>
    /// Provides method to increment performance counters for simple changes off the main
    /// code path.
    /// </summary>
    public static class CounterExtensions
    {
        /// <summary>
        /// Increments counter by a given amount. 
        /// </summary>
        /// <param name="selralinCounter">The counter being incremented</param>
        /// <param name="step">The amount to incremented by.</param>
        /// <returns>True upon success and false if the counter has not been initialsed or if there are any exceptions.</returns>
        public static bool Increment(this SelralinPerformanceCounter selralinCounter, long step = 1)
        {
            // A null counter, as returned by a failed Create, is allowed and simply yields false.
            if (selralinCounter != null)
            {
                try
                {
                    // IncrementBy adds step to the counter's value; a negative step lowers it.
                    selralinCounter.PerformanceCounter.IncrementBy(step);
                    return true;
                }
                catch (Exception ex)
                {
                    // The exception text is folded into the warning, which LogWarning writes only
                    // the first time for this counter.
                    selralinCounter.LogWarning(string.Format("Error incrementing performance counter: {0}", ex));
                    return false;
                }
            }
            return false;
        }

    }
}
