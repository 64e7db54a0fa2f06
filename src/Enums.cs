/*
 * Declares plain enumerations for weapon source, weapon origin and armor slot categories.
 */
namespace TomeOfArms;

public enum WeaponSource
{
    Carried,

    Created,

    Used,

    All,
}

internal enum WeaponOrigin
{
    Carried,
    Stored,
    Made,
    Used,
    Known,
    Other,
}

internal enum ArmorSlot
{
    Helmet,
    Chest,
    Legs,
    Cape,
    Shield,
    Accessory,
    Trinket,
}
