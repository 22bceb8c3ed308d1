/*
 * Manages writable performance counters of one category and instance, kept by counter name.
 * InitialiseCounters creates them, SetCounter and IncrementCounter update them by name, and
 * DisposeCounters or Dispose releases them. Failures never throw to the caller: each method
 * returns false and reports a warning through Logger, but only the first warning after each
 * InitialiseCounters call is written. CounterCategoryInstance is the value pair that names the
 * category and instance, with equality, hashing and a readable text form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// Encapsulates colleciton of <see cref="PerformanceCounter"/>s by instance name.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1063:ImplementIDisposableCorrectly",
            Justification = "No unmanaged resources exist")]
    public sealed class PerformanceCounterContainer : IDisposable
    {
        private readonly CounterCategoryInstance _categoryInstance;
        private readonly string _loggingCategory;
        /// <summary>
        /// Created on the first initialisation that has names and kept after DisposeCounters
        /// empties it, so later calls reuse it.
        /// </summary>
        private Dictionary<string, PerformanceCounter> _counters = null;

        /// <summary>
        /// Cleared after one warning is logged and set again only by InitialiseCounters, which
        /// limits warnings to one between initialisations.
        /// </summary>
        private bool _enableLogging = true;
        private readonly object _locker = new object();

        /// <summary>
        /// Warnings from this container are written under logCategory.
        /// </summary>
        public PerformanceCounterContainer(CounterCategoryInstance categoryInstance, string logCategory = "Talrelor.Lib.PerformanceCounterContainer")
        {
            _categoryInstance = categoryInstance;
            _loggingCategory = logCategory;
        }

        /// <summary>
        /// Wraps the names in a CounterCategoryInstance, where a null instanceName becomes the
        /// default instance name.
        /// </summary>
        public PerformanceCounterContainer(string categoryName, string instanceName, string logCategory = "Talrelor.Lib.PerformanceCounterContainer")
            : this(new CounterCategoryInstance(categoryName, instanceName), logCategory)
        {
        }

        public void Dispose()
        {
            DisposeCounters();
        }

        public bool InitialiseCounters(bool reset, params string[] counterNames)
        {
            lock (_locker)
            {
                try
                {
                    // Turns warning logging back on at the start of each initialisation.
                    _enableLogging = true;

                    if (counterNames != null &&
                        counterNames.Length > 0)
                    {
                        // Capacity is sized to the first batch only; later calls add to the same
                        // dictionary.
                        if (_counters == null)
                        {
                            _counters = new Dictionary<string, PerformanceCounter>(counterNames.Length);
                        }

                        foreach (string counterName in counterNames)
                        {
                            // Blank names are skipped with a warning, but they do not stop the
                            // remaining names or change the true result.
                            if (string.IsNullOrWhiteSpace(counterName))
                            {
                                LogWarning(string.Format("Unable to create unnamed counter in: {0}", _categoryInstance));
                            }
                            else
                            {
                                PerformanceCounter pc;
                                // Existing counters are kept, so calling again with the same names
                                // creates nothing new and only applies reset.
                                if (!_counters.TryGetValue(counterName, out pc))
                                {
                                    // The final false opens the counter writable, which SetCounter
                                    // and IncrementCounter need.
                                    pc = new PerformanceCounter(_categoryInstance.CategoryName, counterName, _categoryInstance.InstanceName, false);
                                    _counters.Add(counterName, pc);
                                }
                                // reset zeroes new and existing counters alike.
                                if (reset)
                                {
                                    pc.RawValue = 0;
                                }
                            }
                        }
                        return true;
                    }

                    // Null or empty counterNames end up here and give false.
                    LogWarning(string.Format("No counters specified for initialisation: {0}", _categoryInstance));
                    return false;
                }
                catch (Exception exc)
                {
                    // Counters created before the exception stay in the dictionary and can still
                    // be used.
                    LogWarning(string.Format("Unable to create {0} performance counters: {1}", _categoryInstance, exc));
                    return false;
                }
            }
        }

        public string Category
        {
            get { return _categoryInstance.CategoryName; }
        }

        public string Instance
        {
            get { return _categoryInstance.InstanceName; }
        }

        public bool HasCounters
        {
            // False both before initialisation and after DisposeCounters.
            get { return _counters != null && _counters.Count > 0; }
        }

        public bool CounterExists(string counterName)
        {
            return _counters != null && counterName != null && _counters.ContainsKey(counterName);
        }

        public bool SetCounter(string counterName, long value)
        {
            PerformanceCounter pc = null;

            // A null name, an unknown name or no initialisation all lead to the not-found warning
            // and false.
            lock (_locker)
            if (_counters != null && counterName != null && _counters.TryGetValue(counterName, out pc))
            {
                try
                {
                    // Sets the absolute value, unlike IncrementCounter, which adds to it.
                    pc.RawValue = value;
                    return true;
                }
                catch (Exception exc)
                {
                    LogWarning(string.Format("Unable to update {0} {1} performance counter: {2}",
                            _categoryInstance,
                            counterName,
                            exc));
                    return false;
                }
            }
            else
            {
                LogWarning(string.Format("Performance counter not found: {0} {1}", _categoryInstance, counterName));
                return false;
            }
        }

        public bool IncrementCounter(string counterName, long step)
        {
            PerformanceCounter pc = null;

            lock (_locker)
            if (_counters != null && counterName != null && _counters.TryGetValue(counterName, out pc))
            {
                try
                {
                    // step may be negative: IncrementBy(-2) on a raw value of 5 leaves 3.
                    pc.IncrementBy(step);
                    return true;
                }
                catch (Exception exc)
                {
                    LogWarning(string.Format("Unable to update {0} {1} performance counter: {2}",
                            _categoryInstance,
                            counterName,
                            exc));
                    return false;
                }
            }
            else
            {
                LogWarning(string.Format("Performance counter not found: {0} {1}", _categoryInstance, counterName));
                return false;
            }
        }

        public void DisposeCounters()
        {
            lock (_locker)
            {
                try
                {
                    // Does nothing when there are no counters, so calling DisposeCounters and then
                    // Dispose has no further effect.
                    if (HasCounters)
                    {
                        foreach (PerformanceCounter counter in _counters.Values)
                        {
                            counter.Dispose();
                        }

                        // The dictionary is emptied but kept, so InitialiseCounters can fill it
                        // again.
                        _counters.Clear();
                    }

                }
                catch (Exception exc)
                {
                    LogWarning(string.Format("Error disposing {0} performance counters: {1}", _categoryInstance, exc));
                }
            }
        }

        private void LogWarning(string message)
        {
            if (_enableLogging)
            {
                Logger.Write(LogLevel.Warn, _loggingCategory, message);
                _enableLogging = false;
            }
        }
    }

    /// <summary>
    /// Represents an immutable pair of category name with instance name for a <see cref="PerformanceCounter"/>.
    /// </summary>
    public struct CounterCategoryInstance : IEquatable<CounterCategoryInstance>
    {
        /// <summary>
        /// Used when no instance name is given or when a null one is passed.
        /// </summary>
        private const string _defaultInstance = "Default instance";

        private readonly string _categoryName;
        private readonly string _instanceName;

        public CounterCategoryInstance(string categoryName, string instanceName = _defaultInstance)
        {
            _categoryName = categoryName;
            // Only the instance name gets a default; a null category name is kept as null.
            _instanceName = instanceName ?? _defaultInstance;
        }

        public string CategoryName
        {
            get { return _categoryName; }
        }

        public string InstanceName
        {
            get { return _instanceName; }
        }

        public bool Equals(CounterCategoryInstance other)
        {
            // Compares both names ordinally and case-sensitively.
            return _categoryName == other._categoryName && _instanceName == other._instanceName;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            Justification = "Need to validate the obj is the correct type")]
        public override bool Equals(object obj)
        {
            // Null, and boxed values of any other type, compare unequal.
            return obj is CounterCategoryInstance ? Equals((CounterCategoryInstance)obj) : false;
        }

        public override int GetHashCode()
        {
            // Null names hash like empty strings, so a default-constructed value still hashes;
            // swapping category and instance gives the same hash.
            return (_categoryName ?? string.Empty).GetHashCode() ^ (_instanceName ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            // For example, category "Cache" with no instance name prints "Cache (Default
            // instance)".
            return string.Format("{0} ({1})", _categoryName, _instanceName);
        }

        public static bool operator ==(CounterCategoryInstance cci1, CounterCategoryInstance cci2)
        {
            // Both operators defer to Equals, so they follow the same ordinal, two-name rule.
            return cci1.Equals(cci2);
        }

        public static bool operator !=(CounterCategoryInstance cci1, CounterCategoryInstance cci2)
        {
            return !cci1.Equals(cci2);
        }
    }
}
