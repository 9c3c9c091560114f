/*
 * Checks startup through the shared boot log and live state: the patch line naming all 32 classes,
 * no hotkey info or error lines while debug logging is off, then the sprite set and UI loaded with
 * zero slots.
 */
using ValheimResourceInventoryMod;
using Xunit;

namespace Tests
{
    public class StartTests : HostTest
    {
        [Fact]
        public void PluginLoadsWithAllPatchesAndEquippedSprite()
        {
            var boot = BootFixture.BootLog;
            Assert.Contains(boot, l => l.Contains("Harmony: патчи применены для 32 классов"));
            // The hotkey line is an info line: not written while "Debug logging" is off.
            Assert.DoesNotContain(boot, l => l.Contains("Hotkey MoveOne="));
            Assert.DoesNotContain(boot, l => l.StartsWith("[Error"));

            Assert.NotNull(ResourceInventoryMod.EquippedSprite);
            Assert.True(UI.IsInitialized);
            Assert.Contains(Log, l => l.Contains("[ResourceInventory] Loaded 0 valid slots into UI"));
        }
    }
}
