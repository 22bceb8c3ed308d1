/*
 * Kinds of product install; each has an explicit numeric value rather than a sequential default.
 */
namespace Talrelor.Deployment.Interfaces
{
    public enum ProductInstallType
    {
        LND = 6,
        AppServer = 8,
        Workstation = 10,
        Client = 4
    }
}
