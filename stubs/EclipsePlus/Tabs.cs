// Stand-in for EclipsePlus's character menu tabs: Stat Bonuses (weapon expertise and blood legacies
// panels), Progression (its sub-tab row) and Prestige (the leaderboard card).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eclipse.Services.HUD.Shared;
using Eclipse.Utilities;
using StunShared.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Eclipse.Services.CanvasService;
using static Eclipse.Services.DataService;

namespace Eclipse.Services.CharacterMenu.Tabs
{
    public class StatBonusesTab
    {
        public enum StatBonusMode { WeaponExpertise, BloodLegacies, Class }

        public class SwitchModeButton
        {
            public StatBonusMode Mode { get; set; }
            public Outline Border { get; set; }
            public SimpleStunButton Button { get; set; }
        }

        private struct StatBonusEntry
        {
            public StatBonusEntry(int statIndex, string label, float value, bool isSelected)
            {
                StatIndex = statIndex;
                Label = label;
                Value = value;
                IsSelected = isSelected;
            }

            public int StatIndex { get; }
            public string Label { get; }
            public float Value { get; }
            public bool IsSelected { get; }
        }

        private class StatBonusRow
        {
            public GameObject Root { get; set; }
            public SimpleStunButton Button { get; set; }
            public TextMeshProUGUI NameText { get; set; }
            public TextMeshProUGUI ValueText { get; set; }
            public int StatIndex { get; set; }
        }

        private static readonly Color SelectedColor = new Color(0.4f, 1f, 0.4f, 1f), PlainColor = new Color(1f, 1f, 1f, 1f);

        public static Dictionary<string, string[]> WeaponTypeIconSpriteNames =
            new[] { "Sword", "Axe", "Mace", "Spear", "Crossbow", "GreatSword", "Slashers", "Pistols", "Reaper", "Longbow", "Whip" }
                .ToDictionary(w => w, w => new[] { "Poneti_Icon_" + w });
        public static Dictionary<string, string[]> BloodTypeIconSpriteNames =
            new[] { "Worker", "Warrior", "Scholar", "Rogue", "Mutant", "Draculin", "Creature", "Brute", "Corruption" }
                .ToDictionary(b => b, b => new[] { "BloodType_" + b });

        private readonly List<StatBonusRow> _rows = new List<StatBonusRow>();
        private readonly List<SwitchModeButton> _modeTabs = new List<SwitchModeButton>();
        private readonly TextMeshProUGUI _headerNameText, _headerSlotsText;
        private readonly Image _headerIcon;
        private readonly Transform _rowsRoot;
        private StatBonusMode _mode;

        // StatBonusesTab / Header (Icon, Texts / Name, Slots), ModeTabs / <mode>, Rows / Row<n> (Name, Value).
        public StatBonusesTab(Transform parent)
        {
            RectTransform root = Ui.Rect(parent, "StatBonusesTab");
            RectTransform header = Ui.Rect(root, "Header");
            _headerIcon = Ui.Rect(header, "Icon").gameObject.AddComponent<Image>();
            RectTransform texts = Ui.Rect(header, "Texts");
            _headerNameText = Ui.Text(texts, "Name", "");
            _headerSlotsText = Ui.Text(texts, "Slots", "");
            RectTransform tabs = Ui.Rect(root, "ModeTabs");
            foreach (StatBonusMode mode in Enum.GetValues<StatBonusMode>())
            {
                GameObject tab = Ui.Rect(tabs, mode.ToString()).gameObject;
                var button = new SwitchModeButton { Mode = mode, Border = tab.AddComponent<Outline>(), Button = tab.AddComponent<SimpleStunButton>() };
                button.Button.onClick.AddListener(() => SwitchMode(mode));
                _modeTabs.Add(button);
            }
            _rowsRoot = Ui.Rect(root, "Rows");
        }

