/*
 * Callback signature matching SelralinLogger.Configure, which receives the Configuration to apply.
 */
namespace Talrelor.Lib.Logging
{
    internal delegate void ConfigurationHandler(Configuration configuration);
}
