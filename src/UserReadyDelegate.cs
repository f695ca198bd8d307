/*
 * Declares a callback type that takes one User and returns nothing.
 */
using System.Runtime.CompilerServices;
using System.Security.Permissions;
namespace SynoLio
{
	public delegate void UserReadyDelegate(User pUser);
}
