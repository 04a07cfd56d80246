/*
 * Holds one zero-length byte array, created once in the static constructor, and both constructors
 * call Bootstrap.Touch first.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Runtime;

namespace Buffers
{
    internal class SharedBuffers
    {
        internal static byte[] Empty;
        static SharedBuffers()
        {
            Runtime.Bootstrap.Touch();
            Empty = new byte[0];
        }

        public SharedBuffers()
        {
            Runtime.Bootstrap.Touch();
        }
    }
}
