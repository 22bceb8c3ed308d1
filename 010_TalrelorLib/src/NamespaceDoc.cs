/*
 * Declares an empty public class with no members or behavior.
 */
namespace Talrelor.Lib
{
    public class NamespaceDoc
    {
    }
}
