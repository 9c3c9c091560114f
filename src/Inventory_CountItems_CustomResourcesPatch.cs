using HarmonyLib;
using ValheimResourceInventoryMod;

/// <summary>
/// Hooks into Inventory.CountItems to include items from our custom inventory.
/// This makes ALL vanilla systems that check resources automatically see our custom items.
/// </summary>
[HarmonyPatch(typeof(Inventory), "CountItems", new System.Type[] { typeof(string), typeof(int), typeof(bool) })]
static class Inventory_CountItems_CustomResourcesPatch
{
    // Adds the custom store's stacks to the vanilla count, so every requirement check made against
    // the player's inventory also sees stored resources.
    static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        var ui = ResourceInventoryMod.ResourceUI;
        if (ui != null && ui.inventorySlots != null && !string.IsNullOrEmpty(name))
        {
            // ONLY apply to player's inventory to avoid container/storage issues
            var player = Player.m_localPlayer;
            if (player != null && __instance == player.GetInventory())
            {
                int ourCount = 0;
                foreach (var slot in ui.inventorySlots)
                {
                    // Stacks are matched by shared name, so all slots with that name add up; a
                    // negative quality means any quality counts.
                    if (slot.SharedName == name)
                    {
                        // Match quality if specified
                        if (quality < 0 || slot.Quality == quality)
                        {
                            ourCount += slot.Stack;
                        }
                    }
                }
                
                if (ourCount > 0)
                {
                    __result += ourCount;
                }
            }
        }
    }
}
