using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fylgja
{
    // Executes one recorded instruction against the stone's virtual carry. Called from the stone's
    // owner-Update. Lookups scan the layers pieces live on; every access goes through the same
    // calls a player's remote distance check uses (IsInUse / ClaimOwnership / InvokeRPC).
    internal static class FylgjaActions
    {
        internal static string Problem;   // why something waited, payload of the "awaiting" line
        internal static bool DidWork;     // did this step actually take/put/attune anything
        /// <summary>
        /// Shared by FindNear and Gather, so each use overwrites the other's hits. Colliders beyond
        /// 256 are dropped by the query without notice.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[256];
        private static int s_pieceMask;
        private static int s_itemMask;

        // Returns Done when there is nothing left to do for this step, Retry while it should be
        // tried again next tick.
        internal static ActionResult Execute(Step step, Dictionary<string, int> carry, ref int progress)
        {
            // Both are reset on every call because the caller reads them straight after this
            // returns.
            Problem = null;
            DidWork = false;
            // Zero means not yet resolved. SourcesHaveItems resolves the piece mask as well, since
            // a loop of only walk steps can reach rest before any Execute.
            if (s_pieceMask == 0)
            {
                s_pieceMask =
                    LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid", "vehicle");
                s_itemMask = LayerMask.GetMask("item");
            }
            switch (step.Kind)
            {
                case StepKind.Take: return Take(step, carry, ref progress);
                case StepKind.Put: return Put(step, carry, ref progress);
                // Ore and fuel steps are no longer executed: ask for a re-recording instead of
                // silently skipping.
                case StepKind.Ore:
                case StepKind.Fuel:
                    Problem = "$fylgja_p_rerecord";
                    return ActionResult.Done;
                case StepKind.Gather: return Gather(step, carry);
                case StepKind.Empty: return Empty(step, ref progress);
                case StepKind.Use:
                    return Interactions.ReplayUse(step, carry, ref progress);
                case StepKind.Interact:
                    return Interactions.ReplayInteract(step, carry);
                case StepKind.Harvest:
                    return Harvest.Execute(step, carry, ref progress);
                default:
                    return ActionResult.Done;
            }
        }

        private static ActionResult Take(Step step, Dictionary<string, int> carry, ref int progress)
        {
            Container container = FindNear<Container>(step.Target, 1.5f);
            if (!UsableContainer(container)) return ActionResult.Retry;
            Inventory inventory = container.GetInventory();
            if (inventory == null) return Fail("$fylgja_p_notfound");
            string name = Items.SharedName(step.Prefab);
            int space = FylgjaPlugin.Cfg.CarryCapacity.Value - Total(carry);
            if (space <= 0) Problem = "$fylgja_p_carryfull";
            int available = inventory.CountItems(name, -1, true);
            // With capacity 50 and 42 carried, space is 8, so 20 remaining and 30 in the chest
            // move 8. Space at or below zero moves nothing, yet the step still finishes.
            int amount = Mathf.Min(step.Remaining(progress), Mathf.Min(available, space));
            if (amount > 0)
            {
                inventory.RemoveItem(name, amount, -1, true);
                Add(carry, step.Prefab, amount);
                progress += amount;
                SaveContainer(container);
                DidWork = true;
            }
            return ActionResult.Done;
        }

        private static ActionResult Put(Step step, Dictionary<string, int> carry, ref int progress)
        {
            int have = Get(carry, step.Prefab);
            int amount = Mathf.Min(step.Remaining(progress), have);
            // With nothing carried, the step ends without looking for a chest.
            if (amount <= 0) return ActionResult.Done;
            Container container = FindNear<Container>(step.Target, 1.5f);
            if (!UsableContainer(container)) return ActionResult.Retry;
            int added = Items.AddTo(container.GetInventory(), step.Prefab, amount);
            // Only what actually fit leaves the carry. Asking for 10 with room for 6 adds 6 to
            // progress, keeps 4 carried and reports the chest as full.
            Remove(carry, step.Prefab, added);
            progress += added;
            if (added > 0)
            {
                SaveContainer(container);
                DidWork = true;
            }
            if (added >= amount) return ActionResult.Done;
            Problem = "$fylgja_p_full";
            // A fixed count keeps retrying a full chest; "All" moves on.
            return step.All ? ActionResult.Done : ActionResult.Retry;
        }

        private static bool UsableContainer(Container container)
        {
            if (!container)
            {
                Problem = "$fylgja_p_notfound";
                return false;
            }
            if (container.IsInUse())
            {
                Problem = "$fylgja_p_inuse";
                return false;
            }
            if (!ClaimContainer(container))
            {
                Problem = "$fylgja_p_notfound";
                return false;
            }
            return true;
        }

        internal static ActionResult Fail(string problem)
        {
            Problem = problem;
            return ActionResult.Retry;
        }

        private static bool ClaimContainer(Container container)
        {
            ZNetView view = container.GetComponentInParent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            // Ownership is only requested here; the container counts as usable without waiting for
            // it to arrive.
            if (!view.IsOwner()) view.ClaimOwnership();
            return true;
        }

        // Inventory and DB writes only reach the server from the ZNetView that owns the chest.
        private static void SaveContainer(Container container)
        {
            Refl.Call(container, "Save");
        }

        // Asks the nearby smelter to drop its processed output once, then finishes on the next try.
        private static ActionResult Empty(Step step, ref int progress)
        {
            // Progress doubles as a sent flag: the first call fires the RPC and returns Retry, and
            // the next returns Done. A lookup failure leaves it at 0, so the RPC is attempted
            // again.
            if (progress > 0) return ActionResult.Done;
            Smelter smelter = FindNear<Smelter>(step.Target, 2f);
            if (!smelter) return Fail("$fylgja_p_notfound");
            ZNetView view = smelter.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return Fail("$fylgja_p_notfound");
            view.InvokeRPC("RPC_EmptyProcessed");
            progress = 1;
            return ActionResult.Retry;
        }

        // Picks up matching item drops lying within the gather radius, whole stacks, as long as
        // the carry capacity allows.
        private static ActionResult Gather(Step step, Dictionary<string, int> carry)
        {
            // Gather names are ';'-separated. Empty entries are dropped, so "a;;b" gives two
            // names.
            HashSet<string> names = new HashSet<string>(
                step.Prefab.Split(';').Where(s => s.Length > 0));
            int hits = Physics.OverlapSphereNonAlloc(step.Target, FylgjaPlugin.Cfg.GatherRadius.Value,
                s_hits, s_itemMask, QueryTriggerInteraction.Collide);
            // One drop can own several colliders, so each drop is counted once.
            HashSet<ItemDrop> seen = new HashSet<ItemDrop>();
            for (int i = 0; i < hits; i++)
            {
                ItemDrop drop = s_hits[i] ? s_hits[i].GetComponentInParent<ItemDrop>() : null;
                if (!drop || !seen.Add(drop)) continue;
                string key = Items.PrefabName(drop);
                if (key == null || !names.Contains(key)) continue;
                ZNetView view = drop.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                int take = drop.m_itemData.m_stack;
                // Stacks are taken whole or not at all. With capacity 50 and 45 carried, a stack
                // of 10 is skipped while a later stack of 3 is still picked up.
                if (Total(carry) + take > FylgjaPlugin.Cfg.CarryCapacity.Value) continue;
                // Only the owner may destroy a ZNetView's ZDO.
                if (!view.IsOwner()) view.ClaimOwnership();
                Add(carry, key, take);
                ZNetScene.instance.Destroy(drop.gameObject);
                DidWork = true;
            }
            return ActionResult.Done;
        }

        // True when some container a Take instruction points at still holds something the program
        // wants. This is the "wait when idle" half of the program loop: without the check the stone
        // walks over and back forever once its sources run dry. It costs one sphere overlap per
        // Take at each loop boundary, which is rare.
        internal static bool SourcesHaveItems(List<Step> program)
        {
            if (s_pieceMask == 0)
            {
                s_pieceMask = LayerMask.GetMask(
                    "piece", "piece_nonsolid", "Default", "Default_small", "static_solid", "vehicle");
            }
            foreach (Step step in program)
            {
                if (step.Kind != StepKind.Take) continue;
                Container container = FindNear<Container>(step.Target, 1.5f);
                Inventory inventory = container ? container.GetInventory() : null;
                // One source holding a matching item is enough. A missing container counts as
                // empty.
                if (inventory != null && inventory.CountItems(Items.SharedName(step.Prefab), -1, true) > 0)
                    return true;
            }
            return false;
        }

        internal static T FindNear<T>(Vector3 pos, float radius) where T : Component
        {
            int hits = Physics.OverlapSphereNonAlloc(pos, radius, s_hits, s_pieceMask,
                QueryTriggerInteraction.Collide);
            T best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                T found = s_hits[i] ? s_hits[i].GetComponentInParent<T>() : null;
                if (!found) continue;
                // Distance is measured to the component's transform, not the hit collider. The
                // nearest wins, and null comes back when nothing matches.
                float dist = (found.transform.position - pos).sqrMagnitude;
                if (dist < bestDist) { bestDist = dist; best = found; }
            }
            return best;
        }

        internal static int Total(Dictionary<string, int> carry)
        {
            return carry.Values.Sum();
        }

        private static int Get(Dictionary<string, int> carry, string key)
        {
            return carry.TryGetValue(key, out int v) ? v : 0;
        }

        private static void Add(Dictionary<string, int> carry, string key, int n)
        {
            carry[key] = Get(carry, key) + n;
        }

        private static void Remove(Dictionary<string, int> carry, string key, int n)
        {
            int left = Get(carry, key) - n;
            // Entries reaching zero are removed, so the carry never keeps zero counts.
            if (left > 0) carry[key] = left;
            else carry.Remove(key);
        }
    }
}
