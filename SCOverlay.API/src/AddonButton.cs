using System;

namespace SCOverlay.API;

/// <summary>
/// Represents a button that an addon can request to be shown in the
/// overlay's main menu. Provided by <see cref="IAddon.GetMainMenuButtons"/>.
/// </summary>
public sealed class AddonButton
{
    /// <summary>Unique name of the button.</summary>
    public string Id { get; }

    /// <summary>
    /// Resolves the button text.
    /// </summary>
    public Func<string> GetLabel { get; }

    /// <summary>Executed when the user clicks the button.</summary>
    public Action OnClick { get; }

    /// <summary>
    /// Optional group name.
    /// </summary>
    public string? Group { get; }

    /// <summary>
    /// The group stays null, so the button has no group.
    /// </summary>
    public AddonButton(string id, Func<string> getLabel, Action onClick)
        : this(id, getLabel, onClick, null) { }

    /// <summary>
    /// Arguments are stored as given; nothing here rejects null or duplicate ids.
    /// </summary>
    public AddonButton(string id, Func<string> getLabel, Action onClick, string? group)
    {
        Id = id;
        GetLabel = getLabel;
        OnClick = onClick;
        Group = group;
    }
}
