using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using HarmonyLib;
using System.Windows.Forms;

namespace ShieldsBlockOnBack
{
    internal class ShieldsBlockOnBackSubModule : MBSubModuleBase
    {
        // Method is called when submodule is enabled. This is used to apply harmony patches.
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            try
            {
                var harmony = new Harmony("com.example.shieldsblockonback.shieldsblockonbackpatch");
				// Applies every HarmonyPatch class in this assembly; a failure in one aborts the
				// rest.
				harmony.PatchAll();
            }
            catch (System.Exception e)
            {
                // Errors are shown rather than rethrown so the game keeps loading without the
                // patches.
                MessageBox.Show(e.ToString());
            }
        }

        // Load game texts if the game has started a campaign.
        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            if (gameStarterObject is CampaignGameStarter campaignGameStarter)
            {
                // Only campaign games load these texts, so other game modes run without them.
                campaignGameStarter.LoadGameTexts(BasePath.Name + "Modules/ShieldsBlockOnBack/ModuleData/global_strings.xml");
            }
        }
    }
}
