/*
 * Marker struct holding a static boolean value that starts out true.
 */
namespace cliext
{
    internal struct TrueTrait
    {
        public static bool value = true;
    }
}
