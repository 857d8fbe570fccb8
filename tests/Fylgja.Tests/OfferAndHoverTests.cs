/*
 * Drives the mod through World.Run command scripts and checks the printed text and the state left
 * behind, here for honey offerings at a Fylgja stone and for what looking at the stone shows. Each
 * test takes a fresh Area from World.Fresh, builds a stone or records a chest route there, then
 * asserts on message lines, hover text, item counts and listed objects. Because the commands are
 * the only interface, changed message wording or hover layout fails these tests.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Fylgja.Tests
{
    /// <summary>Jobs 3 and 4: offering honey, and what looking at the stone shows.</summary>
    public class OfferAndHoverTests
    {
        [Fact]
        public void OfferingHoneyAddsTimeToTheStone()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            // One honey leaves 4 of the 5 given and raises the display from 0:00 to 0:10; the
            // final interact is refused because no route has been recorded yet.
            string said = World.Run("give Honey 5", "look " + a.Stone, "useitem Honey", "look " + a.Stone, "interact");
            Assert.Contains("[message] The offering is accepted", said);
            Assert.Contains("Offering: 0:10", said);
            Assert.Equal(4, World.Count("Honey"));
            Assert.Contains("[message] Show the fylgja a route first", said);
        }

        [Fact]
        public void OfferingStopsAtTheCapAndRefusesOtherItems()
        {
            Area a = World.Fresh();
            World.BuildStone(a);
            World.Offer(a, 6);
            // Six offerings already fill the stone, so the seventh honey is refused and stays in
            // the inventory, and Wood is refused as no offering at all.
            string said = World.Run("give Honey 1", "useitem Honey", "give Wood 1", "useitem Wood", "look " + a.Stone);
            Assert.Contains("[message] The stone holds all the honey it can", said);
            Assert.Contains("Offering: 1:00", said);
            Assert.Equal(1, World.Count("Honey"));
            Assert.Contains("[message] That can't be used here", said);
            Assert.Equal(1, World.Count("Wood"));
        }

        [Fact]
        public void LookingAtTheStoneShowsItsStateAndRoute()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 10, 5);
            string english = World.Run("look " + a.Stone);
            Assert.Contains("Fylgja Stone\nThe fylgja rests\nTasks: 2\nOffering: 0:00\n[E] Awaken the fylgja\n" +
                            "[Left Shift + E] Show a new route\nOffer honey to sustain it", english);
            // Switches back to English so the later Run output in these tests reads English again.
            string german = World.Run("language German", "look " + a.Stone, "language English");
            Assert.Contains("Fylgja-Stein\nDie Fylgja ruht\nAufgaben: 2\nOpfergabe: 0:00", german);

            // Looking at the stone draws its route as a line plus two markers, as many as its two
            // tasks; once the player looks away and 8.5 passes, the drawing is gone.
            string shown = World.Run("list");
            Assert.Matches("FylgjaRoute .*, a line through \\d+ points", shown);
            Assert.Equal(2, Regex.Matches(shown, "FylgjaRouteMarker").Count);
            Assert.DoesNotContain("FylgjaRoute", World.Run("look", "wait 8.5", "list"));
        }

        [Fact]
        public void HoverNamesTheNextStepWhileRunningAndRestsWhenIdle()
        {
            Area a = World.Fresh();
            World.ChestRoute(a, 10, 5);
            World.Offer(a, 3);
            string running = World.Run("interact", "look " + a.Stone);
            Assert.Contains("The fylgja walks", running);
            Assert.Contains("Next (1/2): Take Wood x5", running);
            Assert.Contains("[E] Release the fylgja", running);
            Assert.Contains("Resting at the stone until there is work", World.Run("wait 12", "look " + a.Stone));
        }
    }
}
