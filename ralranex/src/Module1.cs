/// <summary>
/// The decoder assembly's global functions: the default key orderings of its maps.
/// </summary>
internal class Module1
{
    internal static bool UIntLess(uint _Left, uint _Right) => _Left < _Right;

    internal static bool ByteLess(byte _Left, byte _Right) => _Left < _Right;
}
