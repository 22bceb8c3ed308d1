/*
 * Constants shared by the logging library. Namespace stands inside [DataContract] attributes, so
 * it is a compile-time constant; it only has to agree between the processes that exchange log
 * entries (the MSMQ sink and its proxy).
 */
namespace Talrelor.Lib.Logging
{
    /// <summary>
    /// Constants of the logging library.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// XML namespace of the logging data contracts.
        /// </summary>
        public const string Namespace = "urn:www.talrelor.com/Logging";
    }
}
