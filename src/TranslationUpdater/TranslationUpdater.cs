/*
 * BepInEx entry point that, when the plugin wakes, hands its version to UpdateHandler for the
 * settings panel and spawns the update handler.
 */
using BepInEx;

namespace TranslationUpdater
{
    [BepInPlugin(pluginGuid, pluginName, pluginVersion)]
    internal class TranslationUpdater : BaseUnityPlugin
    {
        public const string pluginGuid = "oblalin.TranslationUpdater";
        public const string pluginName = "KF3 Translation Updater";
        public const string pluginVersion = "1.2.0";

        public void Awake()
        {
            UpdateHandler.PluginVersion = pluginVersion;
            UpdateHandler.Create();
        }
    }
}
