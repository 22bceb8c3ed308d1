/*
 * Assembly attributes: Constants moved here from Talrelor.Deployment, whose channel code still
 * reads its internal members.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Talrelor.Deployment")]
