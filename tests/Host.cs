/*
 * Plays the game's side for the plug-in under test. PluginFixture runs Load once for the whole
 * "plugin" collection and keeps what it printed. Host feeds comma-separated wire data to the
 * DataService parsers, builds canvases and tabs, reaches nodes by slash paths, fires clicks and
 * catches console output. The state these helpers set is static and shared, so parallel test runs
 * are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eclipse.Services;
using Eclipse.Services.CharacterMenu.Tabs;
using StunShared.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EclipseFixes.Tests;

// Loads the EclipsePlus stand-in, then the plug-in once as BepInEx does, with a cfg that has Diagnostics on.
public sealed class PluginFixture
{
    public PluginFixture()
    {
        Assert.Equal("EclipsePlus", typeof(DataService).Assembly.GetName().Name); // the hard dependency, loaded first
        Directory.CreateDirectory(Path.GetDirectoryName(Host.CfgPath));
        // Only Diagnostics is written here; StartTests later finds the other toggles in this file
        // as well, each set to true.
        File.WriteAllText(Host.CfgPath, "[Features]\nDiagnostics = true\n");
        // StartTests reads this log for the patch and failure messages.
        LoadLog = Host.Capture(() => new EclipseFixesPlugin().Load());
    }

    public string LoadLog { get; }
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture> { }

// The game's part: the server's data, the UI tree, clicks, and what the log and chat print.
internal static class Host
{
    internal static readonly string CfgPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", EclipseFixesPlugin.GUID + ".cfg");
    /// <summary>
    /// 24 caps with dot decimals: cap i is 10 + 3 x i, so cap 0 is 10, cap 6 is 28 and cap 23 is
    /// 79.
    /// </summary>
    internal static readonly string Caps = string.Join(",", Enumerable.Range(0, 24).Select(i => (10 + 3 * i) + ".00"));
    /// <summary>
    /// The same caps written as "10,50", so a comma split turns each cap into two fields, 48 in
    /// all.
    /// </summary>
    internal static readonly string SplitCaps = string.Join(",", Enumerable.Range(0, 24).Select(i => (10 + 3 * i) + ",50")); // comma locale

    /// <summary>
    /// Nine leading values, then the caps, then two class and synergy-stat pairs; everything is
    /// split on commas.
    /// </summary>
    internal static List<string> ConfigData(string caps)
        => ("0.1,1.5,100,100,100,50,20,1,0," + caps + ",BloodKnight,PhysicalPower,BloodKnight,DamageReduction").Split(',').ToList();

    /// <summary>
    /// Null means the well-formed Caps.
    /// </summary>
    internal static void Config(string caps = null) => DataService.ParseConfigData(ConfigData(caps ?? Caps));

    /// <summary>
    /// Split on commas, so expertise and legacy must each hold exactly four fields to keep the
    /// class name last.
    /// </summary>
    internal static void Player(string weapon = "Sword", string expertise = "MaxHealth,PhysicalPower,SpellPower,MovementSpeed",
        string legacy = "DamageReduction,None,0,None", string playerClass = "BloodKnight")
        => DataService.ParsePlayerData($"{weapon},50,100,1,0.5,{expertise},Rogue,40,0.25,{legacy},{playerClass}".Split(',').ToList());

    // A new canvas holding the Stat Bonuses tab, with the server's data sent and its stat bonus response not there yet.
    internal static Transform StatBonuses()
    {
        Config();
        Player();
        // With no response ready, the tab builds its panels from the HUD data that Player just
        // parsed.
        DataService._statBonusDataReady = false;
        DataService._weaponStatBonusData = null;
        Transform canvas = Canvas();
        new StatBonusesTab(canvas);
        return canvas;
    }

    internal static Transform Canvas() => new GameObject("Canvas").transform;

    /// <summary>
    /// A missing step makes every later step null, so a bad path yields null instead of throwing;
    /// Get on such a path still throws.
    /// </summary>
    internal static Transform Find(Transform root, string path) => path.Split('/').Aggregate(root, (t, name) => t == null ? null : t.Find(name));

    internal static T Get<T>(Transform root, string path) where T : Component => Find(root, path).GetComponent<T>();

    internal static string Text(Transform root, string path) => Get<TextMeshProUGUI>(root, path).text;

    /// <summary>
    /// Fires whichever of the two button types the node carries, and returns what the click
    /// printed.
    /// </summary>
    internal static string Click(Transform root, string path) => Capture(() =>
    {
        Find(root, path).GetComponent<Button>()?.onClick.Invoke();
        Find(root, path).GetComponent<SimpleStunButton>()?.onClick.Invoke();
    });

    /// <summary>
    /// Console.Out is restored in finally, so a throwing action cannot leave output redirected, and
    /// a nested capture hands back the outer writer.
    /// </summary>
    internal static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}
