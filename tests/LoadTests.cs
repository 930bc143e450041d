/*
 * Checks that loading logs the seasons hook status and the version, and that the Sailing card
 * lists each perk under its level. The card shows the hull patch button at level 40 and hides it
 * at 39.
 */
using BepInEx.Logging;
using DraravoProfessions;
using Example;
using Xunit;

namespace Tests
{
    public class LoadTests : InWorld
    {
        [Fact]
        public void LoadsWithSeasonsAndRegistersTheSailingCard()
        {
            // s_written holds whole log lines of the form "[Level: Source] text", so Contains on
            // the collection needs an exact line.
            Assert.Contains("[Info: AltaRio] Seasons found: icebreaker hooks on/on.", ManualLogSource.s_written);
            Assert.Contains("[Info: AltaRio] AltaRio 1.0.5 loaded.", ManualLogSource.s_written);
            // Level 40 is the lowest level at which the card offers the patch button.
            Level(Player.m_localPlayer, 40);
            string card = Window.Show(World.Sailing);
            Assert.Contains("== AltaRio 1.0.5 (Sailing 40) ==", card);
            Assert.Contains("30 Crew bonus: When you steer, +3% speed for each other player aboard, up to +15%.", card);
            Assert.Contains("35 Christening:", card);
            Assert.Contains("40 Hull patch: Repair the ship you're on, at sea, for Wood 10, Resin 5 (button below).", card);
            Assert.Contains("50 Storm rider: +15% sail speed", card);
            Assert.Contains("60 Icebreaker:", card);
            Assert.Contains("75 Sea chart:", card);
            Assert.Contains("100 Admiral: Ships you build have +25% health", card);
            Assert.Contains("[Patch the hull of this ship]", card);
            // Showing the card again at 39 drops the button, so the card reflects the level at
            // each Show.
            Level(Player.m_localPlayer, 39);
            Assert.DoesNotContain("[Patch the hull of this ship]", Window.Show(World.Sailing));
        }
    }
}
