/*
 * Runs recorded routes and checks what the fylgja then does by itself: moving items, holding a
 * carry, dropping it when released or when the stone is removed, replaying smelter, harvest and
 * gather steps, waiting at full chests, stopping when the honey runs out, and resting when there
 * is no work. As the counts asserted below bear out, World.ChestRoute(area, stock, moved) stocks
 * the source chest with the first number and records moving the second. For (30, 10), the source
 * therefore holds 20 and the destination 10 before the run starts.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Fylgja.Tests
{
    /// <summary>Jobs 6 to 9: the fylgja runs the route, is released, the stone is removed, messages stay off.</summary>
    public class RunTests
    {
        private static Vector3 StoneAt(Area a) { return new Vector3(a.X, 0f, 0f); }

        [Fact]
        public void TheFylgjaMovesItemsFromChestToChest()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 30, 10);
            World.Offer(a, 6);
            Assert.Contains("[message] The fylgja rises", World.Run("interact"));
            // Exactly one ghost appears at the stone; it carries a Light and no collider in any
            // child, so it has no physical presence.
            GameObject ghost = Assert.Single(World.Near("Fylgja", StoneAt(a)));
            Assert.NotNull(ghost.GetComponent<Light>());
            Assert.Empty(ghost.GetComponentsInChildren<Collider>(true));
            Vector3 start = ghost.transform.position;
            World.Run("wait 0.5");
            Assert.InRange(Vector3.Distance(start, ghost.transform.position), 0.5f, 3.5f * 0.55f);

            World.Run("wait 20");
            Assert.Equal(0, World.Count("Wood", a.Src));
            // The remaining 20 have all reached the destination by the end of wait 20.
            Assert.Equal(30, World.Count("Wood", a.Dst));
        }

        [Fact]
        public void ReleasingTheFylgjaDropsWhatItCarriedAtTheStone()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 20, 10);
            World.Offer(a, 3);
            World.Run("interact", "wait 2.5");
            // After 2.5 the ghost has taken the recorded 10 and holds them in fylgja_carry.
            Assert.Equal("Wood:10", World.Zdo(a.Stone).GetString("fylgja_carry"));
            Assert.Contains("[message] The fylgja returns to the stone", World.Run("interact"));
            Assert.Equal(10, World.Loose("Wood", StoneAt(a)));
            Assert.Empty(World.Near("Fylgja", StoneAt(a)));
            Assert.Equal("", World.Zdo(a.Stone).GetString("fylgja_carry"));
        }

        [Fact]
        public void RemovingTheStoneDropsItsCostAndTheCarry()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 20, 10);
            World.Offer(a, 3);
            World.Run("interact", "wait 2.5", "remove " + a.Stone);
            // 15 is the 10 Wood carried plus the stone's build cost of 5 Wood.
            Assert.Equal(15, World.Loose("Wood", StoneAt(a)));
            Assert.Empty(World.Near("Fylgja", StoneAt(a)));
        }

        [Fact]
        public void SmelterStepsReplayWithoutTheirMessages()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            string recorded = World.Run("spawn piece_chest_wood " + a.At(3) + " " + a.Src, "spawn smelter " + a.At(-3) + " smelter" + a.X,
                "give CopperOre 6", "give Carrot 1", "look " + a.Src, "open", "store CopperOre 6", "close", "look " + a.Stone, "interact alt",
                "look " + a.Src, "open", "take CopperOre 2", "close", "look smelter" + a.X, "useitem Carrot", "useitem CopperOre", "useitem CopperOre",
                "interact", "look " + a.Stone, "interact");
            Assert.Contains("[message] Added Copper ore", recorded);
            Assert.Equal(new[] { "Take CopperOre 2", "Use CopperOre@Smelter 2", "Interact Smelter 1" },
                World.Actions(a.Stone).Select(s => s.Kind + " " + s.Prefab + " " + s.Amount));
            Vector3 smelter = World.Host.Find("smelter" + a.X).transform.position;
            Assert.Equal(2, World.Loose("Copper", smelter));

            World.Offer(a, 3);
            string replayed = World.Run("interact", "wait 9");
            Assert.DoesNotContain("Added", replayed);
            // The replay takes the 4 ore left in the source two at a time, so 2 + 4 = 6 Copper lie
            // at the smelter, and the smelter's Added message is never shown.
            Assert.Equal(0, World.Count("CopperOre", a.Src));
            Assert.Equal(6, World.Loose("Copper", smelter));
        }

        [Fact]
        public void GatherAndHarvestStepsCollectAndReplantFromTheCarry()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            World.Run("spawn piece_chest_wood " + a.At(0, -3) + " " + a.Src, "give CarrotSeeds 2", "look " + a.Src, "open", "store CarrotSeeds 2", "close",
                "spawn Pickable_Carrot " + a.At(2, 2) + " c1", "spawn Pickable_Carrot " + a.At(3, 2) + " c2", "drop Wood 4 " + a.At(-5, 2),
                "look " + a.Stone, "interact alt", "look " + a.Src, "open", "take CarrotSeeds 1", "close",
                "look c1", "interact", "look c2", "interact", "pickup Wood", "look " + a.Stone, "interact");
            Assert.Equal(new[] { "Take", "Harvest", "Gather" }, World.Actions(a.Stone).Select(s => s.Kind.ToString()));

            World.Offer(a, 3);
            World.Run("spawn Pickable_Carrot " + a.At(2, 2), "spawn Pickable_Carrot " + a.At(3, 2), "drop Wood 3 " + a.At(-5, 2),
                "look " + a.Stone, "interact", "wait 6");
            Assert.Empty(World.Near("Pickable_Carrot(Clone)", StoneAt(a)));
            // Both carrots are harvested and exactly one sapling is planted, matching the single
            // seed the Take step carries.
            Assert.Single(World.Near("sapling_carrot(Clone)", StoneAt(a)));
            Assert.Equal(0, World.Loose("Wood", new Vector3(a.X - 5f, 0f, 2f)));
            Assert.Equal(new[] { "Carrot:4", "Wood:3" },
                World.Zdo(a.Stone).GetString("fylgja_carry").Split(',').OrderBy(s => s));
        }

        [Fact]
        public void TheCarryHoldsNoMoreThanItsCapacity()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 100, 50);
            World.Offer(a, 3);
            World.Run("interact", "wait 2.5");
            // The recorded take is 50, but the carry stops at 40, leaving 50 - 40 = 10 in the
            // source.
            Assert.Equal("Wood:40", World.Zdo(a.Stone).GetString("fylgja_carry"));
            Assert.Equal(10, World.Count("Wood", a.Src));
        }

        [Fact]
        public void AFullChestIsRetriedUntilTheWaitTimeoutUnlessInAllMode()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 20, 5);
            // Adding 495 to the destination's 5 makes 500 and fills it, so the put of 5 cannot be
            // done.
            World.Run("give Wood 495", "look " + a.Dst, "open", "store Wood 495", "close");
            World.Offer(a, 3);
            string waiting = World.Run("interact", "wait 5", "look " + a.Stone);
            Assert.Contains("Next (2/2): Store Wood x5\nTarget is full", waiting);
            World.Run("wait 8");
            // By wait 13 the ghost has given up on the put and taken another 5, so it now carries
            // 10.
            Assert.Equal("Wood:10", World.Zdo(a.Stone).GetString("fylgja_carry"));

            Area b = World.Fresh();
            World.ChestRoute(b, 20, 5, allModePut: true);
            World.Run("give Wood 495", "look " + b.Dst, "open", "store Wood 495", "close");
            World.Offer(b, 3);
            string movedOn = World.Run("interact", "wait 5", "look " + b.Stone);
            // With an All-mode put, the full target is passed over at once and the next step is
            // already the take again.
            Assert.Contains("Next (1/2): Take Wood x5\nTarget is full", movedOn);
        }

        [Fact]
        public void RunningStopsWhenTheOfferingIsGone()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 100, 5);
            Assert.Contains("[message] The fylgja needs an offering of honey", World.Run("interact"));
            Assert.False(World.Zdo(a.Stone).GetBool("fylgja_running"));
            World.Offer(a, 1);
            // One honey runs out within wait 12, after which the ghost is gone and the stone rests
            // with 0:00 left.
            string after = World.Run("interact", "wait 12", "look " + a.Stone);
            Assert.Contains("The fylgja rests\nTasks: 2\nOffering: 0:00", after);
            Assert.False(World.Zdo(a.Stone).GetBool("fylgja_running"));
            Assert.Empty(World.Near("Fylgja", StoneAt(a)));
        }

        [Fact]
        public void AnIdleLoopRestsUntilASourceChestHoldsItems()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 5, 5);
            World.Offer(a, 6);
            World.Run("interact", "wait 8");
            // The source was emptied during recording, so the loop finds nothing to take and
            // rests.
            Assert.True(World.Zdo(a.Stone).GetBool("fylgja_resting"));

            World.Run("give Wood 7", "look " + a.Src, "open", "store Wood 7", "close", "wait 24");
            Assert.Equal(0, World.Count("Wood", a.Src));
            // Adding 7 to the source wakes the loop: all 7 are moved, giving 5 + 7 = 12, and then
            // it rests again.
            Assert.Equal(12, World.Count("Wood", a.Dst));
            Assert.True(World.Zdo(a.Stone).GetBool("fylgja_resting"));
        }

        [Fact]
        public void SavedEmptyStepsRunAndOldOreStepsAskForARerecording()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            World.Run("spawn smelter " + a.At(-3) + " smelter" + a.X, "give CopperOre 2", "look smelter" + a.X, "useitem CopperOre", "useitem CopperOre");
            string at = a.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Hands the stone a program written directly in ProgramCodec's field layout: a move at
            // the stone, an O step with CopperOre, and an E step aimed at the smelter.
            World.Host.Find(a.Stone).GetComponent<FylgjaStone>().SendProgram(string.Join("\n",
                "M|" + at + "|0|0|" + at + "|0|0||0", "O|" + (a.X - 2) + "|0|0|" + (a.X - 3) + "|0|0|CopperOre|1", "E|" + (a.X - 2) + "|0|0|" + (a.X - 3) + "|0|0||0"));
            World.Offer(a, 3);
            string status = World.Run("look " + a.Stone, "interact", "wait 1.8", "look " + a.Stone, "wait 2");
            // The E step empties the 2 ore fed by hand as 2 Copper, while the O step shows the
            // rerecording message in the hover.
            Assert.Equal(2, World.Loose("Copper", new Vector3(a.X - 3f, 0f, 0f)));
            Assert.Contains("Old step, record the route again", status);
        }
    }
}
