/*
 * Loads the mod and registers its content. Awake stores the logger and settings in statics that
 * the other code reads, registers localization, defers stone registration until vanilla prefabs
 * exist, and applies every Harmony patch in the assembly. Update drives Recorder.Tick once per
 * frame, and OnDestroy removes the patches again by the same ID.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Linq;
using UnityEngine;

namespace Fylgja
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class FylgjaPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "fylgja.valheim";
        public const string ModName = "Fylgja";
        public const string ModVersion = "0.3.0";

        /// <summary>
        /// Set in Awake before anything else runs, then shared as statics; Recorder reads its
        /// settings through Cfg.
        /// </summary>
        internal static FylgjaConfig Cfg;
        internal static ManualLogSource Log;
        private Harmony m_harmony;

        private void Awake()
        {
            Log = Logger;
            Cfg = new FylgjaConfig(Config);
            Localizations.Register();
            // Cloning guard_stone only works once vanilla prefabs are loaded, so registration
            // waits for this event instead of running here.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            m_harmony = new Harmony(ModGuid);
            // Applies each [HarmonyPatch] class in this assembly; a class whose Prepare returns
            // false, such as PickupPatch when its target is not found, is skipped rather than
            // failing the whole load.
            m_harmony.PatchAll(typeof(FylgjaPlugin).Assembly);
            Log.LogInfo("Fylgja " + ModVersion + " loaded");
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may have failed before m_harmony was created.
            m_harmony?.UnpatchAll(ModGuid);
        }

        private void Update()
        {
            // Tick returns at once when nothing is being recorded, so this costs little outside
            // recording.
            Recorder.Tick();
        }

        private void RegisterContent()
        {
            // Unsubscribing first makes the registration run once even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
            // An exception is logged instead of being thrown out of the event handler; if
            // BuildTemplate throws, the stone is not registered either.
            try
            {
                GhostVisual.BuildTemplate();
                RegisterStone();
            }
            catch (System.Exception ex)
            {
                Log.LogError("Failed to register Fylgja content: " + ex);
            }
        }

        // clone a vanilla placeable and strip it down to binding stone function
        private static void RegisterStone()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab("FylgjaStone", "guard_stone");
            if (!prefab)
            {
                Log.LogError("Vanilla prefab 'guard_stone' not found, Fylgja stone not registered");
                return;
            }
            // keep the clone's mesh but not its protection zone or its circle projector
            GameObject glow = Refl.Get(prefab.GetComponent("PrivateArea"), "m_enabledEffect") as GameObject;
            // The first check catches a plain null from the reflection read, the second a
            // destroyed Unity object.
            if (glow != null && glow)
            {
                glow.name = FylgjaStone.GlowName;
                glow.SetActive(false);
            }
            Strip.ByName(prefab, "PrivateArea", "CircleProjector");

            prefab.AddComponent<FylgjaStone>();

            // The cost string is read once here, so changing Stone.Cost only affects the piece
            // after a restart.
            var config = new PieceConfig
            {
                Name = "$piece_fylgjastone",
                Description = "$piece_fylgjastone_desc",
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = CostParser.Parse(Cfg.StoneCost.Value)
                    .Select(c => new RequirementConfig(c.Key, c.Value)).ToArray()
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
            Log.LogInfo("Fylgja stone registered on the hammer (Misc tab)");
        }
    }

    /// <summary>
    /// Most entries are read through .Value at the point of use, so Recorder sees edits to its
    /// settings on the next frame.
    /// </summary>
    internal class FylgjaConfig
    {
        public readonly ConfigEntry<string> StoneCost, OfferingItem;
        public readonly ConfigEntry<float> SecondsPerOffering, MaxOfferingSeconds,
            Speed, ActionSeconds, WaitTimeout, MaxRange, WaypointSpacing, GatherRadius,
            RouteDisplaySeconds, RestProbeSeconds, RestMaxSeconds, FieldMaxRadius;
        public readonly ConfigEntry<int> CarryCapacity, MaxSteps;
        public readonly ConfigEntry<KeyboardShortcut> AllModeKey;
        public readonly ConfigEntry<bool> Replant;

        public FylgjaConfig(ConfigFile f)
        {
            StoneCost = f.Bind("Stone", "Cost", "Stone:20,SurtlingCore:2,Honey:5", "Prefab:Amount pairs.");
            OfferingItem = f.Bind("Offering", "Item", "Honey", "Item prefab the stone accepts as an offering.");
            SecondsPerOffering = f.Bind("Offering", "SecondsPerOffering", 300f, "Real seconds of binding per offered item.");
            MaxOfferingSeconds = f.Bind("Offering", "MaxSeconds", 3600f, "Upper limit of stored binding time.");

            Speed = f.Bind("Fylgja", "Speed", 3.5f, "Movement speed in m/s.");
            ActionSeconds = f.Bind("Fylgja", "ActionSeconds", 0.8f, "Pause at each action.");
            WaitTimeout = f.Bind("Fylgja", "WaitTimeout", 20f, "Seconds to wait on a blocked action (full chest, busy smelter) before skipping it.");
            CarryCapacity = f.Bind("Fylgja", "CarryCapacity", 250, "Total item units the fylgja can carry.");

            MaxRange = f.Bind("Recording", "MaxRange", 50f, "Warn when recording this far from the stone. " +
                "The fylgja only works where players keep the area loaded.");
            WaypointSpacing = f.Bind("Recording", "WaypointSpacing", 1.5f, "Distance between recorded path points.");
            GatherRadius = f.Bind("Recording", "GatherRadius", 4f, "Radius for picking up items at a recorded pickup spot.");
            MaxSteps = f.Bind("Recording", "MaxSteps", 1500, "Recording stops beyond this many steps.");
            AllModeKey = f.Bind("Recording", "AllModeKey", new KeyboardShortcut(KeyCode.Z),
                "While recording, toggles \"all\" mode: steps take everything or fill the target until full instead of a fixed amount.");
            RestProbeSeconds = f.Bind("Fylgja", "RestProbeSeconds", 5f, "While resting, how often the fylgja checks its source chests for new items.");
            RestMaxSeconds = f.Bind("Fylgja", "RestMaxSeconds", 300f, "After a round without work the fylgja rests at the stone. It gets up after this long even if no chest changed, for beehive, crop or pickup routes.");
            Replant = f.Bind("Harvest", "Replant", true, "Plant a new seedling on every spot the fylgja harvested, if it carries the seed.");
            FieldMaxRadius = f.Bind("Harvest", "FieldMaxRadius", 15f, "Largest field one harvest step may cover. Picks farther apart become separate steps.");
            RouteDisplaySeconds = f.Bind("Display", "RouteSeconds", 8f, "How long the route stays visible after looking at the stone.");
        }
    }
}
