using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void PluginLoadsWithAllPatchesDefaultsAndEquippedSprite()
        {
            var boot = BootFixture.BootLog;
            Assert.Contains(boot, l => l.Contains("Harmony: патчи применены для 32 классов"));
            Assert.Contains(boot, l => l.Contains("Hotkey MoveOne=Mouse1 |") && l.Contains("UseConsumable=Space"));
            Assert.DoesNotContain(boot, l => l.StartsWith("[Error"));
            int jotunn = boot.FindIndex(l => l.Contains("Loading [Jotunn"));
            Assert.InRange(jotunn, 0, boot.FindIndex(l => l.Contains("Loading [Infinity inventory")) - 1);

            Assert.False(ResourceInventoryMod.AutoShowWithInventory.Value);
            Assert.Equal(1f, ResourceInventoryMod.PanelScale.Value);
            Assert.Equal(500f, ResourceInventoryMod.ScrollSensitivity.Value);
            Assert.Equal(new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftControl), ResourceInventoryMod.HotkeyQuickMoveAll.Value);
            Assert.Equal(new KeyboardShortcut(KeyCode.Space), ResourceInventoryMod.HotkeyUseItem.Value);

            Assert.NotNull(ResourceInventoryMod.EquippedSprite);
            Assert.Equal(64, ResourceInventoryMod.EquippedSprite.texture.width);
            Assert.True(UI.IsInitialized);
            Assert.Contains(Log, l => l.Contains("[ResourceInventory] Loaded 0 valid slots into UI"));
        }
    }
}
