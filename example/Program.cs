// The host's part, and no more: BepInEx loads the EclipsePlus stand-in (the plug-in's hard dependency),
// constructs EclipseFixesPlugin and calls Load() (cfg in BepInEx/config under the working folder); then
// the game plays one short session through the stand-in's own methods, and the UI texts are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using Eclipse.Services;
using Eclipse.Services.CharacterMenu.Tabs;
using Eclipse.Services.HUD;
using EclipseFixes;
using StunShared.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

Console.WriteLine("== BepInEx: loading " + typeof(DataService).Assembly.GetName().Name + ", then EclipseFixes");
// Load runs before any game call below, so whatever it sets up is in place before the first
// payload is parsed and before the HUD and tabs are built.
new EclipseFixesPlugin().Load();

Console.WriteLine("== Game: sprites load, the HUD is built, the server sends its data");
// Each Sprite only has to be constructed: the stub Object constructor adds it to the live list
// that Resources.FindObjectsOfTypeAll returns, so these three count as loaded under these names.
foreach (string name in new[] { "Stunlock_Icon_IronSword", "Poneti_Icon_Sword", "BloodType_Rogue" }) new Sprite { name = name };
// Every panel below is built under this root and found again from it by name, one level at a time.
Transform canvas = new GameObject("Canvas").transform;
var hud = new HudUpdateManager(canvas);
// Comma-locale server: every cap decimal arrives split in two tokens.
var caps = string.Join(",", Enumerable.Range(0, 24).Select(i => $"0,{10 + i * 3}"));
// The nine leading tokens come first, then the caps: i = 0 gives "0,10", which splits into "0" and
// "10", so the 24 caps (the last being "0,79" at i = 23) become 48 tokens, followed by the four
// trailing names.
DataService.ParseConfigData(("0.1,1.5,100,100,100,50,20,1,0," + caps + ",BloodKnight,PhysicalPower,BloodKnight,DamageReduction").Split(',').ToList());
DataService.ParsePlayerData("Sword,50,100,1,0.5,MaxHealth,PhysicalPower,SpellPower,MovementSpeed,Rogue,40,0.25,DamageReduction,None,0,None,BloodKnight".Split(',').ToList());
// This first HUD update comes only after both payloads are parsed, so it has config and player
// data to draw.
hud.Update();

Console.WriteLine("== Player: Stat Bonuses tab, both modes, a row click and the Prestige button");
var tab = new StatBonusesTab(canvas);
// The mode tab is clicked first, so the row click and the Prestige button act while weapon
// expertise is shown.
Click(canvas, "StatBonusesTab", "ModeTabs", "WeaponExpertise");
Click(canvas, "StatBonusesTab", "Rows", "Row6");
Click(canvas, "StatBonusesTab", "Header", "EF_PrestigeButton");
Print("Weapon expertise", canvas.Find("StatBonusesTab"));
Click(canvas, "StatBonusesTab", "ModeTabs", "BloodLegacies");
Click(canvas, "StatBonusesTab", "Header", "EF_PrestigeButton");
Print("Blood legacies", canvas.Find("StatBonusesTab"));
Console.WriteLine("== Server: the stat bonus response arrives; player: back to weapon expertise (the upstream panel)");
// These values are written straight into DataService's fields and flag, and the mode-tab click
// below then redraws the panel after both are set.
DataService._weaponStatBonusData = new DataService.WeaponStatBonusData { WeaponType = "Sword", Level = 51, Progress = 0.05f, SelectedStats = { "MaxHealth", "PhysicalPower" } };
DataService._statBonusDataReady = true;
Click(canvas, "StatBonusesTab", "ModeTabs", "WeaponExpertise");
Print("Weapon expertise header", canvas.Find("StatBonusesTab").Find("Header"));

