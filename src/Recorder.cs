/*
 * Records a player's walk and work around a stone as a list of steps and serializes that list as
 * text. Begin seeds the route with the start position, Tick then adds waypoints each frame and
 * diffs the player's inventory whenever an open container closes, while Harmony-patched game
 * methods call the Record methods for smelters, harvests and pickups. AddAction merges repeated
 * actions at the same target into one step with a larger count. Finish closes the route back at
 * its start, encodes it with ProgramCodec and hands it to the stone. All state is static, so only
 * one recording runs at a time.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Fylgja
{
    /// <summary>
    /// A Move step keeps Stand and Target at the same point; action steps use both.
    /// </summary>
    internal sealed class Step
    {
        public StepKind Kind;
        public Vector3 Stand;          // where the fylgja walks to
        public Vector3 Target;         // where the action happens
        public string Prefab = "";     // item or crop prefab depending on kind
        public int Amount;             // fixed count, or <0 to take or fill everything

        /// <summary>
        /// For Harvest steps Amount holds the field radius times ten rather than a count. Remaining
        /// gives what is left to do, for example Amount 10 with progress 4 leaves 6, and an "all"
        /// step never runs out.
        /// </summary>
        internal bool All { get { return Amount < 0; } }
        internal int Remaining(int progress) { return All ? int.MaxValue : Amount - progress; }
    }

    /// <summary>
    /// Recorded program line format:
    /// kind|standx|standy|standz|targetx|targety|targetz|prefab|amount
    /// </summary>
    internal static class ProgramCodec
    {
        /// <summary>
        /// A step's enum value is its index into this string, so Encode needs every StepKind value
        /// to be below its length, and Decode drops a line whose letter is not in it.
        /// </summary>
        private const string Codes = "MTPOFGEUIH"; // one letter per StepKind value
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string Encode(List<Step> steps)
        {
            var sb = new StringBuilder();
            foreach (var s in steps)
            {
                // Lines are separated by newlines, with none after the last one.
                if (sb.Length > 0)
                    sb.Append('\n');
                // A step at Stand (1, 2, 3) and Target (4.5, 2, 3.25) carrying Wood 10 is written
                // as its letter followed by |1|2|3|4.5|2|3.25|Wood|10.
                sb.Append(Codes[(int)s.Kind]).Append('|')
                    .Append(F(s.Stand.x)).Append('|').Append(F(s.Stand.y)).Append('|').Append(F(s.Stand.z)).Append('|')
                    .Append(F(s.Target.x)).Append('|').Append(F(s.Target.y)).Append('|').Append(F(s.Target.z)).Append('|')
                    .Append(s.Prefab ?? "").Append('|')
                    .Append(s.Amount.ToString(Inv));
            }
            return sb.ToString();
        }

        internal static List<Step> Decode(string text)
        {
            var steps = new List<Step>();
            if (string.IsNullOrEmpty(text))
                return steps;
            foreach (var line in text.Split('\n'))
            {
                var f = line.Split('|');
                // A line with the wrong field count or a longer code is skipped, so one bad line
                // drops that step without aborting the rest.
                if (f.Length != 9 || f[0].Length != 1)
                    continue;
                int kind = Codes.IndexOf(f[0][0]);
                float sx, sy, sz, tx, ty, tz;
                if (kind < 0 || !(TryF(f[1], out sx) && TryF(f[2], out sy) && TryF(f[3], out sz) &&
                    TryF(f[4], out tx) && TryF(f[5], out ty) && TryF(f[6], out tz)))
                    continue;
                int amount;
                // If the amount fails to parse, TryParse leaves 0 and the step is still kept.
                int.TryParse(f[8], NumberStyles.Integer, Inv, out amount);
                steps.Add(new Step
                {
                    Kind = (StepKind)kind,
                    Stand = new Vector3(sx, sy, sz),
                    Target = new Vector3(tx, ty, tz),
                    Prefab = f[7],
                    Amount = amount
                });
            }
            return steps;
        }

        internal static int ActionCount(List<Step> steps)
        {
            // Every step that is not a Move counts as an action, so a route of waypoints alone
            // counts 0.
            return steps.Count(s => s.Kind != StepKind.Move);
        }

        internal static Dictionary<string, int> DecodeCarry(string text)
        {
            var result = new Dictionary<string, int>();
            // duplicate prefabs add up instead of throwing
            foreach (var pair in CostParser.Parse(text))
                result[pair.Key] = (result.TryGetValue(pair.Key, out int prev) ? prev : 0) + pair.Value;
            return result;
        }

        internal static string EncodeCarry(Dictionary<string, int> carry)
        {
            // Entries of zero or less are left out, so empty carry slots vanish when the text is
            // decoded again.
            return string.Join(",", carry.Where(kv => kv.Value > 0)
                .Select(kv => kv.Key + ":" + kv.Value.ToString(Inv)).ToArray());
        }

        /// <summary>
        /// At most three decimals without trailing zeros, e.g. 1.23456 becomes 1.235; the invariant
        /// culture keeps '.' as the separator, which TryF expects.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", Inv); }
        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, Inv, out v);
        }
    }

    /// <summary>
    /// Turns watched container interactions into route steps.
    /// </summary>
    internal static class Recorder
    {
        private static FylgjaStone s_stone;
        private static List<Step> s_steps;
        private static Vector3 s_lastPoint;

        /// <summary>
        /// The container open in the inventory screen and the player's item counts taken when it
        /// opened; both are null when none is open.
        /// </summary>
        private static Container s_container;
        private static Dictionary<string, int> s_snapshot;
        private static bool s_warnedRange;

        /// <summary>
        /// The Unity check on s_stone makes this false once the stone is destroyed, even while
        /// s_steps still exists; Tick then cancels.
        /// </summary>
        internal static bool Recording { get { return s_steps != null && s_stone; } }
        // "all" mode keeps the step shape but their counts become "whatever exists" - take
        // all / fill until full - so one button records "take everything" steps
        internal static bool AllMode { get { return Recording && s_allMode; } }
        private static bool s_allMode;
        internal static List<Step> CurrentSteps { get { return s_steps; } }
        internal static bool IsRecordingFor(FylgjaStone stone) { return Recording && s_stone == stone; }

        internal static void Begin(FylgjaStone stone, Player player)
        {
            s_stone = stone;
            s_steps = new List<Step>();
            s_container = null;
            s_snapshot = null;
            s_warnedRange = false;
            s_allMode = false;
            // The first step is always this Move, and Finish walks back to it to close the loop.
            AddMove(player.transform.position);
            FylgjaStone.Notify(player, "$fylgja_recording_started");
        }

        internal static void Finish()
        {
            var player = Player.m_localPlayer;
            if (!Recording || !player)
                return;
            // Flushing first records a container that is still open when recording ends.
            FlushContainer();
            AddMove(player.transform.position);
            AddMove(s_steps[0].Stand);
            int actions = ProgramCodec.ActionCount(s_steps);
            // A route made only of moves is cancelled and nothing is sent to the stone.
            if (actions == 0)
            {
                Cancel("$fylgja_noactions");
                return;
            }
            s_stone.SendProgram(ProgramCodec.Encode(s_steps));
            FylgjaStone.Notify(player, Localization.instance.Localize("$fylgja_recorded: ") + actions);
            Clear();
        }

        internal static void Cancel(string reason)
        {
            FylgjaStone.Notify(Player.m_localPlayer, reason);
            Clear();
        }

        private static void Clear()
        {
            s_stone = null;
            s_steps = null;
            s_container = null;
            s_snapshot = null;
        }

        internal static void Tick()
        {
            if (s_steps == null)
                return;
            if (!s_stone)
            {
                Cancel("$fylgja_cancelled");
                return;
            }
            var player = Player.m_localPlayer;
            if (!player || player.IsDead())
            {
                Cancel("$fylgja_cancelled");
                return;
            }
            // The toggle is ignored while chat, the console, a menu or a text prompt has the
            // keyboard.
            if (FylgjaPlugin.Cfg.AllModeKey.Value.IsDown() && TextInputFree())
            {
                s_allMode = !s_allMode;
                FylgjaStone.Notify(player, s_allMode ? "$fylgja_allmode_on" : "$fylgja_allmode_off");
            }

            Vector3 pos = player.transform.position;
            // With spacing 1.5, moving 1.4 m from the last point adds nothing, while 1.6 m adds a
            // waypoint; AddAction also moves s_lastPoint to an action's stand position.
            if (Vector3.Distance(pos, s_lastPoint) >= FylgjaPlugin.Cfg.WaypointSpacing.Value)
                AddMove(pos);
            // Warns only once per recording and does not stop it.
            if (!s_warnedRange && Vector3.Distance(pos, s_stone.transform.position) > FylgjaPlugin.Cfg.MaxRange.Value)
            {
                s_warnedRange = true;
                FylgjaStone.Notify(player, "$fylgja_toofar");
            }
            TrackContainer(player);
            // Exceeding MaxSteps cancels the whole recording rather than cutting it short, e.g. at
            // 1501 steps with the default 1500.
            if (s_steps != null && s_steps.Count > FylgjaPlugin.Cfg.MaxSteps.Value)
                Cancel("$fylgja_toolong");
        }

        #region container tracking
        /// <summary>
        /// The open container is a private field of InventoryGui, so it is looked up once by
        /// reflection and cached.
        /// </summary>
        private static FieldInfo s_containerField;

        private static void TrackContainer(Player player)
        {
            if (s_containerField == null)
                s_containerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
            if (s_containerField == null)
            {
                Refl.WarnOnce("InventoryGui.m_currentContainer (container recording)");
                return;
            }
            var current = InventoryGui.instance
                ? s_containerField.GetValue(InventoryGui.instance) as Container : null;
            // The object casts skip Unity's overloaded ==, which treats a destroyed object as
            // null, so a chest destroyed while open still counts as a change and gets flushed.
            if ((object)current == (object)s_container)
                return;
            // Switching straight from one container to another flushes the first before the
            // second's snapshot is taken.
            FlushContainer();
            if (current)
            {
                s_container = current;
                s_snapshot = Items.Count(player.GetInventory());
            }
        }

        private static void FlushContainer()
        {
            var player = Player.m_localPlayer;
            if (s_container && s_snapshot != null && player)
            {
                // Items the player lost went into the container and items gained came out of it;
                // going from 20 Wood to 5 gives -15, which becomes Put Wood 15.
                var diff = Items.Diff(s_snapshot, Items.Count(player.GetInventory()));
                // The stand point is where the player is when the container closes, not where it
                // was opened.
                Vector3 standPos = player.transform.position;
                Vector3 chestPos = s_container.transform.position;
                // Puts are added before Takes, so a replay unloads before it picks up.
                foreach (var d in diff.Where(d => d.Value < 0))
                    AddAction(StepKind.Put, standPos, chestPos, d.Key, -d.Value);
                foreach (var d in diff.Where(d => d.Value > 0))
                    AddAction(StepKind.Take, standPos, chestPos, d.Key, d.Value);
            }
            s_container = null;
            s_snapshot = null;
        }
        #endregion

        #region patch entry points
        internal static void RecordSmelter(Smelter smelter, bool fuel, Dictionary<string, int> diff)
        {
            var player = Player.m_localPlayer;
            if (!Recording || !player || !smelter)
                return;
            // Only negative entries count, meaning items that left the player into the smelter;
            // the fuel flag decides between a Fuel and an Ore step.
            foreach (var d in diff.Where(d => d.Value < 0))
                AddAction(fuel ? StepKind.Fuel : StepKind.Ore, player.transform.position,
                    smelter.transform.position, d.Key, -d.Value);
        }

        internal static void RecordEmpty(Smelter smelter)
        {
            var player = Player.m_localPlayer;
            if (!Recording || !player || !smelter)
                return;
            AddAction(StepKind.Empty, player.transform.position, smelter.transform.position, "", 0);
        }

        // one step covers a field. a pick that keeps the field within FieldMaxRadius grows that step,
        // so a row of nearby plants is one step instead of one per plant
        internal static void RecordHarvest(Player player, GameObject crop)
        {
            if (!Recording || !player || !crop)
                return;
            var pos = crop.transform.position;
            string name = Harvest.PrefabName(crop);
            float fieldMax = FylgjaPlugin.Cfg.FieldMaxRadius.Value;

            var last = LastAction();
            if (last != null && last.Kind == StepKind.Harvest)
            {
                // A new field starts at Amount 15, a radius of 1.5 m. A pick 4.5 m from that
                // centre gives a new radius of 3, the centre moves 1.5 m toward the pick, and
                // Amount becomes 30.
                float r = last.Amount / 10f;
                var c = last.Target;
                float d = Vector3.Distance(c, pos);
                if (d > r && d > 0.01f)
                {
                    float nr = (r + d) / 2f; // smallest circle holding both old field and new pick
                    c += (pos - c) / d * (nr - r);
                    r = nr;
                }
                // The grown field is only stored when it fits FieldMaxRadius; otherwise the old
                // step stays as it was and the pick starts a new step.
                if (r <= fieldMax)
                {
                    last.Target = c;
                    // Rounding up keeps the stored radius from ever being smaller than the real
                    // one, e.g. 2.01 m is stored as 21.
                    last.Amount = Mathf.CeilToInt(r * 10f);
                    if (!last.Prefab.Split(';').Contains(name))
                        last.Prefab += ";" + name;
                    return;
                }
            }
            AddAction(StepKind.Harvest, player.transform.position, pos, name, 15);
        }

        /// <summary>
        /// Searches back past Move steps, so walking between picks does not stop them merging into
        /// one field.
        /// </summary>
        private static Step LastAction()
        {
            for (int i = s_steps.Count - 1; i >= 0; i--)
                if (s_steps[i].Kind != StepKind.Move)
                    return s_steps[i];
            return null;
        }

        internal static void RecordPickup(Vector3 itemPos, string prefab)
        {
            var player = Player.m_localPlayer;
            if (!Recording || !player || string.IsNullOrEmpty(prefab))
                return;
            // harvest already collects the whole crop: a loose item that close is that same harvest
            var last = LastAction();
            // A pickup near the latest harvest field, within its radius plus 2 m, is not recorded
            // as a separate Gather.
            if (last != null && last.Kind == StepKind.Harvest
                && Vector3.Distance(last.Target, itemPos) <= Harvest.Radius(last) + 2f)
                return;
            // Unlike Harvest, Gather merges only with the very last step, so a waypoint recorded
            // in between starts a new Gather step.
            var lastStep = s_steps[s_steps.Count - 1];
            if (lastStep.Kind == StepKind.Gather
                && Vector3.Distance(lastStep.Target, itemPos) < FylgjaPlugin.Cfg.GatherRadius.Value)
            {
                if (!lastStep.Prefab.Split(';').Contains(prefab))
                    lastStep.Prefab += ";" + prefab;
                return;
            }
            AddAction(StepKind.Gather, player.transform.position, itemPos, prefab, 0);
        }
        #endregion

        private static bool TextInputFree()
        {
            if (Chat.instance && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()) return false;
            return true;
        }

        private static void AddMove(Vector3 pos)
        {
            s_steps.Add(new Step { Kind = StepKind.Move, Stand = pos, Target = pos });
            s_lastPoint = pos;
        }

        // merges repeats of the same action so a loop is one step with a bigger count
        // always the top of the stack, so same-kind actions count up in place while recording
        internal static void AddAction(StepKind kind, Vector3 stand, Vector3 target, string prefab, int amount)
        {
            // Only Take, Put and Use become "all" steps; other kinds keep their counts in all
            // mode.
            if (s_allMode && (kind == StepKind.Take || kind == StepKind.Put || kind == StepKind.Use))
                amount = -1; // take all or fill until full
            var last = s_steps[s_steps.Count - 1];
            // Merges only into the very last step, with the same kind and prefab and a target
            // within 0.5 m. Put Wood 10 followed by Put Wood 5 at the same chest becomes Put Wood
            // 15, and if either of them is "all" the result stays -1.
            if (last.Kind == kind && last.Prefab == prefab
                && Vector3.Distance(last.Target, target) < 0.5f)
            {
                last.Amount = last.All || amount < 0 ? -1 : last.Amount + amount;
                return;
            }
            s_steps.Add(new Step { Kind = kind, Stand = stand, Target = target, Prefab = prefab, Amount = amount });
            // Waypoint spacing is measured from where the action was taken, so no Move is added
            // right after it.
            s_lastPoint = stand;
        }
    }

    #region pickup recording patch
    [HarmonyPatch]
    internal static class PickupPatch
    {
        private static MethodBase Target { get { return Refl.FindMethod(typeof(Humanoid), "Pickup"); } }
        /// <summary>
        /// Returning false makes Harmony skip this patch, so recording works without pickup steps
        /// when Humanoid.Pickup is not found.
        /// </summary>
        private static bool Prepare()
        {
            if (Target == null)
                Refl.WarnOnce("Humanoid.Pickup (pickup recording)");
            return Target != null;
        }
        private static MethodBase TargetMethod() { return Target; }

        /// <summary>
        /// Position and prefab are captured before Pickup runs, so the postfix does not need the
        /// picked object afterwards.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject __0, out Info __state)
        {
            __state = null;
            if (!Recorder.Recording || __instance != Player.m_localPlayer || !__0)
                return;
            var drop = __0.GetComponent<ItemDrop>();
            // Items with a max stack size of 1 or less are not recorded.
            if (!drop || drop.m_itemData == null || drop.m_itemData.m_shared.m_maxStackSize <= 1)
                return;
            __state = new Info { Position = __0.transform.position, Prefab = Items.PrefabName(drop) };
        }

        private static void Postfix(bool __result, Info __state)
        {
            // Only successful pickups become steps.
            if (__result && __state != null)
                Recorder.RecordPickup(__state.Position, __state.Prefab);
        }

        internal sealed class Info { public Vector3 Position; public string Prefab; }
    }
    #endregion

    #region stone carry refund patch
    [HarmonyPatch]
    internal static class StoneDropPatch
    {
        private static MethodBase Target { get { return Refl.FindMethod(typeof(Piece), "DropResources"); } }
        private static bool Prepare()
        {
            if (Target == null)
                Refl.WarnOnce("Piece.DropResources (carry refund)");
            return Target != null;
        }
        private static MethodBase TargetMethod() { return Target; }
        /// <summary>
        /// Runs for every piece that drops its resources, but only a piece carrying a FylgjaStone
        /// drops its carried items.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            var stone = __instance.GetComponent<FylgjaStone>();
            if (stone)
                stone.DropCarry();
        }
    }
    #endregion
}
