/*
 * Builds a Dusk content handler whose constructor registers the "nightterrordef" content and keeps
 * the resulting loader in a field.
 */
using BepInEx;
using BepInEx.Configuration;
using System;

using Dusk;

using UnityEngine;
using Object = UnityEngine.Object;
using BepInEx.Logging;
using HarmonyLib;

namespace NightTerror
{
    internal class ModContentHandler : ContentHandler<ModContentHandler>
    {
        internal NightTerrorEnemyAssets nightTerrorEnemyAssets;

        public ModContentHandler(DuskMod mod) : base(mod) {
            RegisterContent("nightterrordef", out nightTerrorEnemyAssets, false);
        }

        /// <summary>
        /// Forwards both primary-constructor arguments unchanged to the AssetBundleLoader base,
        /// adding no members of its own.
        /// </summary>
        public class NightTerrorEnemyAssets(DuskMod mod, string filePath) : AssetBundleLoader<NightTerrorEnemyAssets>(mod, filePath);
    }
}
