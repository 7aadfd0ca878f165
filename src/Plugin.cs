/*
 * Awake keeps the plug-in's log source in the static Logger for the whole assembly, loads the
 * nightterrormain asset bundle from beside the plug-in's DLL, registers it with Dusk along with
 * the content handlers, then logs the load.
 */
using BepInEx;
using BepInEx.Logging;
using Dusk;
using System.IO;
using UnityEngine;

namespace NightTerror
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "NightTerror";
        public const string NAME = "NightTerror";
        public const string VERSION = "1.0.0";

        internal static new ManualLogSource Logger;

        private void Awake()
        {
            Logger = base.Logger;

            AssetBundle mainBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(Info.Location), "nightterrormain"));
            DuskMod.RegisterMod(this, mainBundle).RegisterContentHandlers();

            Logger.LogInfo($"{NAME} {VERSION} loaded.");
        }
    }
}
