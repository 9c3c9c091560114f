// Stand-in for Jotunn's plugin entry point (not the real Jotunn): a BepInEx plugin whose Awake makes
// GUIManager.Instance ready.
using BepInEx;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        private void Awake()
        {
            GUIManager.Init();
        }
    }
}
