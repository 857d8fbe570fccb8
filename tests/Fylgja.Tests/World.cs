using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimHost;
using Xunit;

// The mod keeps static state (config, recorder, patches, local player): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fylgja.Tests
{
    /// <summary>A spot of the shared world that one test has to itself.</summary>
    internal sealed class Area
    {
        internal readonly float X;
        internal readonly string Stone, Src, Dst;

        internal Area(int n)
        {
            X = n * 100f;
            Stone = "stone" + n;
            Src = "src" + n;
            Dst = "dst" + n;
        }

        /// <summary>"x z" of a point east of the area's stone by dx and north by dz.</summary>
        internal string At(float dx, float dz = 0f)
        {
            return (X + dx).ToString(CultureInfo.InvariantCulture) + " " + dz.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The one world the tests share: the host loads the plugin once, as the game does.</summary>
    internal static class World
    {
        internal static readonly string StartOutput;
        internal static readonly Host Host;
        private static int s_areas;

        static World()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fylgja-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "fylgja.valheim.cfg"), string.Join("\n",
                "[Stone]", "Cost = Wood:5, Stone, Iron:0",
                "[Offering]", "SecondsPerOffering = 10", "MaxSeconds = 60",
                "[Fylgja]", "WaitTimeout = 3", "RestMaxSeconds = 20", "CarryCapacity = 40",
                "[Recording]", "MaxRange = 30", "MaxSteps = 60"));
            Directory.SetCurrentDirectory(dir);
            Host host = null;
            StartOutput = Capture(() => host = new Host(Path.Combine(AppContext.BaseDirectory, "Fylgja.dll")));
            Host = host;
        }

        private static string Capture(Action action)
        {
            var output = new StringWriter();
            TextWriter old = System.Console.Out;
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }

        /// <summary>Runs the player's commands and returns what the host printed.</summary>
        internal static string Run(params string[] lines)
        {
            return Capture(() => { foreach (string line in lines) Host.Run(line); });
        }

        /// <summary>A new area with the player in it, no recording or chest open, and empty pockets.</summary>
        internal static Area Fresh()
        {
            if (Recorder.Recording) Recorder.Cancel("");
            var area = new Area(++s_areas);
            Run("close", "look", "walk " + area.At(0));
            Player.m_localPlayer.GetInventory().GetAllItems().Clear();
            return area;
        }

        internal static string BuildStone(Area a, string name = null, float dx = 0f)
        {
            return Run("give Wood 5", "build FylgjaStone " + a.At(dx) + " " + (name ?? a.Stone));
        }

        /// <summary>
        /// Builds the area's stone with a chest 4 m east holding stock Wood and an empty one 4 m west,
        /// then records taking some Wood from the east chest into the west one.
        /// </summary>
        internal static string ChestRoute(Area a, int stock, int take, bool allModePut = false)
        {
            return BuildStone(a) + Run(
                "spawn piece_chest_wood " + a.At(4) + " " + a.Src, "spawn piece_chest_wood " + a.At(-4) + " " + a.Dst,
                "give Wood " + stock, "look " + a.Src, "open", "store Wood " + stock, "close",
                "look " + a.Stone, "interact alt",
                "walk " + a.At(3), "look " + a.Src, "open", "take Wood " + take, "close",
                allModePut ? "key Z" : "", "walk " + a.At(-3), "look " + a.Dst, "open", "store Wood " + take, "close",
                "walk " + a.At(0), "look " + a.Stone, "interact");
        }

        internal static string Offer(Area a, int honey)
        {
            var lines = new List<string> { "give Honey " + honey, "look " + a.Stone };
            lines.AddRange(Enumerable.Repeat("useitem Honey", honey));
            return Run(lines.ToArray());
        }

        internal static ZDO Zdo(string name)
        {
            return Host.Find(name).GetComponent<ZNetView>().GetZDO();
        }

        internal static List<Step> Actions(string stone)
        {
            return ProgramCodec.Decode(Zdo(stone).GetString("fylgja_program")).Where(s => s.Kind != StepKind.Move).ToList();
        }

        /// <summary>How many of an item the player, or a named chest, holds.</summary>
        internal static int Count(string item, string chest = null)
        {
            Inventory inventory = chest == null ? Player.m_localPlayer.GetInventory() : Host.Find(chest).GetComponent<Container>().GetInventory();
            return inventory.CountItems("$item_" + item.ToLowerInvariant());
        }

        /// <summary>Loose items of a prefab lying within a radius of a point.</summary>
        internal static int Loose(string item, Vector3 around, float radius = 3f)
        {
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .Where(d => d.name == item + "(Clone)" && Vector3.Distance(d.transform.position, around) <= radius)
                .Sum(d => d.m_itemData.m_stack);
        }

        internal static List<GameObject> Near(string name, Vector3 around, float radius = 20f)
        {
            return UnityEngine.Object.FindObjectsOfType<GameObject>()
                .Where(go => go.name == name && Vector3.Distance(go.transform.position, around) <= radius).ToList();
        }
    }
}