        private void SwitchMode(StatBonusMode mode)
        {
            _mode = mode;
            foreach (SwitchModeButton tab in _modeTabs) ConfigureModeTabVisual(tab, tab.Mode == mode);
            if (mode == StatBonusMode.WeaponExpertise) UpdateWeaponExpertisePanel();
            else if (mode == StatBonusMode.BloodLegacies) UpdateBloodLegaciesPanel();
            else EnsureRows(0);
        }

        private void ConfigureModeTabVisual(SwitchModeButton tab, bool selected)
            => tab.Border.effectColor = selected ? new Color(1f, 1f, 1f, 0.6f) : new Color(1f, 1f, 1f, 0.15f);

        // Built from the stat bonus response; empty until it is there.
        private void UpdateWeaponExpertisePanel()
        {
            WeaponStatBonusData data = _weaponStatBonusData;
            if (!_statBonusDataReady || data == null) { EnsureRows(0); return; }
            UpdateHeaderIcon(GetWeaponTypeIconSprites(data.WeaponType));
            UpdateHeader(data.WeaponType, data.SelectedStats.Count, 4, data.Level, data.Progress);
            FillRows(_weaponStatValues, data.SelectedStats, e => FormatWeaponStatValue(e.StatIndex, e.Value),
                index => Quips.SendCommand($".wep cst {data.WeaponType} {index}"));
        }

