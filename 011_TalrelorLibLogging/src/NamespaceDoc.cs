/*
 * Empty public class in the logging namespace, with no members or behavior.
 */
namespace Talrelor.Lib.Logging
{
    public class NamespaceDoc
    {
    }
}
