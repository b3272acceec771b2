// Stand-in for EclipsePlus's HUD: the data it shows, its per-tick stat line update, the sprite registry,
// the layout registry, the chat command sender and the character menu frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using StunShared.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Eclipse.Services.CanvasService;
using static Eclipse.Services.DataService;

namespace Eclipse.Services
{
    public enum PlayerClass { None, BloodKnight, DemonHunter, VampireLord, ShadowBlade, ArcaneSorcerer, DeathMage }

    public enum Profession { Enchanting, Alchemy, Blacksmithing, Fishing }

    public static class CanvasService
    {
        public static class DataHUD
        {
            public static string _expertiseType = "";
            public static int _expertiseLevel, _expertiseMaxLevel, _expertisePrestige;
            public static float _expertiseProgress;
            public static List<string> _expertiseBonusStats = new List<string>();
            public static string _legacyType = "";
            public static int _legacyLevel;
            public static float _legacyProgress;
            public static List<string> _legacyBonusStats = new List<string>();
            public static PlayerClass _classType;
            public static readonly Dictionary<Profession, string> ProfessionIcons =
                Enum.GetValues<Profession>().ToDictionary(p => p, p => "Profession_" + p);
        }
    }

    public static class LayoutService
    {
        private static readonly Dictionary<string, RectTransform> Elements = new Dictionary<string, RectTransform>();

        public static void RegisterElement(string layoutKey, RectTransform rect) => Elements[layoutKey] = rect;
    }

    // The character menu frame: its mode tab buttons and the scroll view that the tabs draw in.
    public static class CharacterMenuService
    {
        private static readonly string[] ModeTabs = { "StatBonuses", "Progression", "Prestige", "Familiars", "FamiliarSettings" };

        public static RectTransform BuildMenu(Transform parent)
        {
            RectTransform menu = Ui.Rect(parent, "CharacterMenu");
            RectTransform tabs = Ui.Rect(menu, "ModeTabs");
            foreach (string tab in ModeTabs) Ui.Rect(tabs, tab).gameObject.AddComponent<SimpleStunButton>();
            Ui.Rect(Ui.Rect(Ui.Rect(menu, "ScrollView"), "Viewport"), "Content");
            return menu;
        }
    }

    internal static class Ui
    {
        internal static RectTransform Rect(Transform parent, string name)
        {
            RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text)
        {
            TextMeshProUGUI label = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }
    }
}

namespace Eclipse.Services.HUD
{
    using Eclipse.Services.HUD.Shared;

    public class HudUpdateManager
    {
        private readonly List<LocalizedText> _weaponStatTexts, _bloodStatTexts;

        // Builds the HUD: four stat lines of each kind and one panel per profession, registered with the layout.
        public HudUpdateManager(Transform parent)
        {
            HudUtilities.FindSprites();
            _weaponStatTexts = StatLines(parent, "WeaponStats");
            _bloodStatTexts = StatLines(parent, "BloodStats");
            foreach (var (profession, spriteKey) in DataHUD.ProfessionIcons)
            {
                RectTransform panel = Ui.Rect(parent, profession + "Panel");
                Image icon = Ui.Rect(panel, "LevelBackground").gameObject.AddComponent<Image>();
                icon.sprite = HudData.Sprites.TryGetValue(spriteKey, out Sprite sprite) ? sprite : null;
                LayoutService.RegisterElement("Profession." + profession, panel);
            }
        }

        // The per-tick update.
        public void Update()
        {
            UpdateWeaponStats(DataHUD._expertiseBonusStats, _weaponStatTexts, typeof(WeaponStatType), (i, stat) => HudUtilities.SplitPascalCase(stat));
            UpdateBloodStats(DataHUD._legacyBonusStats, _bloodStatTexts, typeof(BloodStatType), (i, stat) => HudUtilities.SplitPascalCase(stat));
        }

        private void UpdateWeaponStats(List<string> bonusStats, List<LocalizedText> statTexts, Type statType, Func<int, string, string> getStatText)
            => FillStatLines(bonusStats, statTexts, statType, getStatText);

        private void UpdateBloodStats(List<string> bonusStats, List<LocalizedText> statTexts, Type statType, Func<int, string, string> getStatText)
            => FillStatLines(bonusStats, statTexts, statType, getStatText);

        // Fills the first three lines; a line whose slot holds no stat is hidden.
        private static void FillStatLines(List<string> bonusStats, List<LocalizedText> statTexts, Type statType, Func<int, string, string> getStatText)
        {
            for (int i = 0; i < 3; i++)
            {
                string stat = i < bonusStats.Count ? bonusStats[i] : null;
                bool shown = !string.IsNullOrEmpty(stat) && Enum.TryParse(statType, stat, out _);
                if (shown) statTexts[i].ForceSet(getStatText(i, stat));
                statTexts[i].gameObject.SetActive(shown);
            }
        }

        private static List<LocalizedText> StatLines(Transform parent, string name)
        {
            RectTransform group = Ui.Rect(parent, name);
            return Enumerable.Range(1, 4).Select(i => Ui.Rect(group, "Stat" + i).gameObject.AddComponent<LocalizedText>()).ToList();
        }
    }
}

namespace Eclipse.Services.HUD.Shared
{
    public static class HudData
    {
        public static Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
    }

    public static class HudUtilities
    {
        // Registers every loaded sprite under its name.
        public static void FindSprites()
        {
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>()) HudData.Sprites[sprite.name] = sprite;
        }

        public static string SplitPascalCase(string text) => Regex.Replace(text, "(?<=[a-z])(?=[A-Z])", " ");

        public static float ClassSynergy<T>(T stat, PlayerClass classType, Dictionary<PlayerClass, List<string>> synergies)
            => synergies.TryGetValue(classType, out List<string> stats) && stats.Contains(stat.ToString()) ? _classStatMultiplier : 1f;
    }
}

namespace Eclipse.Utilities
{
    public static class Quips
    {
        /// <summary>
        /// Only writes the command to the console with a [chat] prefix, where EclipsePlus sends it
        /// as a chat message.
        /// </summary>
        public static void SendCommand(string command) => Console.WriteLine("[chat] " + command);
    }
}
