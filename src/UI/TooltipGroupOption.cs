/*
 * Holds one choice in a tooltip group list, with an optional id and a name; ToString returns the
 * display text that list controls show.
 */
namespace PropertyTools.UI;

internal sealed class TooltipGroupOption
{
    internal TooltipGroupOption(int? groupId, string? groupName, string displayName)
    {
        GroupId = groupId;
        GroupName = groupName ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
    }

    internal int? GroupId { get; }

    internal string GroupName { get; }

    internal string DisplayName { get; }

    public override string ToString() => DisplayName;
}
