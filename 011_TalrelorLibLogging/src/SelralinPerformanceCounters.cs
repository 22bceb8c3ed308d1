/*
 * Keeps a process-wide registry of performance counter containers keyed by category instance, and
 * routes every set, increment, existence check and dispose call to the container for that key.
 * InitialiseCounters must run first for a key: until a container is registered, every other call
 * for that key does nothing or returns false, without any warning. Each overload taking a plain
 * category name builds a key with the fixed instance name "Default instance" and forwards to the
 * key-based version. The CounterIncrement and CounterValue structs pair a counter name with a step
 * or target value for the bulk calls, which hand each item to the container in array order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// A tool to change the value of several counters at once as a single atomic
    /// operation. All operations are performed within a lock. 
    /// Performance counters are generally light weight so locks are only used for
    /// bulk updates which must be atomic. (Although it is possible to write
    /// to performance counters without locks, as it is not guaranteed that the
    /// value is incremented correctly.) An example where this is really 
    /// useful is if you have a number of counters which you would like to
    /// reset to zero at the same time. If two threads try resetting the same counters
    /// then counters which were were reset outside the lock will be lost.
    /// 
    /// This class is analogous to the <see cref="SelralinPerformanceCounter"/> class, 
    /// but rather than allowing access to a single counter it allows access to 
    /// all counters.  Internally the class <see cref="PerformanceCounterContainer"/>
    /// provides locking for container and provides the same functionality for all
    /// the counters within the category.
    /// 
    /// Faults are only reported once per category. 
    /// 
    /// All members of this class are static and thread safe.
    /// 
    /// Performance counters count events, so where performance counters track values
    /// you would expect the values to remain fixed, so attempts to increment them always
    /// fails and a single performance object per counter is returned.
    /// </summary>
    public static class SelralinPerformanceCounters
    {
        //the default category to use for logging
        const string _defaultLogCategory = "Talrelor.Lib.SelralinPerformanceCounters";
        /// <summary>
        /// Provides thread safe container for all counters 
        /// and string fault logging
        /// </summary>
        static ConcurrentDictionary<CounterCategoryInstance,PerformanceCounterContainer> _allCounters = new ConcurrentDictionary<CounterCategoryInstance,PerformanceCounterContainer>(4,8);
  

        /// <summary>
        /// Create all the named counters.  As counters are shared resources you need to
        /// specify the category instance to create. The instance name can be the empty string, e.g. "" 
        /// or some more descriptive names. 
        /// </summary>
        /// <param name="categoryInstance">The category instance of the counters to create</param>
        /// <param name="logCategory">The category to use for logging by the <see cref="Logger.Write(string,Exception)"/> method</param>
        /// <param name="resetCounters">If true the counter is set to zero otherwise the existing value is retained</param>
        /// <param name="counterNames">The names of the counters to create.</param>
        /// <returns></returns>
        public static bool InitialiseCounters(CounterCategoryInstance categoryInstance,string logCategory,bool resetCounters,params string[] counterNames )
        {
           
            PerformanceCounterContainer container;
            
            //exception handling is done inside the container class
            if (!_allCounters.TryGetValue(categoryInstance,out container))
            {
                // A null log category falls back to the library default. The log category is fixed
                // when the container is first created, so later calls for the same key with a
                // different category do not change it.
                container = _allCounters.GetOrAdd(categoryInstance, new PerformanceCounterContainer(categoryInstance,logCategory??_defaultLogCategory));
            }
            
            // Runs for both new and existing containers, so a second call with further names goes
            // to the same container.
            return container.InitialiseCounters(resetCounters,counterNames);              
        }

        /// <summary>
        /// Create all the named counters within the given category using the default instance name.
        /// </summary>
        /// <param name="categoryName">The category of the counters to create</param>
        /// <param name="resetCounters">If true the counter is set to zero otherwise the existing value is retained</param>
        /// <param name="counterNames">The names of the counters to create.</param>
        /// <returns></returns>
        public static bool InitialiseCounters(string categoryName, bool resetCounters, params string[] counterNames)
        {
            // Uses the default log category and the instance name "Default instance". A counter
            // set up here is reached only through the other name-only overloads or a key built
            // with that same instance name.
            return InitialiseCounters(new CounterCategoryInstance(categoryName, "Default instance"), _defaultLogCategory, resetCounters, counterNames);
        }

        /// <summary>
        /// Returns true if the the counter exists
        /// </summary>
        /// <param name="categoryInstance">The category to check</param>
        /// <param name="counterName">The counter to check</param>
        /// <returns></returns>
        public  static bool  CounterExists(CounterCategoryInstance categoryInstance, string counterName)
        {
            PerformanceCounterContainer container;
            // An unregistered key gives false without touching any system counter.
            return _allCounters.TryGetValue(categoryInstance, out container) ? container.CounterExists(counterName) : false;  
        }

        /// <summary>
        /// Returns true if the the counter exists
        /// </summary>
        /// <param name="categoryName">The category to check</param>
        /// <param name="counterName">The counter to check</param>
        /// <returns></returns>
        public static bool CounterExists(string categoryName, string counterName)
        {
            // Builds the same "Default instance" key that the name-only InitialiseCounters uses.
            return CounterExists(new CounterCategoryInstance(categoryName, "Default instance"), counterName);
        }

        /// <summary>
        /// Change the value of the given counter.
        /// If the category or counter is not in the collection then the counter is not modified. 
        /// </summary>
        /// <param name="categoryInstance">The category to look in</param>
        /// <param name="counterName">The counter to change</param>
        /// <param name="value">The new value</param>
        public static void SetCounter(CounterCategoryInstance categoryInstance, string counterName, long value = 0)
        {
            PerformanceCounterContainer container;
            // An unknown key is ignored. With the default value of 0, this call resets the
            // counter.
            if (_allCounters.TryGetValue(categoryInstance, out container))
            {
                container.SetCounter(counterName, value);
            }  
        }

        /// <summary>
        /// Changes the values of counters as a single atomic operation.  If the counter instance does 
        /// not exist or the counter within the category does not exist then nothing is changed. 
        /// </summary>
        /// <param name="categoryInstance">The counter instance to look in</param>
        /// <param name="changes">The changes to be made</param>
        public static void SetCounters(CounterCategoryInstance categoryInstance, params CounterValue[] changes)
        {
            PerformanceCounterContainer container;

            // A null array or an unregistered key changes nothing. Otherwise each item is handed
            // to the container one at a time, in array order.
            if (changes != null && _allCounters.TryGetValue(categoryInstance, out container))
            {
                foreach(CounterValue value in changes)
                {                   
                    container.SetCounter(value.CounterName, value.Value);   
                }
            }            
        }

        /// <summary>
        /// Increments counter within the given category.  If the category or
        /// counter instance does not exist then no value are modifed.
        /// </summary>
        /// <param name="categoryInstance">The category to look in</param>
        /// <param name="counterName">The colunter to increment</param>
        ///  <param name="step"> The amount to increment by</param>
        public static void IncrementCounter(CounterCategoryInstance categoryInstance, string counterName, long step = 1)
        {
            PerformanceCounterContainer container;
            // An unknown key is ignored without a warning.
            if (_allCounters.TryGetValue(categoryInstance, out container))
            {
                container.IncrementCounter(counterName, step);
            } 
        }


        /// <summary>
        /// Increments counter within the given category using the default instance.  
        /// </summary>
        /// <param name="categoryName">The category to look in</param>
        /// <param name="counterName">The colunter to increment</param>
        ///  <param name="step"> The amount to increment by</param>
        public static void IncrementCounter(string categoryName, string counterName, long step)
        {
            // Unlike the key-based overload, step has no default here, so callers must pass it.
            IncrementCounter(new CounterCategoryInstance(categoryName, "Default instance"), counterName, step);
        }

        /// <summary>
        /// Increments counters as single atomic operation. If the category does not
        /// exist then no values are incremented.  It is safe to include non-existant
        /// counters in the changes array.  These values are ignored.
        /// </summary>
        /// <param name="categoryInstance">The category to look in</param>
        /// <param name="changes">The changes to be made</param>
        public static void IncrementCounters(CounterCategoryInstance categoryInstance, params CounterIncrement[] changes)
        {
            PerformanceCounterContainer container;

            // A null array or an unregistered key increments nothing. Otherwise each element is
            // applied in order with its own step.
            if (changes != null &&_allCounters.TryGetValue(categoryInstance, out container))
            {
                foreach (CounterIncrement change in changes)
                {
                    container.IncrementCounter(change.CounterName, change.Step);
                }
            }           
        }

        /// <summary>
        /// Increments counters as single atomic operation using the default instance. If the category does not
        /// exist then no values are incremented.  It is safe to include non-existant
        /// counters in the changes array.  These values are ignored.
        /// </summary>
        /// <param name="categoryName">The category to look in</param>
        /// <param name="changes">The changes to be made</param>
        public static void IncrementCounters(string categoryName, params CounterIncrement[] changes)
        {
            // Forwards with the "Default instance" key, matching the other name-only overloads.
            IncrementCounters(new CounterCategoryInstance(categoryName, "Default instance"), changes);
        }

        /// <summary>
        /// Disposes of all of a categories counters.  Releases all resources to the system.
        /// </summary>
        /// <param name="categoryInstance">The category of counters to dispose</param>
        public static void DisposeCounters(CounterCategoryInstance categoryInstance)
        {
            PerformanceCounterContainer container;

            // TryRemove takes the container out of the registry before disposing it. Later calls
            // for this key then find nothing and do nothing until InitialiseCounters registers a
            // new container.
            if (_allCounters.TryRemove(categoryInstance, out container))
            {
                container.DisposeCounters();
            }
        }

        /// <summary>
        /// Disposes of all of a categories counters.  Releases all resources to the system.
        /// </summary>
        /// <param name="categoryName">The category of counters to dispose</param>
        public static void DisposeCounters(string categoryName)
        {
            // Removes only the container registered under the "Default instance" key for this
            // category.
            DisposeCounters(new CounterCategoryInstance(categoryName, "Default instance"));
        }

        /// <summary>
        /// Disposes of all counters.  Releases all resources to the system.
        /// </summary>
        public static void DisposeAllCounters()
        {
            // Every registered container is disposed before the registry is emptied.
            foreach (PerformanceCounterContainer container in _allCounters.Values)
            {
                container.DisposeCounters();
            }

            // After Clear, every key is unregistered and must be initialised again before use.
            _allCounters.Clear();
            // Releases the process's shared performance counter library state. It runs last, after
            // every container has released its own counters.
            PerformanceCounter.CloseSharedResources();
        }
    }

    /// <summary>
    /// A wrapper class around <see cref="PerformanceCounter"/> that can be used 
    /// to update several counters simultaneously as an atomic operation.
    /// </summary>
    public struct CounterIncrement
    {
        readonly long _step;
        readonly string _counterName;

        /// <summary>
        /// step defaults to 1, giving a plain single increment.
        /// </summary>
        public CounterIncrement(string counterName, long step = 1)
        {
            _step = step;
           _counterName =counterName;
        }

        public long Step
        {
            get { return _step; }
        }

        public string CounterName
        {
            get { return _counterName; }
        }
    }

    /// <summary>
    /// A wrapper class around <see cref="PerformanceCounter"/> that can be used 
    /// to update several counters at once as a atomic operation.
    /// </summary>
    public struct CounterValue
    {
        readonly long _value;
        readonly string _counterName;

        /// <summary>
        /// Create counter change object
        /// </summary>
        /// <param name="counterName">The name of the counter to change</param>
        /// <param name="value">The value to set the counter to</param>
        public CounterValue(string counterName, long value=1)
        {
            // The value defaults to 1, unlike SetCounter, whose value defaults to 0. A
            // CounterValue built with only a name therefore sets its counter to 1, not 0.
            _value = value;
            _counterName = counterName;
        }

        /// <summary>
        /// The value to set the counter to
        /// </summary>
        public long Value
        {
            get { return _value; }
        }

        /// <summary>
        /// The name of the counter to change
        /// </summary>
        public string CounterName
        {
            get { return _counterName; }
        }
    }
   
}
