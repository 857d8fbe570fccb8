/*
 * Checks how recording turns what the player does near a stone into a stored program, and how
 * programs, costs and carries are encoded as text. Recording starts with "interact alt" at the
 * stone and ends with "interact" there. The result is read back from the stone's ZDO string
 * fylgja_program, either whole through ProgramCodec.Decode or as its action steps through
 * World.Actions, which are compared as "Kind Prefab Amount" text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Fylgja.Tests
{
    /// <summary>Job 5: recording a route, and the rules that turn what the player does into steps.</summary>
    public class RecordTests
    {
        [Fact]
        public void RecordingAChestToChestRouteBindsItToTheStone()
        {
            Area a = World.Fresh();
            // ChestRoute returns every message of the recording; Tasks: 2 counts only the take and
            // the put, not the move steps.
            string said = World.ChestRoute(a, 10, 5);
            Assert.Contains("[message] Your fylgja watches. Do the work, then return to the stone.", said);
            Assert.Contains("[message] Route bound. Tasks: 2", said);
            List<Step> program = ProgramCodec.Decode(World.Zdo(a.Stone).GetString("fylgja_program"));
            // The program walks out from the stone and back: at least six Move steps, and the
            // first and last step stand on the same point.
            Assert.True(program.Count(s => s.Kind == StepKind.Move) >= 6);
            Assert.Equal(program[0].Stand, program[program.Count - 1].Stand);
            List<Step> actions = World.Actions(a.Stone);
            Assert.Equal(new[] { "Take Wood 5", "Put Wood 5" }, actions.Select(s => s.Kind + " " + s.Prefab + " " + s.Amount));
            Assert.Equal(World.Host.Find(a.Src).transform.position, actions[0].Target);
            Assert.Equal(World.Host.Find(a.Dst).transform.position, actions[1].Target);
        }

        [Fact]
        public void RepeatedActionsMergeAndAllModeTakesOrFillsEverything()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            World.Run("spawn piece_chest_wood " + a.At(2) + " " + a.Src, "spawn piece_chest_wood " + a.At(-2) + " " + a.Dst,
                "give Wood 20", "look " + a.Src, "open", "store Wood 20", "close", "look " + a.Stone, "interact alt");
            // Two takes of 4 and 6 from the same chest become one Take Wood 10; Z is pressed
            // before the put and again after it, so only the put is recorded in All mode.
            string said = World.Run("look " + a.Src, "open", "take Wood 4", "close", "open", "take Wood 6", "close",
                "key Z", "look " + a.Stone, "look " + a.Dst, "open", "store Wood 10", "close", "key Z", "look " + a.Stone, "interact");
            Assert.Contains("[message] All mode on: the fylgja takes everything and fills until full", said);
            Assert.Contains("All mode: on [Z]", said);
            Assert.Contains("[message] All mode off: the fylgja moves exact amounts", said);
            // The All-mode put is stored with Amount -1 rather than the 10 actually moved.
            Assert.Equal(new[] { "Take Wood 10", "Put Wood -1" }, World.Actions(a.Stone).Select(s => s.Kind + " " + s.Prefab + " " + s.Amount));
        }

        [Fact]
        public void PutsAreRecordedBeforeTakes()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            // Within one chest visit the take happens before the store, yet the recorded order
            // puts the store first.
            World.Run("spawn piece_chest_wood " + a.At(2) + " " + a.Src, "give Wood 5", "look " + a.Src, "open", "store Wood 5", "close",
                "give Stone 3", "look " + a.Stone, "interact alt", "look " + a.Src, "open", "take Wood 5", "store Stone 3", "close",
                "look " + a.Stone, "interact");
            Assert.Equal(new[] { "Put Stone 3", "Take Wood 5" }, World.Actions(a.Stone).Select(s => s.Kind + " " + s.Prefab + " " + s.Amount));
        }

        [Fact]
        public void AHarvestFieldGrowsWithNearbyPicksAndSplitsWhenTooLarge()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            // c1 and c2 lie 2 apart and fall into one field; c3 is 33 away along z and gets a
            // Harvest step of its own.
            World.Run("spawn Pickable_Carrot " + a.At(2) + " c1", "spawn Pickable_Carrot " + a.At(4) + " c2",
                "spawn Pickable_Carrot " + a.At(2, 33) + " c3", "look " + a.Stone, "interact alt",
                "look c1", "interact", "look c2", "interact", "look c3", "interact", "look " + a.Stone, "interact");
            List<Step> actions = World.Actions(a.Stone);
            Assert.Equal(new[] { "Harvest Pickable_Carrot 18", "Harvest Pickable_Carrot 15" },
                actions.Select(s => s.Kind + " " + s.Prefab + " " + s.Amount));
            Assert.Equal(new Vector3(a.X + 2.25f, 0f, 0f), actions[0].Target);
            Assert.Equal(new Vector3(a.X + 2f, 0f, 33f), actions[1].Target);
        }

        [Fact]
        public void PickupsMergeNearbyStacksAndSkipOneOffsAndTheHarvestYield()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            // Wood and Stone lie one apart and merge into one Gather step; the single Hammer is
            // still picked up, leaving a count of 1, but is not recorded, and the Carrot picked up
            // after harvesting c1 adds no Gather.
            World.Run("drop Wood 2 " + a.At(-10), "drop Stone 2 " + a.At(-11), "drop Hammer 1 " + a.At(-12),
                "spawn Pickable_Carrot " + a.At(10) + " c1", "look " + a.Stone, "interact alt",
                "pickup Wood", "pickup Stone", "pickup Hammer", "look c1", "interact", "pickup Carrot", "look " + a.Stone, "interact");
            Assert.Equal(1, World.Count("Hammer"));
            Assert.Equal(new[] { "Gather Wood;Stone", "Harvest Pickable_Carrot" }, World.Actions(a.Stone).Select(s => s.Kind + " " + s.Prefab));
        }

        [Fact]
        public void RecordingIsCancelledBusyEmptyTooFarOrTooLong()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            World.BuildStone(a, a.Dst, 6);
            string said = World.Run("look " + a.Stone, "interact alt", "look " + a.Dst, "interact alt", "look " + a.Stone, "interact alt");
            Assert.Contains("[message] Your fylgja already watches you at another stone", said);
            Assert.Contains("[message] The route fades", said);
            // A recording with no actions is refused and leaves the stored program empty.
            Assert.Contains("[message] Nothing was done. Move items between chests, smelters or the ground.", World.Run("interact alt", "interact"));
            Assert.Equal("", World.Zdo(a.Stone).GetString("fylgja_program"));

            // The too-far warning is printed only once during this walk, and the walk ends the
            // recording as too long.
            said = World.Run("interact alt", "walk " + a.At(31), "walk " + a.At(31, 40), "walk " + a.At(0, 40));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(said, "Too far from the stone. The fylgja may not follow here."));
            Assert.Contains("[message] The route is too long and fades", said);
            Assert.False(Recorder.Recording);
        }

        [Fact]
        public void ProgramsSurviveEncodingAndMalformedLinesAreSkipped()
        {
            var steps = new List<Step>
            {
                new Step { Kind = StepKind.Take, Stand = new Vector3(1.5f, 0f, -2.125f), Target = new Vector3(3f, 0.25f, 4f), Prefab = "Wood", Amount = -1 },
                new Step { Kind = StepKind.Harvest, Stand = Vector3.zero, Target = Vector3.one, Prefab = "Pickable_Carrot;Pickable_Turnip", Amount = 18 },
            };
            List<Step> back = ProgramCodec.Decode(ProgramCodec.Encode(steps));
            Assert.Equal(steps.Select(s => (s.Kind, s.Stand, s.Target, s.Prefab, s.Amount)), back.Select(s => (s.Kind, s.Stand, s.Target, s.Prefab, s.Amount)));

            // Lines with an unknown or two-letter kind, a missing field or a non-numeric
            // coordinate are dropped, as is the empty line; a non-numeric amount keeps the step
            // with Amount 0.
            back = ProgramCodec.Decode("X|1|2|3|4|5|6|Wood|1\nT|1|2|3|4|5|6|Wood\nT|a|2|3|4|5|6|Wood|1\nTT|1|2|3|4|5|6|Wood|1\n" +
                                       "P|1|2|3|4|5|6|Wood|bad\n\nG|0|0|0|0|0|0|Wood;Stone|0");
            Assert.Equal(new[] { "Put Wood 0", "Gather Wood;Stone 0" }, back.Select(s => s.Kind + " " + s.Prefab + " " + s.Amount));
        }

        [Fact]
        public void CostsAndCarriesParseNamePairs()
        {
            // Only Wood:5 survives: a name without a count, a count of zero, a non-numeric or
            // negative count and a pair with two colons are all dropped.
            Assert.Equal(new[] { new KeyValuePair<string, int>("Wood", 5) }, CostParser.Parse("Wood:5, Stone, Iron:0, Copper:x, a:1:2, Tin:-3"));
            Assert.Empty(CostParser.Parse("  "));
            // Duplicate names add up (Wood 5 + 3 = 8) and a zero count is left out.
            Dictionary<string, int> carry = ProgramCodec.DecodeCarry("Wood:5,Wood:3,Honey:2,Stone:0");
            Assert.Equal(new Dictionary<string, int> { { "Wood", 8 }, { "Honey", 2 } }, carry);
            // Encoding skips zero entries too, so the Stone added with 0 does not appear in the
            // output.
            carry["Stone"] = 0;
            Assert.Equal("Wood:8,Honey:2", ProgramCodec.EncodeCarry(carry));
        }
    }
}
