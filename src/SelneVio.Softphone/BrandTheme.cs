namespace SelneVio.Softphone;

/// <summary>The colour theme.</summary>
public enum BrandTheme
{
    /// <summary>Follows the Windows light or dark setting.</summary>
    System,
    /// <summary>
    /// Themes lists these in enum order, so ThemeIndex stores the same number.
    /// </summary>
    Light,
    Dark
}
