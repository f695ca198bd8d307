/*
 * Declares a callback type that takes one CallbackData and returns nothing.
 */
using System.Runtime.CompilerServices;
using System.Security.Permissions;
namespace SynoLio
{
	public delegate void GuiEventDelegate(CallbackData pCallbackData);
}
