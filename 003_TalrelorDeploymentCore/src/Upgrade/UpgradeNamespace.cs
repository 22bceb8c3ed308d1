/*
 * Declares the namespace Talrelor.Deployment.Core.Upgrade, which MsiSupport/InstrumentActions.cs
 * imports. None of its types are in this source tree and none are used, so the declaration is
 * empty.
 */
namespace Talrelor.Deployment.Core.Upgrade
{
}
