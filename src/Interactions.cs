/*
 * Turns the local player's own interactions into route steps while recording, and later replays
 * those steps against the nearest matching object. Harmony prefixes snapshot the inventory and the
 * hovered object before Player.Interact or Humanoid.UseItem, and the postfixes compare the
 * inventory afterwards. Items that left it become use steps, a picked crop becomes a harvest step,
 * and an interaction that used nothing becomes an interact step. Replay moves items between the
 * route's carry and the player's inventory around the game's own calls, and the static Replaying
 * flag tells the message patch to drop banners meanwhile.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Fylgja
{
    /// <summary>
    /// Passed from a prefix to its postfix through Harmony's __state; Before holds per-prefab item
    /// counts taken before the call.
    /// </summary>
    internal sealed class InteractionRecordState
    {
        public GameObject Hover;
        public Dictionary<string, int> Before;
        public bool Alt;
    }

    internal static class Interactions
    {
        // Interactables that are never recorded as a use or interact step.
        private static readonly HashSet<string> s_excluded = new HashSet<string>
        {
            "Container", "FylgjaStone", "Door", "Bed", "Chair", "CraftingStation",
            "Sign", "ShipControlls", "Ladder", "Vagon", "Ship",
            "TeleportWorld", "Teleport", "Tameable", "MapTable", "OfferingBowl",
            "PrivateArea", "Trader", "RuneStone", "Vegvisir", "Talker", "Player",
            "Humanoid", "Character"
        };

        private static readonly Collider[] s_hits = new Collider[128];
        /// <summary>
        /// Zero means the layer mask has not been built yet, and Find fills it on first use.
        /// </summary>
        private static int s_mask;

        // Set while a recorded interaction is played back, so its messages stay
        // off the player's screen.
        internal static bool Replaying;

        // The interactable behind a hovered object, unless its type is excluded.
        internal static Component Resolve(GameObject hover, out string typeName)
        {
            // typeName is filled even when the type is excluded, but the component is then null,
            // which callers treat as nothing to record.
            typeName = null;
            if (!hover) return null;
            Component component = hover.GetComponentInParent<Interactable>() as Component;
            if (!component) return null;
            typeName = component.GetType().Name;
            return s_excluded.Contains(typeName) ? null : component;
        }

        internal static void RecordUse(Player player, GameObject hover, string typeName, string prefab, int amount)
        {
            // The item and the target type travel in one string, "prefab@type", which ReplayUse
            // splits at the first '@'.
            Recorder.AddAction(StepKind.Use, player.transform.position, hover.transform.position,
                prefab + "@" + typeName, amount);
        }

        internal static void RecordInteract(Player player, GameObject hover, string typeName, bool alt)
        {
            // Alt interactions get a trailing "!alt", which ReplayInteract strips again; the
            // amount is always 1.
            Recorder.AddAction(StepKind.Interact, player.transform.position, hover.transform.position,
                alt ? typeName + "!alt" : typeName, 1);
        }

        internal static ActionResult ReplayUse(Step step, Dictionary<string, int> carry, ref int progress)
        {
            int split = step.Prefab.IndexOf('@');
            // With no '@', or nothing before it, there is nothing to replay, so the step counts as
            // finished.
            if (split <= 0) return ActionResult.Done;
            string prefab = step.Prefab.Substring(0, split);
            string typeName = step.Prefab.Substring(split + 1);

            // Never more than is still owed or than the carry holds: with 5 remaining and 3
            // carried, 3 are tried, and with none carried the step ends.
            int todo = Mathf.Min(step.Remaining(progress), Get(carry, prefab));
            if (todo <= 0) return ActionResult.Done;

            Player player = Player.m_localPlayer;
            Interactable target = Find(step.Target, typeName) as Interactable;
            if (!player || target == null) return FylgjaActions.Fail("$fylgja_p_notfound");

            Inventory inventory = player.GetInventory();
            int before = CountOf(inventory, prefab);
            // The items go from the carry into the player's real inventory because UseItem takes
            // them from there.
            int moved = Items.AddTo(inventory, prefab, todo);
            if (moved <= 0) return FylgjaActions.Fail("$fylgja_p_handsfull");

            // anything that was not consumed is taken back out of the inventory
            // rather than charged to the route
            for (int i = 0; i < moved; i++)
            {
                ItemDrop.ItemData item = inventory.GetAllItems()
                    .FirstOrDefault(it => Items.PrefabName(it) == prefab);
                if (item == null) break;
                // Items are used one at a time. The loop stops once a use leaves the count
                // unchanged, meaning the target refused, or when no item of that prefab is left.
                int left = CountOf(inventory, prefab);
                Replaying = true;
                try { target.UseItem(player, item); }
                finally { Replaying = false; }
                if (CountOf(inventory, prefab) >= left) break;
            }

            // Consumption is measured against the count before the items were added and clamped to
            // what was added, so the player's own stock is not charged to the route. With 2 owned,
            // 3 added and 3 left afterwards, done is 2 and 1 is taken back.
            int done = Mathf.Clamp(before + moved - CountOf(inventory, prefab), 0, moved);
            int given = moved - done;
            if (given > 0) inventory.RemoveItem(Items.SharedName(prefab), given, -1, true);
            // Only consumed items leave the carry, and progress counts them toward the step's
            // amount.
            Remove(carry, prefab, done);
            progress += done;
            if (done > 0) FylgjaActions.DidWork = true;
            if (done >= todo) return ActionResult.Done;
            FylgjaActions.Problem = "$fylgja_p_full";
            // A partial use flags the target as full; in all mode the step ends there, otherwise
            // it is tried again.
            return step.All ? ActionResult.Done : ActionResult.Retry;
        }

        internal static ActionResult ReplayInteract(Step step, Dictionary<string, int> carry)
        {
            bool alt = step.Prefab.EndsWith("!alt");
            // Length - 4 removes exactly the "!alt" suffix.
            string typeName = alt ? step.Prefab.Substring(0, step.Prefab.Length - 4) : step.Prefab;
            Player player = Player.m_localPlayer;
            Interactable target = Find(step.Target, typeName) as Interactable;
            if (!player || target == null) return FylgjaActions.Fail("$fylgja_p_notfound");
            Inventory inventory = player.GetInventory();
            Dictionary<string, int> before = Items.Count(inventory);
            // The recorded amount sets how many times Interact runs, from 1 to 10: amount 0 runs
            // once and 25 runs ten times.
            int tries = Mathf.Clamp(step.Amount, 1, 10);
            Replaying = true;
            try { for (int i = 0; i < tries; i++) target.Interact(player, false, alt); }
            finally { Replaying = false; }
            // what the interaction put into the inventory moves to the carry
            foreach (KeyValuePair<string, int> gained in Items.Diff(before, Items.Count(inventory)))
            {
                // Only gains move into the carry; items the interaction removed are not taken from
                // it.
                if (gained.Value <= 0) continue;
                inventory.RemoveItem(Items.SharedName(gained.Key), gained.Value, -1, true);
                Add(carry, gained.Key, gained.Value);
                FylgjaActions.DidWork = true;
            }
            // An interact step finishes after one call, whatever the target did.
            return ActionResult.Done;
        }

        // The nearest interactable of the recorded type around the recorded position.
        internal static Component Find(Vector3 pos, string typeName)
        {
            if (s_mask == 0)
                s_mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small", "static_solid", "vehicle", "item");
            // Only a 1 unit sphere around the recorded position is searched, so a target that
            // moved further or is not loaded is not found.
            int found = Physics.OverlapSphereNonAlloc(pos, 1f, s_hits, s_mask, QueryTriggerInteraction.Collide);
            Component best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < found; i++)
            {
                Collider collider = s_hits[i];
                if (!collider) continue;
                // For a collider on a rigidbody, the body's object is used, and the distance is
                // measured from that object's position.
                GameObject go = collider.attachedRigidbody
                    ? collider.attachedRigidbody.gameObject
                    : collider.gameObject;
                Component candidate = go.GetComponentInParent<Interactable>() as Component;
                // The type name must match exactly, so a subclass with another name is skipped.
                if (!candidate || candidate.GetType().Name != typeName) continue;
                // Squared distances are enough to pick the nearest, and on a tie the first one
                // found is kept.
                float distance = (go.transform.position - pos).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            return best;
        }

        private static int CountOf(Inventory inventory, string prefab)
            => Items.Count(inventory).TryGetValue(prefab, out int n) ? n : 0;

        private static int Get(Dictionary<string, int> carry, string key)
            => carry.TryGetValue(key, out int n) ? n : 0;

        private static void Add(Dictionary<string, int> carry, string key, int n)
            => carry[key] = Get(carry, key) + n;

        private static void Remove(Dictionary<string, int> carry, string key, int n)
        {
            // Falling to zero or below removes the key, so this helper never leaves an empty or
            // negative entry.
            int left = Get(carry, key) - n;
            if (left > 0) carry[key] = left;
            else carry.Remove(key);
        }
    }

    [HarmonyPatch]
    internal static class PlayerInteractPatch
    {
        // looked up by name, so a missing method only turns station recording off
        private static System.Reflection.MethodBase Target => Refl.FindMethod(typeof(Player), "Interact");

        private static bool Prepare()
        {
            // When Prepare returns false, Harmony skips this patch, so a missing method costs one
            // warning and the other patches still run; the Target property searches again on every
            // read.
            if (Target == null) Refl.WarnOnce("Player.Interact (station recording)");
            return Target != null;
        }
        private static System.Reflection.MethodBase TargetMethod() => Target;

        /// <summary>
        /// Arguments are taken by position: __0 is the hovered object and __2 is stored as the alt
        /// flag. A null state means the postfix records nothing for this call.
        /// </summary>
        private static void Prefix(Player __instance, GameObject __0, bool __2, out InteractionRecordState __state)
        {
            __state = null;
            if (!Recorder.Recording || __instance != Player.m_localPlayer || !__0) return;
            __state = new InteractionRecordState { Hover = __0, Before = Items.Count(__instance.GetInventory()), Alt = __2 };
        }

        private static void Postfix(Player __instance, bool __1, InteractionRecordState __state)
        {
            if (__state == null || !__state.Hover || !Recorder.Recording) return;
            // Excluded types resolve to null and record nothing.
            Component interactable = Interactions.Resolve(__state.Hover, out string typeName);
            if (!interactable) return;

            // a picked crop becomes a harvest step rather than an interact step
            if (interactable is Pickable) { if (!__1) Recorder.RecordHarvest(__instance, interactable.gameObject); return; }

            bool used = false;
            foreach (KeyValuePair<string, int> gained in Items.Diff(__state.Before, Items.Count(__instance.GetInventory())))
            {
                // Only losses count: each item type that left the inventory becomes its own use
                // step with the amount lost.
                if (gained.Value >= 0) continue;
                Interactions.RecordUse(__instance, __state.Hover, typeName, gained.Key, -gained.Value);
                used = true;
            }
            // An interaction that used nothing is recorded as a plain interact step unless the
            // second argument was set, which also blocks the harvest step above.
            if (!used && !__1)
                Interactions.RecordInteract(__instance, __state.Hover, typeName, __state.Alt);
        }
    }

    // Using an item on the hovered object records a use step.
    [HarmonyPatch]
    internal static class UseItemPatch
    {
        private static System.Reflection.MethodBase Target => Refl.FindMethod(typeof(Humanoid), "UseItem");

        private static bool Prepare()
        {
            if (Target == null) Refl.WarnOnce("Humanoid.UseItem (item recording)");
            return Target != null;
        }
        private static System.Reflection.MethodBase TargetMethod() => Target;

        /// <summary>
        /// __1 is the item being used, and the null-conditional keeps a null item from stopping the
        /// checks.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData __1, out InteractionRecordState __state)
        {
            __state = null;
            Player player = __instance as Player;
            // The cast can fail for non-player humanoids, which then record nothing; nor does a
            // consumable, which the player eats when the hovered object refuses it.
            if (!Recorder.Recording || !player || player != Player.m_localPlayer ||
                __1?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return;
            // The hovered object is read before the original method runs.
            GameObject hover = player.GetHoverObject();
            if (!hover) return;
            __state = new InteractionRecordState { Hover = hover, Before = Items.Count(player.GetInventory()) };
        }

        private static void Postfix(Humanoid __instance, InteractionRecordState __state)
        {
            if (__state == null || !__state.Hover || !Recorder.Recording) return;
            // This cast holds because a state is only ever created for the local player.
            Player player = (Player)__instance;
            if (!Interactions.Resolve(__state.Hover, out string typeName)) return;
            // As with interactions, every item type whose count fell is recorded with the amount
            // lost.
            foreach (KeyValuePair<string, int> gained in Items.Diff(__state.Before, Items.Count(player.GetInventory())))
            {
                if (gained.Value >= 0) continue;
                Interactions.RecordUse(player, __state.Hover, typeName, gained.Key, -gained.Value);
            }
        }
    }

    // Player.Message banners raised by played back interactions are kept off
    // the player's screen.
    [HarmonyPatch]
    internal static class SuppressMessagesPatch
    {
        private static System.Reflection.MethodBase Target => Refl.FindMethod(typeof(Player), "Message");

        private static bool Prepare()
        {
            if (Target == null) Refl.WarnOnce("Player.Message (message suppression)");
            return Target != null;
        }
        private static System.Reflection.MethodBase TargetMethod() => Target;

        /// <summary>
        /// Returning false skips Player.Message entirely while a replay runs; otherwise the
        /// original runs as usual.
        /// </summary>
        private static bool Prefix() => !Interactions.Replaying;
    }
}
