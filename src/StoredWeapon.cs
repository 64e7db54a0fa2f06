/*
 * Holds an item and a Mine flag, as two plain fields.
 */
namespace TomeOfArms
{
    internal sealed class StoredWeapon
    {
        internal ItemDrop.ItemData Item;
        internal bool Mine;
    }
}
