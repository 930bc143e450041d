/*
 * Tests the ship perks tied to a builder or steerer: christening by shift-use on the rudder, map
 * pins for named ships, hull patching from the Sailing card, the sea chart's wider map reveal and
 * the admiral's extra health. Named builds a Karve, opens the naming prompt with shift-use and
 * submits a name. Give stocks materials, and Damaged knocks the hull below full health. Names are
 * read back from the ship's ZDO, and pins from the player's custom data under "vp_ships".
 */
using DraravoProfessions;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ShipTests : InWorld
    {
        private const string PatchButton = "Patch the hull of this ship";
        private static Player Local { get { return Player.m_localPlayer; } }

        private static Ship Named(string name, Vector3 position)
        {
            Ship ship = World.Build("Karve", position);
            // A true third argument is the shift-use that opens naming; false is plain use, which
            // steers.
            Assert.True(ship.m_shipControlls.Interact(Local, false, true));
            TextInput.instance.OnEnter(name);
            return ship;
        }

        private static void Give(int wood, int resin)
        {
            Local.GetInventory().AddItem("$item_wood", wood);
            Local.GetInventory().AddItem("$item_resin", resin);
        }

        private static WearNTear Damaged(Ship ship)
        {
            // A bare 300 blunt hit, with no direction, point or attacker, is enough to leave the
            // hull below full.
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 300f;
            ship.GetComponent<WearNTear>().Damage(hit);
            return ship.GetComponent<WearNTear>();
        }

        [Fact]
        public void BuilderNamesTheFreeShipWithShiftUse()
        {
            Level(Local, 35);
            Ship ship = World.Build("Karve", Vector3.zero);
            Assert.True(ship.m_shipControlls.Interact(Local, false, true));
            Assert.Equal("Name your ship", TextInput.instance.m_topic);
            // The prompt caps names at 32 characters, and the same cut shows up through SetText
            // below.
            Assert.Equal(32, TextInput.instance.m_charLimit);
            TextInput.instance.OnEnter("<Sea Wolf>");
            // The angle brackets of "<Sea Wolf>" are stripped before the name is stored in the
            // ZDO.
            Assert.Equal("Sea Wolf", ship.GetComponent<ZNetView>().GetZDO().GetString("vp_shipname"));
            Assert.Contains("This ship is now the Sea Wolf.", Api.s_messages);
            // Naming does not take the rudder: the user stays 0.
            Assert.Equal(0L, ship.m_shipControlls.GetUser());
        }

        [Fact]
        public void ChristeningRules_RefusedWhileSteeredOthersSteerNameCutAndRemoved()
        {
            Level(Local, 35);
            Ship ship = World.Build("Karve", Vector3.zero);
            Player bjorn = World.AddPlayer("Bjorn", 2L, new Vector3(1f, 0f, 0f));
            World.Run(0.25f);
            // The second player's shift-use ends with them as the rudder's user (id 2). Local
            // naming is then refused with a message, and no prompt is queued.
            Assert.True(ship.m_shipControlls.Interact(bjorn, false, true));
            Assert.Equal(2L, ship.m_shipControlls.GetUser());
            Assert.False(ship.m_shipControlls.Interact(Local, false, true));
            Assert.Contains("You can only name the ship while nobody is steering.", Api.s_messages);
            Assert.Null(TextInput.instance.m_queuedSign);
            // Once the second player lets go, plain use by the local player steers (user 1); the
            // next use releases the rudder before naming is tried again.
            ship.m_shipControlls.Interact(bjorn, false, false);
            Assert.True(ship.m_shipControlls.Interact(Local, false, false));
            Assert.Equal(1L, ship.m_shipControlls.GetUser());
            ship.m_shipControlls.Interact(Local, false, false);

            ship.m_shipControlls.Interact(Local, false, true);
            TextReceiver namer = TextInput.instance.m_queuedSign;
            // A 40-character name comes back cut to 32. An empty text clears the name and reports
            // the removal.
            namer.SetText(new string('x', 40));
            Assert.Equal(new string('x', 32), namer.GetText());
            namer.SetText("");
            Assert.Equal("", namer.GetText());
            Assert.Contains("Name removed.", Api.s_messages);
        }

        [Fact]
        public void RudderHoverShowsNameBuilderIcebreakerAndTheNamingKey()
        {
            Level(Local, 100);
            Ship ship = World.Build("VikingShip", Vector3.zero);
            ship.m_shipControlls.Interact(Local, false, true);
            TextInput.instance.OnEnter("Sea Wolf");
            // The hover order is: rudder, steer key, coloured name, builder line, Icebreaker line,
            // and the naming key last.
            Assert.Equal("Rudder\n[<color=yellow><b>E</b></color>] Steer\n<color=#ffd27a>Sea Wolf</color>\nBuilt by Ragna"
                + "\n<color=#9fd8ff>Icebreaker</color>\n[<color=yellow><b>Shift + E</b></color>] Name ship", ship.m_shipControlls.GetHoverText());
        }

        [Fact]
        public void NamedShipHasAMapPinThatFollowsIt()
        {
            Level(Local, 35);
            Ship ship = Named("Sea Wolf", new Vector3(100f, 0f, 200f));
            // Six seconds of world time lets the pin update run. After the ship moves, a second
            // run moves the single pin rather than adding one.
            World.Run(6f);
            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
            Assert.Equal("Sea Wolf", pin.m_name);
            Assert.Equal(new Vector3(100f, 0f, 200f), pin.m_pos);
            ship.transform.position = new Vector3(300f, 0f, 200f);
            World.Run(6f);
            Assert.Equal(new Vector3(300f, 0f, 200f), Assert.Single(Minimap.instance.m_pins).m_pos);
            // The stored entry ends with "=name|x|z", here 300 and 200.
            Assert.EndsWith("=Sea Wolf|300|200", Local.m_customData["vp_ships"]);
        }

        [Fact]
        public void PinRules_SeparatorsLeftOutOfTheNameAndRemovedNameDropsThePin()
        {
            Level(Local, 35);
            Ship ship = Named("Sea|Wolf;=", Vector3.zero);
            World.Run(6f);
            // '|', ';' and '=' are left out of the pinned name, since the stored pin string uses
            // them as separators.
            Assert.Equal("SeaWolf", Assert.Single(Minimap.instance.m_pins).m_name);
            ship.m_shipControlls.Interact(Local, false, true);
            // Entering an empty name clears it. After the update both the pin and the stored
            // string are gone, the latter as an empty string.
            TextInput.instance.OnEnter("");
            World.Run(6f);
            Assert.Empty(Minimap.instance.m_pins);
            Assert.Equal("", Local.m_customData["vp_ships"]);
        }

        [Fact]
        public void HullPatchRepairsTheShipAndThenTakesTheMaterials()
        {
            Level(Local, 40);
            Local.transform.position = new Vector3(0f, 0f, 1f);
            WearNTear hull = Damaged(World.Build("Karve", Vector3.zero));
            // Two more wood than needed shows that only the price is taken: 12 - 10 leaves 2, and
            // 5 - 5 leaves 0.
            Give(12, 5);
            World.Run(0.25f);
            // The hull is back at full and the materials are gone, so the repair goes ahead and
            // the materials are then taken.
            Assert.Equal("Hull patched.", Window.Press(World.Sailing, PatchButton));
            Assert.Equal(1f, hull.GetHealthPercentage());
            Assert.Equal(2, Local.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, Local.GetInventory().CountItems("$item_resin"));
        }

        [Fact]
        public void HullPatchRules_ShipBesideMaterialsSoundHullNoShipAndLevel()
        {
            Level(Local, 40);
            // With no ship built yet, pressing the button only returns the message.
            Assert.Equal("Stand on (or next to) the ship you want to patch.", Window.Press(World.Sailing, PatchButton));
            // Standing 15 m from the Karve's centre still counts as next to it.
            Local.transform.position = new Vector3(0f, 0f, 15f);
            Ship ship = World.Build("Karve", Vector3.zero);
            Give(10, 4);
            World.Run(0.25f);
            Assert.Equal("The hull is already sound.", Window.Press(World.Sailing, PatchButton));
            WearNTear hull = Damaged(ship);
            // One resin short: nothing is taken and the hull stays damaged.
            Assert.Equal("You need Wood 10, Resin 5 to patch the hull.", Window.Press(World.Sailing, PatchButton));
            Assert.Equal(10, Local.GetInventory().CountItems("$item_wood"));
            Assert.True(hull.GetHealthPercentage() < 1f);
            Give(0, 1);
            Assert.Equal("Hull patched.", Window.Press(World.Sailing, PatchButton));
            Level(Local, 39);
            // Below level 40, Press returns null because the card has no such button.
            Assert.Null(Window.Press(World.Sailing, PatchButton));
        }

        [Fact]
        public void SeaChartRevealsTwiceTheRadiusForThoseAboard()
        {
            // The second player steers while the local player stands 2 m off the centre, aboard.
            // The local map shows the reveal, which follows the steerer's level.
            Ship ship = World.Build("VikingShip", new Vector3(5000f, 0f, 0f));
            Player bjorn = World.AddPlayer("Bjorn", 2L, new Vector3(5001f, 0f, 0f));
            Local.transform.position = new Vector3(5000f, 0f, 2f);
            World.Run(0.25f);
            ship.m_shipControlls.Interact(bjorn, false, false);
            Level(bjorn, 74);
            World.Run(2f);
            // At 74, 100 m ahead is explored but 150 m is not. At 75, 150 m is explored but 250 m
            // is not, consistent with a doubled radius.
            Assert.True(Minimap.instance.IsExplored(new Vector3(5000f, 0f, 100f)));
            Assert.False(Minimap.instance.IsExplored(new Vector3(5000f, 0f, 150f)));
            Level(bjorn, 75);
            World.Run(2f);
            Assert.True(Minimap.instance.IsExplored(new Vector3(5000f, 0f, 150f)));
            Assert.False(Minimap.instance.IsExplored(new Vector3(5000f, 0f, 250f)));
        }

        [Fact]
        public void AdmiralShipsHaveAQuarterMoreHealthAfterReloadToo()
        {
            Level(Local, 100);
            Ship ship = World.Build("Karve", Vector3.zero);
            // 1250 is the Karve's plain 1000, shown at level 99 below, times 1.25.
            Assert.Equal(1250f, ship.GetComponent<WearNTear>().m_health);
            Assert.Contains("\nBuilt by Ragna", ship.m_shipControlls.GetHoverText());
            Ship reloaded = World.Reload(ship);
            // The bonus health survives World.Reload, and the ship still reports full health.
            Assert.Equal(1250f, reloaded.GetComponent<WearNTear>().m_health);
            Assert.Equal(1f, reloaded.GetComponent<WearNTear>().GetHealthPercentage());
            Level(Local, 99);
            // At level 99 the ship gets plain health and no builder line.
            Ship plain = World.Build("Karve", new Vector3(100f, 0f, 0f));
            Assert.Equal(1000f, plain.GetComponent<WearNTear>().m_health);
            Assert.DoesNotContain("Built by", plain.m_shipControlls.GetHoverText());
        }
    }
}
