/*
 * Writes a config file that sets only hunting speed, loads the plugin assembly, then checks that
 * the registered enemy assets use the written value, keep the default of 4 for roaming speed, and
 * that the file gains a default entry it lacked.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using Dusk;
using NightTerror;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadTests
{
    [Fact]
    public void LoadingThePluginRegistersItsContentWithTheCfgOverridingTheDefaults()
    {
        string cfg = Path.Combine("BepInEx", "config", "NightTerror.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[nightterrordef]\nHunting speed = 12.5\n");
        try
        {
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "NightTerror.dll"));

            var assets = ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets;
            Assert.Equal(12.5f, assets.GetConfig<float>("Hunting speed").Value);
            Assert.Equal(4f, assets.GetConfig<float>("Roaming speed").Value);
            // Loading the plugin adds settings that were missing from the file.
            Assert.Contains("Seeking search width = 80", File.ReadAllText(cfg));
        }
        finally
        {
            // Deleting in finally keeps a failed run from leaving the override behind for later
            // tests.
            File.Delete(cfg);
        }
    }
}
