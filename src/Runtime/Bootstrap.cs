/*
 * Touch has an empty body, so every call returns at once.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Runtime
{
	internal class Bootstrap
	{
		private static bool touched;

        internal static void Touch()
		{
		}
    }
}
