/*
 * Stand-in for Talrelor.Models.All.Security.ServiceUser, which DatabaseAdministration.HasBaseLicense
 * creates from the product's Talrelor.lib.services.dll (not in this repository). It describes the
 * account the program runs as.
 */
using System;

namespace Talrelor.Models.All.Security
{
    /// <summary>The account the program runs as.</summary>
    public class ServiceUser
    {
        /// <summary>DOMAIN\user of the account the program runs as.</summary>
        public string FullName
        {
            get { return Environment.UserDomainName + "\\" + Environment.UserName; }
        }
    }
}
