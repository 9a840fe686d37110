/*
 * Declares an extension class for CocosSharp nodes that has no members.
 */
namespace CocosSharp_Extensions
{
	public static class CCNodeExtensions
	{
	}
}
