using System;
using System.Linq;
using UnityEngine;
using ValheimResourceInventoryMod;

namespace Example
{
    /// <summary>Starts the host as a player would: plug-ins, game scene, spawn, store loaded; then
    /// prints what happened and exits.</summary>
    public static class Program
    {
        public static int Main()
        {
            var player = Host.Start();
            var ui = ResourceInventoryMod.ResourceUI;
            Console.WriteLine();
            Console.WriteLine($"Local player spawned: {player != null}; store panel built: {ui?.IsInitialized == true}; " +
                              $"stored stacks: {ui?.inventorySlots.Count ?? 0}");
            int errors = Debug.Lines.Count(l => l.StartsWith("[Error"));
            Console.WriteLine($"Error lines: {errors}");
            return errors == 0 && ui?.IsInitialized == true ? 0 : 1;
        }
    }
}
