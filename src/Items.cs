/*
 * Looks up items by prefab name and moves item counts in and out of inventories. Prefab is the
 * lookup the other helpers go through. Count snapshots the stackable items per prefab name and
 * Diff compares two snapshots. AddTo and Spawn split an amount into stacks of the item's maximum
 * size.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fylgja
{
    /// <summary>Item lookups on top of the object database.</summary>
    internal static class Items
    {
        internal static ItemDrop Prefab(string prefabName)
        {
            // Returns null before the database exists or for an empty name, so callers must handle
            // a missing item.
            if (!ObjectDB.instance || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The untranslated item name, or the prefab name when the item is unknown.</summary>
        internal static string SharedName(string prefabName)
        {
            ItemDrop drop = Prefab(prefabName);
            return drop ? drop.m_itemData.m_shared.m_name : prefabName;
        }

        /// <summary>Prefab name of an item.</summary>
        internal static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_dropPrefab)
            {
                return null;
            }

            return item.m_dropPrefab.name;
        }

        /// <summary>Prefab name of a loose item drop in the world.</summary>
        internal static string PrefabName(ItemDrop drop)
        {
            if (!drop)
            {
                return null;
            }

            // When the item data has no drop prefab, this falls back to the instance name without
            // the "(Clone)" suffix that Unity adds on instantiation.
            return PrefabName(drop.m_itemData) ??
                   drop.gameObject.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>True for the stackable kinds the companion carries and stores.</summary>
        internal static bool IsStackable(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab && item.m_shared.m_maxStackSize > 1;
        }

        /// <summary>Stackable contents of an inventory, grouped by prefab name.</summary>
        internal static Dictionary<string, int> Count(Inventory inv)
        {
            var result = new Dictionary<string, int>();
            if (inv == null)
            {
                return result;
            }

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!IsStackable(item))
                {
                    continue;
                }

                // IsStackable has already required a drop prefab, so the name is not null here.
                // Stacks in several slots add up, so Wood 30 and Wood 20 count as Wood 50.
                string name = PrefabName(item);
                result[name] = (result.TryGetValue(name, out int value) ? value : 0) + item.m_stack;
            }

            return result;
        }

        /// <summary>What changed between two Count snapshots, gains and losses both signed.</summary>
        internal static Dictionary<string, int> Diff(Dictionary<string, int> before, Dictionary<string, int> after)
        {
            var result = new Dictionary<string, int>();
            foreach (string key in before.Keys.Union(after.Keys))
            {
                int now = after.TryGetValue(key, out int a) ? a : 0;
                int was = before.TryGetValue(key, out int b) ? b : 0;
                // Keys from both sides are compared and a missing key counts as zero. Before {Wood
                // 50, Stone 10} and after {Wood 30, Resin 5} give {Wood -20, Stone -10, Resin 5};
                // unchanged keys are left out.
                int change = now - was;
                if (change != 0)
                {
                    result[key] = change;
                }
            }

            return result;
        }

        /// <summary>Adds amount of a prefab to an inventory, returns how much actually fit.</summary>
        internal static int AddTo(Inventory inv, string prefabName, int amount)
        {
            ItemDrop drop = Prefab(prefabName);
            if (!drop || inv == null)
            {
                return 0;
            }

            // A max stack size below one is treated as one, so a portion starts at one or more.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int added = 0;
            while (added < amount)
            {
                int portion = Mathf.Min(stack, amount - added);
                ItemDrop.ItemData data = drop.m_itemData.Clone();
                // Each portion is a fresh clone with its drop prefab set, so PrefabName and
                // IsStackable recognise it later.
                data.m_dropPrefab = drop.gameObject;
                data.m_stack = portion;
                // A portion that does not fit shrinks one at a time to the largest amount that
                // does. With a max stack of 50 and 120 wanted, it tries 50, 50 and 20. It stops
                // early once nothing fits or AddItem refuses, so the result can be below amount.
                while (portion > 0 && !inv.CanAddItem(data, portion))
                {
                    portion--;
                    data.m_stack = portion;
                }

                if (portion <= 0 || !inv.AddItem(data))
                {
                    break;
                }

                added += portion;
            }

            return added;
        }

        /// <summary>Spawns amount of a prefab as loose stacks around a position.</summary>
        internal static void Spawn(string prefabName, int amount, Vector3 origin)
        {
            ItemDrop drop = Prefab(prefabName);
            if (!drop)
            {
                return;
            }

            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                int portion = Mathf.Min(stack, amount);
                amount -= portion;
                // Each stack lands 0.5 above the origin plus a random offset within 0.4. For
                // example, 120 of a 50-stack item become three drops of 50, 50 and 20.
                Vector3 position = origin + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.4f;
                var instance = Object.Instantiate(drop.gameObject, position, Quaternion.identity);
                ItemDrop component = instance.GetComponent<ItemDrop>();
                if (component)
                {
                    component.SetStack(portion);
                }
            }
        }
    }
}
