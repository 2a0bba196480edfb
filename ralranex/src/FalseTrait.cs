/*
 * Marker struct holding a static boolean value that starts out false.
 */
namespace cliext
{
    internal struct FalseTrait
    {
        public static bool value = false;
    }
}
