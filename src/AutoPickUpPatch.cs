/*
 * Rewrites Player.AutoPickup's IL so that, during automatic pickup, its inventory-capacity check
 * and carry-weight lookup are redirected to stubs that always allow the item and report a very
 * large limit. The transpiler walks the instruction stream once and swaps the target of matching
 * calls in place, yielding every instruction, so the method's control flow stays as it was.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimResourceInventoryMod
{
    [HarmonyPatch(typeof(Player), "AutoPickup", new System.Type[] { typeof(float) })]
    static class AutoPickUpPatch
    {
        // Replacement for the two-argument CanAddItem; the inventory that was the call's receiver
        // arrives as the first parameter, so the evaluation stack keeps the same shape.
        static bool ForceCanAddItem(Inventory inv, ItemDrop.ItemData item, int stack) => true;
        // Replacement for GetMaxCarryWeight; 999999 keeps any weight comparison during pickup from
        // failing.
        static float ForceGetMaxCarryWeight(Player p) => 999999f;

        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var forceCanAdd = AccessTools.Method(typeof(AutoPickUpPatch), nameof(ForceCanAddItem));
            var forceMax = AccessTools.Method(typeof(AutoPickUpPatch), nameof(ForceGetMaxCarryWeight));

            foreach (var ci in instructions)
            {
                var op = ci.operand;
                if (op is System.Reflection.MethodInfo mi)
                {
                    if (mi.Name == "CanAddItem" && mi.ReturnType == typeof(bool) &&
                        mi.GetParameters().Length == 2)
                    {
                        var p0 = mi.GetParameters()[0].ParameterType;
                        var p1 = mi.GetParameters()[1].ParameterType;
                        if (p0 == typeof(ItemDrop.ItemData) && p1 == typeof(int))
                        {
                            // The opcode becomes a plain call because the stubs are static,
                            // whereas the matched instance call may have been a callvirt.
                            ci.opcode = OpCodes.Call;
                            ci.operand = forceCanAdd;
                        }
                    }
                    else if (mi.Name == "GetMaxCarryWeight" && mi.ReturnType == typeof(float) &&
                             mi.GetParameters().Length == 0)
                    {
                        ci.opcode = OpCodes.Call;
                        ci.operand = forceMax;
                    }
                }
                yield return ci;
            }
        }
    }
}
