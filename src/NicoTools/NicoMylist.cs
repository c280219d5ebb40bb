/*
 * NicoMylist has one constructor taking a network, a message output and a cancel object.
 */
using nicorank;

namespace NicoTools
{
    public class NicoMylist
    {
        public NicoMylist(NicoNetwork network, MessageOut msgout, CancelObject cancel_object)
        {
        }
    }
}
