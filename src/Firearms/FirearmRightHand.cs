/*
 * While Humanoid.EquipItem runs, an epic gun typed as a bow is retyped as a two-handed weapon if
 * it is a long gun, otherwise as one-handed. The original type is put back afterwards. The prefix
 * saves that type in __state. Both the postfix and the finalizer restore it, and the finalizer
 * also covers exceptions and rethrows them unchanged.
 */
using HarmonyLib;
using ItemData = ItemDrop.ItemData;

namespace EpicGuns;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class FirearmRightHandPatch
{
    private static void Prefix(ItemData item, out ItemData.ItemType __state)
    {
        // None is a marker meaning nothing was changed, so the restore skips items that were not
        // retyped.
        __state = ItemData.ItemType.None;
        if (EpicGunsPlugin.IsEpicGun(item) && item.m_shared.m_itemType == ItemData.ItemType.Bow)
        {
            __state = item.m_shared.m_itemType;
            item.m_shared.m_itemType = LongGuns.IsLongGun(item) ? ItemData.ItemType.TwoHandedWeapon : ItemData.ItemType.OneHandedWeapon;
        }
    }

    private static void Postfix(ItemData item, ItemData.ItemType __state) => RestoreItemType(item, __state);

    private static System.Exception? Finalizer(ItemData item, ItemData.ItemType __state, System.Exception __exception)
    {
        RestoreItemType(item, __state);
        return __exception;
    }

    private static void RestoreItemType(ItemData item, ItemData.ItemType originalType)
    {
        // The restore can run twice, once in the postfix and once in the finalizer, and this is
        // harmless because it writes the same value.
        if (item is not null && originalType != ItemData.ItemType.None) item.m_shared.m_itemType = originalType;
    }
}
