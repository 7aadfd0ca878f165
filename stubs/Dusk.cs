// Stand-in for Dusk, part of DawnLib, not its code. The mod's main bundle is a plain text placeholder: each
// "[bundle]" names a content bundle, and each "Name = default" below it is a config entry of that content.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Dusk
{
    public class DuskMod
    {
        internal readonly ConfigFile content;

        private DuskMod(BaseUnityPlugin plugin, AssetBundle mainBundle)
        {
            Plugin = plugin;
            content = new ConfigFile(mainBundle.path);
        }

        public BaseUnityPlugin Plugin { get; }

        public static DuskMod RegisterMod(BaseUnityPlugin plugin, AssetBundle mainBundle) => new DuskMod(plugin, mainBundle);

        // Creates each ContentHandler<T> of the plug-in's assembly.
        public void RegisterContentHandlers()
        {
            foreach (Type type in Plugin.GetType().Assembly.GetTypes().Where(t => !t.IsAbstract && t.BaseType != null && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(ContentHandler<>)))
            {
                Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
            }
        }
    }

    public abstract class ContentHandler<T> where T : ContentHandler<T>
    {
        protected readonly DuskMod mod;

        public ContentHandler(DuskMod mod)
        {
            this.mod = mod;
            Instance = (T)this;
        }

        public static T Instance { get; private set; }

        // Content is always enabled here, forced or not.
        public void RegisterContent<TAsset>(string bundleName, out TAsset asset, bool forceEnabled) where TAsset : AssetBundleLoader<TAsset>
        {
            asset = (TAsset)Activator.CreateInstance(typeof(TAsset), mod, Path.Combine(Path.GetDirectoryName(mod.Plugin.Info.Location), bundleName));
        }
    }

    public abstract class AssetBundleLoader<TLoader> where TLoader : AssetBundleLoader<TLoader>
    {
        private readonly ConfigFile config;
        private readonly string bundleName;
        private readonly Dictionary<string, string> defaults;

        // Binds every config entry of the bundle's content in the plug-in's config, under the bundle's name.
        protected AssetBundleLoader(DuskMod mod, string filePath)
        {
            config = mod.Plugin.Config;
            bundleName = Path.GetFileName(filePath);
            defaults = mod.content.sections[bundleName];
            foreach (var entry in defaults)
            {
                config.Bind(bundleName, entry.Key, entry.Value);
            }
        }

        public ConfigEntry<T> GetConfig<T>(string configName) => config.Bind(bundleName, configName, (T)Convert.ChangeType(defaults[configName], typeof(T), CultureInfo.InvariantCulture));
    }
}
