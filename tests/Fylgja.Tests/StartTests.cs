/*
 * Checks plugin start-up and the building of the stone. The first test covers the log lines
 * printed at load, the piece registered through Jotunn's PieceManager on the Hammer's Misc tab,
 * and the ghost template that GhostVisual keeps in a private static field. The second test builds
 * the stone first with too little Wood and then with enough, and inspects the components of the
 * resulting object.
 */
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Fylgja.Tests
{
    /// <summary>Jobs 1 and 2: the plugin loads and registers the stone, and the stone is built.</summary>
    public class StartTests
    {
        [Fact]
        public void LoadRegistersTheStoneAndBuildsTheGhostTemplate()
        {
            Assert.Contains("[Info   :Fylgja] Fylgja 0.3.0 loaded", World.StartOutput);
            Assert.Contains("Fylgja stone registered on the hammer (Misc tab)", World.StartOutput);
            var config = PieceManager.Instance.GetPiece("FylgjaStone").Config;
            Assert.Equal(("Hammer", "Misc"), (config.PieceTable, config.Category));

            // Read by reflection under the field name s_template, so renaming that field breaks
            // this test.
            var template = (GameObject)typeof(GhostVisual).GetField("s_template", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("FylgjaGhostTemplate", template.name);
            Assert.Null(template.GetComponent<ZNetView>());
            Assert.Null(template.GetComponent<Character>());
            Assert.Empty(template.GetComponentsInChildren<Collider>(true));
            Assert.Empty(template.GetComponentsInChildren<Rigidbody>(true));
            Assert.Single(template.GetComponentsInChildren<Animator>(true));
        }

        [Fact]
        public void BuildingTheStoneTakesItsConfiguredCost()
        {
            Area a = World.Fresh();
            // Four Wood is one short of the five the piece costs, so nothing is built, the look
            // finds no object and the Wood stays at 4.
            string refused = World.Run("give Wood 4", "build FylgjaStone " + a.At(0) + " " + a.Stone, "look " + a.Stone);
            Assert.Contains("[message] Missing requirements: 5 Wood", refused);
            Assert.Contains("! No object named " + a.Stone, refused);
            Assert.Equal(4, World.Count("Wood"));

            World.BuildStone(a);
            // BuildStone leaves the player's 4 Wood untouched.
            Assert.Equal(4, World.Count("Wood"));
            GameObject stone = World.Host.Find(a.Stone);
            Assert.NotNull(stone.GetComponent<FylgjaStone>());
            Assert.NotNull(stone.GetComponent<ZNetView>());
            Assert.Null(stone.GetComponent<PrivateArea>());
            Assert.Null(stone.GetComponent<CircleProjector>());
            Piece piece = stone.GetComponent<Piece>();
            Assert.Equal(new[] { "Wood:5" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Transform glow = stone.transform.GetChild(0);
            Assert.Equal("FylgjaGlow", glow.name);
            // The glow child exists from the start but is inactive on a freshly built stone.
            Assert.False(glow.gameObject.activeSelf);
        }
    }
}
