/*
 * Replays a harvest step in three calls driven by a progress counter. The first call picks every
 * ripe crop of the recorded kinds within a radius of the step's target. The second gathers the
 * dropped items of the kinds those crops yield into the carry. The third can replant the emptied
 * spots from the carry, then forgets the step. What the first call saw is kept in a per-step job
 * in a static dictionary, so the three calls must run in order for the same Step object, and one
 * static collider buffer serves every overlap query here.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fylgja
{
    // Crop harvesting, so a step can be a whole field instead of one bush at a
    // time. Replay collects the drops that actually appear near the field
    // instead of reconstructing the yield from the category list.
    internal static class Harvest
    {
        /// <summary>
        /// Per-step record that Pick fills and Collect and Replant read: the spots that were picked
        /// and the names of the items those crops drop.
        /// </summary>
        private sealed class Job
        {
            public readonly List<Spot> Spots = new List<Spot>();
            /// <summary>
            /// Item prefab names, not crop names; Collect only takes drops whose name is in this
            /// set, so an empty set makes Collect do nothing.
            /// </summary>
            public readonly HashSet<string> Yield = new HashSet<string>();
        }

        /// <summary>
        /// Where a picked crop stood and how it faced, so Replant can put the new plant back the
        /// same way.
        /// </summary>
        private struct Spot
        {
            public string Crop;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        // grown crop prefab -> the plant prefab that grows into it and what
        // planting one costs
        private struct Seedling
        {
            public GameObject Prefab;
            /// <summary>
            /// Item prefab name and amount pairs read from the plant piece's resources; every grown
            /// prefab of one plant shares this same list.
            /// </summary>
            public List<KeyValuePair<string, int>> Cost;
        }

        /// <summary>
        /// Shared by Occupied and Nearby, and colliders past the first 1024 hits are not seen.
        /// Nearby copies its results into its own list before returning, so Occupied can reuse the
        /// buffer while a caller still loops over them.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[1024];
        /// <summary>
        /// Keyed by the Step instance; Pick writes the entry and only the last stage of Execute
        /// removes it.
        /// </summary>
        private static readonly Dictionary<Step, Job> s_jobs = new Dictionary<Step, Job>();
        /// <summary>
        /// Null until LoadSeedlings first runs; maps a grown crop's prefab name to the plant that
        /// grows into it.
        /// </summary>
        private static Dictionary<string, Seedling> s_seedlings;

        /// <summary>
        /// The step's amount sets the field size: Amount 30 gives 30 / 10 + 1 = 4 units, and Amount
        /// 0 still gives 1.
        /// </summary>
        internal static float Radius(Step step) => step.Amount / 10f + 1f;

        /// <summary>
        /// Each call runs one stage and advances progress before it returns, so the next call with
        /// the same counter moves on: 0 picks, 1 collects, and 2 or more replants and finishes.
        /// </summary>
        internal static ActionResult Execute(Step step, Dictionary<string, int> carry, ref int progress)
        {
            switch (progress)
            {
                case 0:
                    progress = 1;
                    return Pick(step);
                case 1:
                    progress = 2;
                    Collect(step, carry);
                    // Collect always asks for another call, so replanting gets a pass of its own.
                    return ActionResult.Retry;
                default:
                    Replant(step, carry);
                    // Removing the job keeps finished steps out of the dictionary, and a later run
                    // from progress 0 starts a fresh job.
                    s_jobs.Remove(step);
                    return ActionResult.Done;
            }
        }

        private static ActionResult Pick(Step step)
        {
            Player player = Player.m_localPlayer;
            if (!player) return FylgjaActions.Fail("$fylgja_p_handsfull");
            // The step's Prefab holds crop prefab names separated by semicolons. Empty entries
            // from doubled or trailing separators are dropped, so "A;;B;" gives A and B.
            HashSet<string> planted = new HashSet<string>(
                step.Prefab.Split(';').Where(s => s.Length > 0));
            Job job = new Job();
            // Replaces any job left over from an earlier pass of the same step.
            s_jobs[step] = job;
            foreach (Pickable pickable in Nearby<Pickable>(step.Target, Radius(step)))
            {
                string crop = PrefabName(pickable.gameObject);
                // only what was there when the route was taught, and only what is grown
                if (!planted.Contains(crop) || !IsRipe(pickable)) continue;
                // recorded before Interact, which may destroy the pickable
                GameObject yield = Refl.Get(pickable, "m_itemPrefab") as GameObject;
                // The null check covers a failed cast, and the implicit bool also rejects a
                // destroyed Unity object.
                if (yield != null && yield)
                    job.Yield.Add(yield.name);
                job.Spots.Add(new Spot
                {
                    Crop = crop,
                    Position = pickable.transform.position,
                    Rotation = pickable.transform.rotation
                });
                // With this flag raised, the message patch drops the game's banners; finally
                // clears it even if Interact throws.
                Interactions.Replaying = true;
                try
                {
                    pickable.Interact(player, false, false);
                }
                finally
                {
                    Interactions.Replaying = false;
                }
            }
            // DidWork is raised only when at least one crop was picked.
            if (job.Spots.Count > 0) FylgjaActions.DidWork = true;
            // the drops are collected on the next pass
            return ActionResult.Retry;
        }

        private static bool IsRipe(Pickable pickable)
        {
            // Prefers the game's own CanBePicked, called by reflection. If that yields no bool, it
            // falls back to the networked picked flag, and a missing or invalid view counts as not
            // ripe.
            object ripe = Refl.Call(pickable, "CanBePicked");
            if (ripe is bool b) return b;
            ZNetView view = pickable.GetComponent<ZNetView>();
            return view && view.IsValid() && !view.GetZDO().GetBool("picked");
        }

        private static void Collect(Step step, Dictionary<string, int> carry)
        {
            // Nothing to gather when Pick never ran for this step or when no picked crop named a
            // drop.
            if (!s_jobs.TryGetValue(step, out Job job) || job.Yield.Count == 0) return;
            // One unit wider than the picking radius, so drops that land just past the field edge
            // are still found.
            foreach (ItemDrop drop in Nearby<ItemDrop>(step.Target, Radius(step) + 1f))
            {
                string name = Items.PrefabName(drop);
                if (name == null || !job.Yield.Contains(name)) continue;
                ZNetView view = drop.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) continue;
                int amount = drop.m_itemData.m_stack;
                // A stack that would overflow the carry is skipped whole, but the loop goes on.
                // With capacity 50 and 45 carried, a stack of 10 is left and a stack of 3 is
                // taken.
                if (FylgjaActions.Total(carry) + amount > FylgjaPlugin.Cfg.CarryCapacity.Value)
                {
                    // stopping here would strand everything else where it lies
                    FylgjaActions.Problem = "$fylgja_p_carryfull";
                    continue;
                }
                // Ownership is claimed before the networked destroy below.
                if (!view.IsOwner()) view.ClaimOwnership();
                carry[name] = (carry.TryGetValue(name, out int n) ? n : 0) + amount;
                ZNetScene.instance.Destroy(drop.gameObject);
                FylgjaActions.DidWork = true;
            }
        }

        private static void Replant(Step step, Dictionary<string, int> carry)
        {
            // With replanting turned off, Execute still drops the job afterwards.
            if (!FylgjaPlugin.Cfg.Replant.Value) return;
            if (!s_jobs.TryGetValue(step, out Job job)) return;
            LoadSeedlings();
            bool shortOnSeeds = false;
            foreach (Spot spot in job.Spots)
            {
                // Crops with no known plant prefab are never replanted.
                if (!s_seedlings.TryGetValue(spot.Crop, out Seedling seedling)) continue;
                // A spot that already holds a crop or plant is skipped without spending anything.
                if (Occupied(spot.Position)) continue;
                // only when the whole cost is carried
                if (!seedling.Cost.All(c => (carry.TryGetValue(c.Key, out int n) ? n : 0) >= c.Value))
                {
                    // Later spots are still tried, since another crop may cost something that is
                    // carried.
                    shortOnSeeds = true;
                    continue;
                }
                foreach (var need in seedling.Cost)
                {
                    // Costs are paid from the carry, and a key that reaches zero is removed.
                    // Carrying 3 and paying 1 leaves 2, while paying 3 removes the key.
                    int left = carry[need.Key] - need.Value;
                    if (left > 0) carry[need.Key] = left;
                    else carry.Remove(need.Key);
                }
                // The new plant is placed at the recorded position and rotation of the crop that
                // was picked.
                Piece piece = Object.Instantiate(seedling.Prefab, spot.Position, spot.Rotation)
                    .GetComponent<Piece>();
                // so the seedling belongs to the player
                if (piece && Game.instance)
                    Refl.Call(piece, "SetCreator", Game.instance.GetPlayerProfile().GetPlayerID());
                FylgjaActions.DidWork = true;
            }
            if (shortOnSeeds)
            {
                // the step is done either way, the action reports why it is not whole
                FylgjaActions.Problem = "$fylgja_p_noseeds";
            }
        }

        // a spot with a crop or plant still on it is left alone
        private static bool Occupied(Vector3 pos)
        {
            // A 0.3 sphere on every layer, triggers included, so only something standing right on
            // the spot blocks it.
            int found = Physics.OverlapSphereNonAlloc(pos, 0.3f, s_hits, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < found; i++)
            {
                Collider col = s_hits[i];
                if (!col) continue;
                if (col.GetComponentInParent<Pickable>() || col.GetComponentInParent<Plant>())
                    return true;
            }
            return false;
        }

        private static void LoadSeedlings()
        {
            // Built once and cached. If the prefab list cannot be read, the empty dictionary stays
            // cached and nothing is replanted.
            if (s_seedlings != null) return;
            s_seedlings = new Dictionary<string, Seedling>();
            if (!(Refl.Get(ZNetScene.instance, "m_prefabs") is List<GameObject> all)) return;
            foreach (GameObject go in all)
            {
                if (!go) continue;
                Plant plant = go.GetComponent<Plant>();
                Piece piece = go.GetComponent<Piece>();
                // Only prefabs that are both a plant and a placeable piece can be replanted.
                if (!plant || !piece) continue;
                List<KeyValuePair<string, int>> cost = new List<KeyValuePair<string, int>>();
                if (Refl.Get(piece, "m_resources") is System.Array resources)
                {
                    foreach (object r in resources)
                    {
                        ItemDrop item = Refl.Get(r, "m_resItem") as ItemDrop;
                        // An amount that cannot be read counts as 1, and entries with no item or a
                        // non-positive amount add nothing to the cost.
                        int amount = Refl.Get(r, "m_amount") is int n ? n : 1;
                        if (item && amount > 0) cost.Add(new KeyValuePair<string, int>(item.gameObject.name, amount));
                    }
                }
                if (!(Refl.Get(plant, "m_grownPrefabs") is GameObject[] grown)) continue;
                foreach (GameObject g in grown)
                {
                    // When several plants grow the same crop, the first one in the prefab list
                    // wins.
                    if (g && !s_seedlings.ContainsKey(g.name))
                        s_seedlings[g.name] = new Seedling { Prefab = go, Cost = cost };
                }
            }
            FylgjaPlugin.Log.LogInfo("Fylgja knows " + s_seedlings.Count + " replantable crops");
        }

        // several colliders can belong to one component, each component is reported once
        private static List<T> Nearby<T>(Vector3 center, float radius) where T : Component
        {
            // Queries every layer, triggers included, and walks each hit up its parents to the
            // nearest T.
            int found = Physics.OverlapSphereNonAlloc(center, radius, s_hits, -1, QueryTriggerInteraction.Collide);
            HashSet<T> seen = new HashSet<T>();
            List<T> result = new List<T>();
            for (int i = 0; i < found; i++)
            {
                T t = s_hits[i] ? s_hits[i].GetComponentInParent<T>() : null;
                // The set drops repeats while the list keeps the order in which components were
                // first seen.
                if (t && seen.Add(t)) result.Add(t);
            }
            return result;
        }

        /// <summary>
        /// Strips Unity's clone suffix, so an instance named "X(Clone)" matches the prefab "X"; a
        /// null or destroyed object gives an empty string.
        /// </summary>
        internal static string PrefabName(GameObject go)
            => go ? go.name.Replace("(Clone)", "").Trim() : "";

        /// <summary>
        /// Display text for a crop: "Pickable_Red_Berry" becomes "Red Berry", because every
        /// underscore turns into a space, not only the prefix's.
        /// </summary>
        internal static string CropLabel(string prefab)
            => prefab.Replace("Pickable_", "").Replace("_", " ");
    }
}
