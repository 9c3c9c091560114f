/*
 * Builds each station on a new GameObject, fills the player's store by picking items up off the
 * ground, then calls the station's handlers directly as the game would. Results are read from
 * three places: the station's ZDO for fuel, queue and slot contents, the store and bag counts
 * keyed by $-token item names, and the last message shown to the player. Stash has to run before a
 * handler call, since the handlers draw from the store when the bag has none of the item.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 20–23: smelter, cooking station, fermenter and fireplace using the store, called
    /// as the game calls them when the player uses a station or one of its switches.</summary>
    public class StationTests : HostTest
    {
        /// <summary>
        /// Fuel and conversion fields hold ItemDrop references, so each name is looked up in
        /// ObjectDB and its ItemDrop taken.
        /// </summary>
        private static ItemDrop Prefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        /// <summary>A station as the world holds it: set up while inactive, then woken.</summary>
        private static T Station<T>(System.Action<T> setup) where T : MonoBehaviour
        {
            // Unity runs Awake only once an object is active, so the station is added while
            // inactive; setup can then fill fuel items and conversion lists before Awake sees
            // them.
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            var station = go.AddComponent<T>();
            setup(station);
            go.SetActive(true);
            return station;
        }

        /// <summary>
        /// Assertions read fuel, queue and slot contents from the networked ZDO rather than from
        /// component fields.
        /// </summary>
        private static ZDO Zdo(MonoBehaviour station) => station.GetComponent<ZNetView>().GetZDO();

        /// <summary>Items the player picks up off the ground (they go into the store); the item lies
        /// beyond auto pickup's reach, so only this pickup takes it before it is gone.</summary>
        private void Stash(string prefab, int stack)
        {
            Assert.True(Player.Pickup(SpawnGroundItem(prefab, stack, Player.transform.position + Vector3.forward * 50f).gameObject));
            Frames();
        }

        /// <summary>
        /// Returns null when nothing was shown, so an equality check against a message fails
        /// instead of throwing.
        /// </summary>
        private string LastMessage => Player.Messages.LastOrDefault();

        /// <summary>
        /// Errors are found by their "[Error" prefix in the captured log.
        /// </summary>
        private void AssertNoErrors() => Assert.DoesNotContain(Log, l => l.StartsWith("[Error"));

        /// <summary>
        /// Both limits are 2, so two adds reach "full"; only CopperOre has a conversion, so
        /// anything else is refused as unusable.
        /// </summary>
        private static Smelter Smelter() => Station<Smelter>(s =>
        {
            s.m_fuelItem = Prefab("Coal");
            s.m_maxFuel = 2;
            s.m_maxOre = 2;
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Prefab("CopperOre"), m_to = Prefab("Copper") });
        });

        /// <summary>A station with food and fuel switches (none: a plain station used by interact).</summary>
        private static CookingStation Cooker(bool switches = true) => Station<CookingStation>(s =>
        {
            // Without switches the station is driven through Interact, which picks the item
            // itself.
            if (switches)
            {
                s.m_addFoodSwitch = new GameObject("food").AddComponent<Switch>();
                s.m_addFuelSwitch = new GameObject("fuel").AddComponent<Switch>();
            }
            s.m_fuelItem = Prefab("Wood");
            // Two accepted inputs, in this order, so the offered list and the priority choice have
            // more than one candidate.
            s.m_conversion.Add(new CookingStation.ItemConversion { m_from = Prefab("RawMeat"), m_to = Prefab("CookedMeat") });
            s.m_conversion.Add(new CookingStation.ItemConversion { m_from = Prefab("Raspberry"), m_to = Prefab("CookedMeat") });
        });

        private static Fermenter Fermenter() => Station<Fermenter>(s =>
            s.m_conversion.Add(new Fermenter.ItemConversion { m_from = Prefab("MeadBaseTasty"), m_to = Prefab("MeadTasty") }));

        /// <summary>
        /// Fuel caps at 2 and one firework throw costs 2 items, which is more than either the bag
        /// or the store holds alone in the fireworks test.
        /// </summary>
        private static Fireplace Fire() => Station<Fireplace>(s =>
        {
            s.m_fuelItem = Prefab("Wood");
            s.m_maxFuel = 2f;
            s.m_fireworkItemList = new[] { new Fireplace.FireworkItem { m_fireworkItem = Prefab("Fireworks"), m_fireworkItemCount = 2 } };
        });

        [Fact]
        public void SmelterTakesFuelAndOreFromTheStore()
        {
            var smelter = Smelter();
            Stash("Coal", 3);
            Stash("CopperOre", 5);

            // A null item lets the smelter choose: it takes coal from the store, so fuel goes 0 to
            // 1 and stored coal 3 to 2.
            Assert.True(smelter.OnAddFuel(null, Player, null));
            Assert.Equal(1f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(2, Stored("$item_coal"));

            // The given ore is not in the bag, so it comes out of the store; the following null
            // call picks ore again, queueing 2 and leaving 5 - 2 = 3 stored.
            Assert.True(smelter.OnAddOre(null, Player, NewItem("CopperOre", 1)));
            Assert.True(smelter.OnAddOre(null, Player, null));
            Assert.Equal(2, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal("CopperOre", Zdo(smelter).GetString("item1"));
            Assert.Equal(3, Stored("$item_copperore"));
            AssertNoErrors();
        }

        [Fact]
        public void SmelterPaysFromTheBagFirstAndRefusesWithItsMessages()
        {
            var smelter = Smelter();
            // With nothing in bag or store the fuel message names the fuel item; a wrong item gets
            // the generic refusal.
            Assert.False(smelter.OnAddFuel(null, Player, null));
            Assert.Equal("$msg_donthaveany $item_coal", LastMessage);
            Assert.False(smelter.OnAddFuel(null, Player, NewItem("Wood", 1)));
            Assert.Equal("$msg_wrongitem", LastMessage);

            Stash("Coal", 3);
            // One coal in the bag and 3 stored: the first add empties the bag and leaves the store
            // at 3, the second takes from the store (2 left), the third finds fuel at 2 and is
            // refused.
            Player.GetInventory().AddItem(NewItem("Coal", 1));
            Assert.True(smelter.OnAddFuel(null, Player, null));
            Assert.Equal(0, InBag("$item_coal"));
            Assert.Equal(3, Stored("$item_coal"));
            Assert.True(smelter.OnAddFuel(null, Player, null));
            Assert.False(smelter.OnAddFuel(null, Player, null));
            Assert.Equal("$msg_itsfull", LastMessage);
            Assert.Equal(2f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(2, Stored("$item_coal"));

            Stash("Stone", 1);
            // Stone is stored but has no conversion, so it is refused before anything is taken.
            Assert.False(smelter.OnAddOre(null, Player, NewItem("Stone", 1)));
            Assert.Equal("$msg_wontwork", LastMessage);
            Stash("CopperOre", 5);
            smelter.OnAddOre(null, Player, null);
            smelter.OnAddOre(null, Player, null);
            // Two null adds fill the ore queue to 2, so a third is refused and the store keeps 5 -
            // 2 = 3.
            Assert.False(smelter.OnAddOre(null, Player, NewItem("CopperOre", 1)));
            Assert.Equal("$msg_itsfull", LastMessage);
            Assert.Equal(2, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal(3, Stored("$item_copperore"));
        }

        [Fact]
        public void CookingStationCooksFromTheStoreAndTakesFinishedFoodIntoIt()
        {
            var cooker = Cooker();
            Stash("RawMeat", 2);
            Stash("Raspberry", 2);
            Stash("Wood", 2);
            var offered = new List<string>();
            // Offers follow the conversion list order, limited to items the store holds.
            cooker.TryGetItems(Player, cooker.m_addFoodSwitch, offered);
            Assert.Equal(new[] { "$item_meat_raw", "$item_raspberries" }, offered);
            Assert.True(cooker.CanUseItems(Player, cooker.m_addFoodSwitch, true));
            Assert.True(cooker.CanUseItems(Player, cooker.m_addFuelSwitch, true));

            // The priority picks raspberries even though meat comes first in the conversion list;
            // one is taken (2 to 1) and the cooking skill rises by 0.4.
            ResourceUI.PrioritizedItemForCooking = "$item_raspberries";
            Assert.True(cooker.OnAddFoodSwitch(cooker.m_addFoodSwitch, Player, null));
            Assert.Equal("Raspberry", Zdo(cooker).GetString("slot0"));
            Assert.Equal(1, Stored("$item_raspberries"));
            Assert.Equal(0.4f, Player.SkillRaises[Skills.SkillType.Cooking]);

            // The fuel switch takes wood from the store: fuel 0 to 1, stored wood 2 to 1.
            Assert.True(cooker.OnAddFuelSwitch(cooker.m_addFuelSwitch, Player, null));
            Assert.Equal(1f, Zdo(cooker).GetFloat(ZDOVars.s_fuel));
            Assert.Equal(1, Stored("$item_wood"));

            // Marking slot0 as cooked makes the next food switch use remove the done item; it goes
            // into the store with a pickup message, and nothing is dropped in the world.
            Zdo(cooker).Set("slot0", "CookedMeat");
            Assert.True(cooker.OnAddFoodSwitch(cooker.m_addFoodSwitch, Player, null));
            Assert.Equal("", Zdo(cooker).GetString("slot0"));
            Assert.Equal(1, Stored("$item_meat_cooked"));
            Assert.Equal("Picked up: $item_meat_cooked x1", LastMessage);
            Assert.Empty(Object.FindObjectsOfType<ItemDrop>());

            // Another client takes the next one: this store stays as it was, and the food lands at
            // that client's feet.
            Zdo(cooker).Set("slot1", "CookedMeat");
            // The RPC comes from sender 2, not this player, so the store is unchanged and the food
            // spawns at the position passed in.
            cooker.GetComponent<ZNetView>().InvokeRPCFrom(2L, "RPC_RemoveDoneItem", new Vector3(40f, 0f, 0f), 1);
            Assert.Equal(1, Stored("$item_meat_cooked"));
            Assert.Equal(new Vector3(40f, 0f, 0f), Object.FindObjectsOfType<ItemDrop>().Single().transform.position);
            AssertNoErrors();
        }

        [Fact]
        public void CookingStationPicksAnAcceptedItemAndRefusesWithoutFireOrRoom()
        {
            var plain = Cooker(switches: false);
            Stash("Stone", 1);
            Stash("RawMeat", 5);
            // Stone is stored but not accepted, so the station replaces the priority with an
            // accepted stored item before checking fire.
            ResourceUI.PrioritizedItemForCooking = "$item_stone";

            // The fire check refuses after the priority is replaced, and nothing has been taken:
            // meat stays at 5.
            plain.m_fireLit = false;
            Assert.False(plain.Interact(Player, false, false));
            Assert.Equal("$msg_needfire", LastMessage);
            Assert.Equal("$item_meat_raw", ResourceUI.PrioritizedItemForCooking);
            Assert.Equal(5, Stored("$item_meat_raw"));

            plain.m_fireLit = true;
            // Three uses fill slots 0 to 2; the fourth finds no room, leaving 5 - 3 = 2 stored,
            // and CanUseItems then reports false.
            for (int i = 0; i < 3; i++) Assert.True(plain.Interact(Player, false, false));
            Assert.Equal("RawMeat", Zdo(plain).GetString("slot2"));
            Assert.False(plain.Interact(Player, false, false));
            Assert.Equal("$msg_nocookroom", LastMessage);
            Assert.Equal(2, Stored("$item_meat_raw"));
            Assert.False(plain.CanUseItems(Player, null, false));
        }

        [Fact]
        public void PrioritizeKeyOverABagItemChecksFireAndRoomThenLeavesItToTheGame()
        {
            var cooker = Cooker();
            cooker.m_fireLit = false;
            // One raw meat in the bag and 3 stored; the cursor sits on bag cell (0,0), where the
            // bag item is, while R is held.
            Stash("RawMeat", 3);
            Player.GetInventory().AddItem(NewItem("RawMeat", 1));
            InventoryGui.instance.Show(null);
            Frames();
            PointAt(Center(InventoryGui.instance.m_playerGrid.transform.Find("Element (0,0)").gameObject));
            Input.SetKey(KeyCode.R, true);
            Frames();

            // Fire is checked first; once lit, the bag item is used (bag 1 to 0) and the store
            // keeps all 3.
            Assert.False(cooker.OnInteract(Player));
            Assert.Equal("$msg_needfire", LastMessage);
            cooker.m_fireLit = true;
            Assert.True(cooker.OnInteract(Player));
            Input.SetKey(KeyCode.R, false);
            Assert.Equal("RawMeat", Zdo(cooker).GetString("slot0"));
            Assert.Equal(0, InBag("$item_meat_raw"));
            Assert.Equal(3, Stored("$item_meat_raw"));
        }

        [Fact]
        public void FermenterLoadsFromTheStoreWhenTheBagHasNone()
        {
            var fermenter = Fermenter();
            Stash("MeadBaseTasty", 2);
            // The bag is empty, so Interact loads from the store (2 to 1).
            Assert.True(fermenter.Interact(Player, false, false));
            Assert.Equal("MeadBaseTasty", Zdo(fermenter).GetString(ZDOVars.s_content));
            Assert.Equal(1, Stored("$item_mead_base_tasty"));

            var other = Fermenter();
            // A second fermenter given an item not in the bag takes it from the store, emptying it
            // to 0.
            Assert.True(other.UseItem(Player, NewItem("MeadBaseTasty", 1)));
            Assert.Equal("MeadBaseTasty", Zdo(other).GetString(ZDOVars.s_content));
            Assert.Equal(0, Stored("$item_mead_base_tasty"));
            AssertNoErrors();
        }

        [Fact]
        public void FermenterRefusesWithoutRoofWhenExposedOrInADeniedWard()
        {
            var fermenter = Fermenter();
            Stash("MeadBaseTasty", 2);
            // Roof is checked before exposure; each refusal leaves the store untouched.
            fermenter.m_roofOverhead = false;
            Assert.False(fermenter.Interact(Player, false, false));
            Assert.Equal("$piece_fermenter_needroof", LastMessage);
            fermenter.m_roofOverhead = true;
            fermenter.m_openToSky = true;
            Assert.False(fermenter.Interact(Player, false, false));
            Assert.Equal("$piece_fermenter_exposed", LastMessage);
            fermenter.m_openToSky = false;

            // With access denied by a ward, Interact still returns true but only shows the
            // private-zone message; UseItem returns false, the content stays empty and the store
            // keeps 2.
            new GameObject("ward").AddComponent<PrivateArea>().m_accessDenied = true;
            Assert.True(fermenter.Interact(Player, false, false));
            Assert.Equal("$msg_privatezone", LastMessage);
            Assert.False(fermenter.UseItem(Player, NewItem("MeadBaseTasty", 1)));
            Assert.Equal("", Zdo(fermenter).GetString(ZDOVars.s_content));
            Assert.Equal(2, Stored("$item_mead_base_tasty"));
        }

        [Fact]
        public void FireplaceTakesFuelFromTheStoreUntilFull()
        {
            var fire = Fire();
            Stash("Wood", 3);
            var offered = new List<string>();
            // Only wood is offered, the fireplace's single fuel item.
            fire.TryGetItems(Player, offered);
            Assert.Equal(new[] { "$item_wood" }, offered);
            Assert.True(fire.CanUseItems(Player, true));

            // Interact adds 1 fuel and UseItem a second, so fuel reaches the cap of 2 and stored
            // wood goes 3 to 1.
            fire.Interact(Player, false, false);
            Assert.Equal(1f, Zdo(fire).GetFloat(ZDOVars.s_fuel));
            Assert.True(fire.UseItem(Player, NewItem("Wood", 1)));
            Assert.Equal(2f, Zdo(fire).GetFloat(ZDOVars.s_fuel));
            Assert.Equal("Adding Wood", LastMessage);
            Assert.Equal(1, Stored("$item_wood"));

            // At the cap UseItem still returns true but only shows the refusal; the store stays at
            // 1 and CanUseItems turns false.
            Assert.True(fire.UseItem(Player, NewItem("Wood", 1)));
            Assert.Equal("You can't add more Wood", LastMessage);
            Assert.False(fire.CanUseItems(Player, false));
            Assert.Equal(1, Stored("$item_wood"));
            AssertNoErrors();
        }

        [Fact]
        public void FireworksNeedTheirCostFromBagAndStoreTogether()
        {
            var fire = Fire();
            var fireworks = fire.m_fireworkItemList[0].m_fireworksEffects;
            Stash("Fireworks", 1);
            // With fuel 0 the fire is not burning, so the firework is refused before its cost is
            // counted.
            Assert.True(fire.UseItem(Player, NewItem("Fireworks", 1)));
            Assert.Equal("$msg_firenotburning", LastMessage);

            Zdo(fire).Set(ZDOVars.s_fuel, 1f);
            // Once lit, 1 stored firework is short of the cost of 2: nothing is taken and no
            // effect is created.
            Assert.True(fire.UseItem(Player, NewItem("Fireworks", 1)));
            Assert.Equal("$msg_toofew $item_fireworks", LastMessage);
            Assert.Equal(1, Stored("$item_fireworks"));
            Assert.Equal(0, fireworks.CreatedCount);

            // Bag 1 + store 1 = 2 meets the cost: both are emptied and the effect is created once.
            Player.GetInventory().AddItem(NewItem("Fireworks", 1));
            Assert.True(fire.UseItem(Player, NewItem("Fireworks", 1)));
            Assert.Equal("Throwing Fireworks into the fire", LastMessage);
            Assert.Equal(0, InBag("$item_fireworks"));
            Assert.Equal(0, Stored("$item_fireworks"));
            Assert.Equal(1, fireworks.CreatedCount);
        }
    }
}