Console.WriteLine("== Server: a two-part prestige leaderboard; player: the prestige tab and its Experience button");
// The two parts are fed in turn, and the order printed further down is read only after both have
// been parsed.
DataService.ParsePrestigeLeaderboardData("true,true|Experience,Alice,40,Bob,25|SwordExpertise,Carol,12|!1/2");
DataService.ParsePrestigeLeaderboardData("true,true|RogueLegacy,Dave,7|!2/2");
var prestige = new PrestigeTab(canvas);
// The board is chosen once in code and once through its header button, so both ways of picking
// Experience run.
prestige.ShowLeaderboard("Experience");
Click(canvas, "PrestigeTab", "LeaderboardCard", "CardHeader", "EF_BoardExperience");
Print("Prestige leaderboard", canvas.Find("PrestigeTab"));
Console.WriteLine("Leaderboard order: " + string.Join(", ", DataService._prestigeLeaderboardOrder));

Console.WriteLine("== Player: a progression sub-tab; the character menu; a profession sprite loads late");
new ProgressionTab(canvas);
Click(canvas, "ProgressionTab", "SubTabs", "Legacies");
CharacterMenuService.BuildMenu(canvas);
// This sprite appears only after the HUD and menu exist; Time.Advance then moves
// realtimeSinceStartup five seconds on, so a check against that clock in the next update sees the
// time as passed.
new Sprite { name = "Profession_Alchemy" };
Time.Advance(5f);
hud.Update();
// Each name is looked up as a direct child of the canvas, since Transform.Find matches only one
// level.
foreach (string part in new[] { "WeaponStats", "BloodStats", "EnchantingPanel", "AlchemyPanel", "ProgressionTab", "CharacterMenu" })
    Print(part, canvas.Find(part));

static void Click(Transform root, params string[] path)
{
    // Find is applied name by name, and the ?. carries a null forward, so a missing step anywhere
    // yields null rather than an exception.
    Transform target = path.Aggregate(root, (t, name) => t?.Find(name));
    if (target == null) { Console.WriteLine("(nothing to click at " + string.Join("/", path) + ")"); return; }
    // Both button kinds are tried: an object carrying both fires both listener lists, and one
    // carrying neither does nothing.
    target.GetComponent<Button>()?.onClick.Invoke();
    target.GetComponent<SimpleStunButton>()?.onClick.Invoke();
}

// One line per object that shows something: its path, then its text, stat line, sprite or state.
static void Print(string title, Transform root, string path = "")
{
    // Only the outermost call starts with an empty path, so the title prints once for each tree.
    if (path == "") Console.WriteLine("-- " + title);
    path += "/" + root.name;
    var shown = new List<string>();
    if (!root.gameObject.activeSelf) shown.Add("(hidden)");
    // A text counts as selected when its green is full and its red is below full: (0.5, 1, 0.5) is
    // marked, while white (1, 1, 1) is not.
    if (root.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text) shown.Add($"'{text.text}'" + (text.color.g == 1f && text.color.r < 1f ? " (selected)" : ""));
    if (root.GetComponent<LocalizedText>() is LocalizedText line) shown.Add($"'{line.String}'");
    if (root.GetComponent<Image>() is Image image) shown.Add("sprite=" + (image.sprite?.name ?? "none"));
    if (root.GetComponent<Outline>() is Outline outline) shown.Add($"outline={outline.effectDistance.x}{(outline.enabled ? "" : " off")}");
    if (root.GetComponent<RectMask2D>() != null) shown.Add("clipped");
    if (root.GetComponent<LayoutElement>() is { ignoreLayout: true } && root is RectTransform rect) shown.Add($"pinned x-anchors={rect.anchorMin.x}-{rect.anchorMax.x}");
    if (root.GetComponent<SimpleStunButton>() is SimpleStunButton button && button.ForceHighlight) shown.Add("highlighted");
    // Objects with nothing to show print no line, but their children are still visited below,
    // depth first in sibling order.
    if (shown.Count > 0) Console.WriteLine(path + ": " + string.Join(" ", shown));
    for (int i = 0; i < root.childCount; i++) Print(title, root.GetChild(i), path);
}
