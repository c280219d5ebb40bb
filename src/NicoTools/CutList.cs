/*
 * CutList declares a public class with no members.
 */
namespace NicoTools
{
    public class CutList
    {
    }
}
