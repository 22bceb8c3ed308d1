/*
 * Stand-in for Talrelor.Lib.Services.ServiceUtilities of the product's Talrelor.lib.services.dll,
 * which is not in this repository. It holds only the member its callers use: the user the service
 * code acts for.
 */
using Talrelor.Models.All.Security;

namespace Talrelor.Lib.Services
{
    /// <summary>Process-wide service settings.</summary>
    public static class ServiceUtilities
    {
        /// <summary>The user the service code acts for; null until set.</summary>
        public static ServiceUser CurrentUser { get; set; }
    }
}
