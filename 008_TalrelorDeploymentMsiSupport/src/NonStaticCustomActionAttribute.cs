/*
 * Attribute that marks instance methods as custom actions. Name is optional and stays null when
 * the parameterless constructor is used.
 */
using System;

namespace Talrelor.Deployment.MsiSupport
{
    /// <summary>
    /// Provides a safe way to identify custom action methods on instance methods in <see cref="InstallShieldCustomActionBase"/>-derived classes.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NonStaticCustomActionAttribute : Attribute
    {
        public NonStaticCustomActionAttribute() : this(null) { }
        public NonStaticCustomActionAttribute(string name) { Name = name; }
        /// <summary>
        /// Callers can only read it; only the constructors assign it.
        /// </summary>
        public string Name { get; private set; }
    }
}
