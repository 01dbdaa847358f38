/*
 * Carries the two presentation hints that Verification attaches to its hidden diagnostic entries.
 */
namespace SteadyFrame.Core
{
    // Read by the configuration manager by name: where a setting is listed and whether it is shown.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? Browsable;
    }
}
