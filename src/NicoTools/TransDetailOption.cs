/*
 * Defines the kind of AVI conversion, which has the single value Normal.
 */
namespace NicoTools
{
    public class TransDetailOption
    {
        public enum TransAviKind { Normal }
    }
}
