namespace SCOverlay.API;

/// <summary>
/// Interface for the standard Star Citizen paths.
/// </summary>
public interface ISpielPfade
{
    /// <summary>
    /// Tells whether the install paths are known.
    /// </summary>
    bool Bekannt { get; }
    /// <summary>
    /// Null when the path is not known.
    /// </summary>
    string? GameLog { get; }
    string? GlobalIni { get; }
}
