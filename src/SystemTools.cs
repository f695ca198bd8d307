/*
 * Elevates only when ModuleGlobals says it should, returning Elevate's result, and otherwise
 * reports success.
 */
using System.Runtime.InteropServices;

namespace SynoLio
{
	public class SystemTools
	{
		[return: MarshalAs(UnmanagedType.U1)]
		public static bool AssureElevated()
		{
			if (ModuleGlobals.ShouldElevate())
			{
				return ModuleGlobals.Elevate();
			}
			return true;
		}
	}
}
