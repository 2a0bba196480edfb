/*
 * Lists five DPI awareness context choices, each held as a negative integer from -1 to -5.
 */
namespace RenviLor.SearchUserControl
{
    internal enum ContextDPIAwareness
    {
        Context_Unaware = -1,
        Context_SystemAware = -2,
        Context_PerMonitorAware = -3,
        Context_PerMonitorAwareV2 = -4,
        Context_UnawareGdiScaled = -5
    }
}
