namespace TrophyAssister
{
    using UnityEngine;

    static partial class GameUtil
    {
        // True when the prefab is an item of the trophy type; hands out its ItemDrop.
        public static bool IsTrophy(GameObject prefab, out ItemDrop itemDrop)
        {
            itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop != null && itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return true;
            }
            itemDrop = null;
            return false;
        }
    }
}
