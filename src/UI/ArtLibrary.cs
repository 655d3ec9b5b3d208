using CortexZero.Data;
using Godot;

namespace CortexZero.UI;

/// <summary>
/// Generated UI art (res://assets/portraits, /icons, /art); returns null when an asset
/// isn't on disk yet.
/// </summary>
public static class ArtLibrary
{
    /// <summary>
    /// The name is lowercased for portraits only; other lookups use the id exactly as given.
    /// </summary>
    public static Texture2D Portrait(string who)
        => Load($"res://assets/portraits/{who.ToLowerInvariant()}.jpg");

    public static Texture2D WeaponIcon(string weaponId)
        => Load($"res://assets/icons/{weaponId}.png");

    public static Texture2D Icon(string name)
        => Load($"res://assets/icons/{name}.png");

    public static Texture2D CyberwareIcon(CyberwareSlot slot)
        => Load($"res://assets/icons/cyber_{slot.ToString().ToLowerInvariant()}.png");

    /// <summary>
    /// The mission's dossier art, falling back to the numbered dossier image on disk
    /// and then to the locked dossier image.
    /// </summary>
    public static Texture2D Dossier(MissionResource mission)
        => mission.DossierArt
           ?? Load($"res://assets/art/dossier_m{mission.Number:00}.jpg")
           ?? Load("res://assets/art/dossier_locked.jpg");

    public static Texture2D Art(string name)
        => Load($"res://assets/art/{name}.jpg");

    /// <summary>
    /// Checking existence first lets callers chain fallbacks with ?? instead of handling a load
    /// failure.
    /// </summary>
    private static Texture2D Load(string path)
        => ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
}
