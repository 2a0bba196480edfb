/*
 * Two static boolean holders, one starting false and one true.
 */
namespace cliext
{
	internal struct FalseFlag
	{
		public static bool value = false;
	}

	internal struct TrueFlag
	{
		public static bool value = true;
	}
}
