namespace Bravitra.LauncherManager;

/// <summary>
/// The user's release mode. The numeric order runs from most to least privileged
/// (OverlayChrome treats values up to Beta as internal): compare privilege, never the numbers.
/// </summary>
public enum USERMODE
{
    Developer = 0,
    Beta = 1,
    Standard = 2
}
