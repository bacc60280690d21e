// Stand-in for the PostHog telemetry and feature-flag client: no request leaves this machine, so no flag is
// ever set and the add-in stays enabled. A test may set a flag to see how the add-in reacts to it.
namespace PropertyTools.Utilities
{
    internal static class PostHogClient
    {
        /// <summary>The operator's <c>addon_enabled</c> flag: "false" disables the add-in; null when no flag says so.</summary>
        internal static string AddonEnabledFlag { get; set; }

        internal static string KillSwitchReason { get; set; }

        internal static string KillSwitchContact { get; set; }
    }
}