        private void UpdateBloodLegaciesPanel()
        {
            int selected = DataHUD._legacyBonusStats.Count(s => !string.IsNullOrEmpty(s));
            UpdateHeaderIcon(IconSprites(BloodTypeIconSpriteNames, DataHUD._legacyType));
            UpdateHeader(DataHUD._legacyType, selected, 3, DataHUD._legacyLevel, DataHUD._legacyProgress);
            FillRows(_bloodStatValues, DataHUD._legacyBonusStats, e => (e.Value * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%",
                index => Quips.SendCommand($".bl cst {DataHUD._legacyType} {index}"));
        }

        private void FillRows<T>(Dictionary<T, float> caps, List<string> selected, Func<StatBonusEntry, string> format, Action<int> onClicked)
            where T : struct, Enum
        {
            var entries = Enum.GetValues<T>().Skip(1).Select(stat => new StatBonusEntry(Convert.ToInt32(stat),
                HudUtilities.SplitPascalCase(stat.ToString()), caps.GetValueOrDefault(stat), selected.Contains(stat.ToString()))).ToList();
            EnsureRows(entries.Count);
            for (int i = 0; i < entries.Count; i++) UpdateRow(_rows[i], entries[i], format, onClicked);
        }

        private void UpdateHeader(string name, int selected, int max, int level, float progress)
        {
            _headerNameText.text = $"{name} Lv.{level} ({(int)(progress * 100f)}%)";
            _headerSlotsText.text = $"{selected}/{max}";
        }

        private void UpdateHeaderIcon(List<Sprite> sprites) => _headerIcon.sprite = sprites.FirstOrDefault(s => s != null);

        private void EnsureRows(int count)
        {
            while (_rows.Count < count)
            {
                GameObject root = Ui.Rect(_rowsRoot, "Row" + _rows.Count).gameObject;
                _rows.Add(new StatBonusRow
                {
                    Root = root,
                    Button = root.AddComponent<SimpleStunButton>(),
                    NameText = Ui.Text(root.transform, "Name", ""),
                    ValueText = Ui.Text(root.transform, "Value", ""),
                });
            }
            for (int i = 0; i < _rows.Count; i++) _rows[i].Root.SetActive(i < count);
        }

        private static void UpdateRow(StatBonusRow row, StatBonusEntry entry, Func<StatBonusEntry, string> format, Action<int> onClicked)
        {
            row.StatIndex = entry.StatIndex;
            row.NameText.text = entry.Label;
            row.NameText.color = entry.IsSelected ? SelectedColor : PlainColor;
            row.ValueText.text = format(entry);
            row.Button.onClick.RemoveAllListeners();
            row.Button.onClick.AddListener(() => onClicked(row.StatIndex));
        }

        private static List<Sprite> GetWeaponTypeIconSprites(string weaponType) => IconSprites(WeaponTypeIconSpriteNames, weaponType);

        // The sprites of a type's icon chain that the HUD sprite registry holds, in chain order.
        private static List<Sprite> IconSprites(Dictionary<string, string[]> chains, string type)
            => chains.TryGetValue(type ?? "", out string[] names)
                ? names.Where(HudData.Sprites.ContainsKey).Select(n => HudData.Sprites[n]).ToList() : new List<Sprite>();

        // Flat stats as they are, the others as percentages.
        private static string FormatWeaponStatValue(int statIndex, float value)
            => (WeaponStatType)statIndex is WeaponStatType.MaxHealth or WeaponStatType.PhysicalPower or WeaponStatType.SpellPower
                ? value.ToString("0.#", CultureInfo.InvariantCulture)
                : (value * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
    }

    public class ProgressionTab
    {
        private static readonly string[] SubTabs = { "Stats", "Legacies", "Expertise" };
        private readonly List<SimpleStunButton> _subTabButtons = new List<SimpleStunButton>();
        private int _activeSubTab;

        // ProgressionTab / SubTabs / <sub-tab> (Label).
        public ProgressionTab(Transform parent)
        {
            RectTransform row = Ui.Rect(Ui.Rect(parent, "ProgressionTab"), "SubTabs");
            for (int i = 0; i < SubTabs.Length; i++)
            {
                int index = i;
                RectTransform tab = Ui.Rect(row, SubTabs[i]);
                Ui.Text(tab, "Label", SubTabs[i]);
                SimpleStunButton button = tab.gameObject.AddComponent<SimpleStunButton>();
                button.onClick.AddListener(() => { _activeSubTab = index; UpdateSubTabSelection(); });
                _subTabButtons.Add(button);
            }
        }

        private void UpdateSubTabSelection()
        {
            for (int i = 0; i < _subTabButtons.Count; i++)
                _subTabButtons[i].transform.Find("Label").GetComponent<TextMeshProUGUI>().color =
                    i == _activeSubTab ? new Color(1f, 1f, 1f, 1f) : new Color(0.6f, 0.6f, 0.6f, 1f);
        }
    }

    public class PrestigeTab
    {
        private readonly Transform _root;
        private readonly TextMeshProUGUI _title;

        // PrestigeTab (Title, LeaderboardCard / CardHeader, Rows / PrestigeRow (Rank, Name, Value)).
        public PrestigeTab(Transform parent)
        {
            _root = Ui.Rect(parent, "PrestigeTab");
            _title = Ui.Text(_root, "Title", "Prestige");
        }

        // Shows the leaderboard card of one board.
        public void ShowLeaderboard(string board)
        {
            Transform old = _root.Find("LeaderboardCard");
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            RectTransform card = Ui.Rect(_root, "LeaderboardCard");
            CreateCardHeader(card, _title, "Prestige Leaderboard");
            RectTransform rows = Ui.Rect(card, "Rows");
            List<PrestigeLeaderboardEntry> entries = _prestigeLeaderboards.GetValueOrDefault(board) ?? new List<PrestigeLeaderboardEntry>();
            for (int i = 0; i < entries.Count; i++) CreateLeaderboardRow(rows, i + 1, entries[i]);
        }

        private RectTransform CreateCardHeader(Transform parent, TextMeshProUGUI styleFrom, string title)
        {
            RectTransform header = Ui.Rect(parent, "CardHeader");
            TextMeshProUGUI text = Ui.Text(header, "Title", title);
            text.font = styleFrom.font;
            text.fontSize = styleFrom.fontSize;
            return header;
        }

        private void CreateLeaderboardRow(Transform parent, int rank, PrestigeLeaderboardEntry entry)
        {
            RectTransform row = Ui.Rect(parent, "PrestigeRow");
            Ui.Text(row, "Rank", rank.ToString(CultureInfo.InvariantCulture));
            Ui.Text(row, "Name", entry.Name);
            Ui.Text(row, "Value", entry.Value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
