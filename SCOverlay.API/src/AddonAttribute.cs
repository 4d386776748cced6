using System;

namespace SCOverlay.API;

/// <summary>
/// Metadata for an addon type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AddonAttribute : Attribute
{
    /// <summary>
    /// The identifier of the license under which this addon is distributed.
    /// This acts as an acknowledgment of the license terms.
    /// </summary>
    public string? LicenseId { get; set; }
}
