// Stand-in for EclipsePlus (com.quanoto.eclipseplus), the client mod that EclipseFixes patches: its data
// service, which parses what the server sends (formats in the README), faults included.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Eclipse.Services.CanvasService;

namespace Eclipse.Services
{
    public static class DataService
    {
        public enum WeaponStatType
        {
            None, MaxHealth, MovementSpeed, PrimaryAttackSpeed, PhysicalLifeLeech, SpellLifeLeech, PrimaryLifeLeech,
            PhysicalPower, SpellPower, PhysicalCritChance, PhysicalCritDamage, SpellCritChance, SpellCritDamage
        }

        public enum BloodStatType
        {
            None, HealingReceived, DamageReduction, PhysicalResistance, SpellResistance, ResourceYield, ReducedBloodDrain,
            SpellCooldownRecoveryRate, WeaponCooldownRecoveryRate, UltimateCooldownRecoveryRate, MinionDamage,
            AbilityAttackSpeed, CorruptionDamageReduction
        }

        public class PrestigeLeaderboardEntry
        {
            public PrestigeLeaderboardEntry(string name, int value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; }
            public int Value { get; }
        }

        // The server's stat bonus response for the equipped weapon.
        public class WeaponStatBonusData
        {
            public string WeaponType { get; set; }
            public int Level { get; set; }
            public float Progress { get; set; }
            public List<string> SelectedStats { get; set; } = new List<string>();
        }

        public static bool _statBonusDataReady;
        public static WeaponStatBonusData _weaponStatBonusData;
        public static Dictionary<WeaponStatType, float> _weaponStatValues = new Dictionary<WeaponStatType, float>();
        internal static Dictionary<BloodStatType, float> _bloodStatValues = new Dictionary<BloodStatType, float>();
        public static Dictionary<PlayerClass, List<string>> _classStatSynergies = new Dictionary<PlayerClass, List<string>>();
        public static float _prestigeStatMultiplier;
        internal static float _classStatMultiplier;
        public static Dictionary<string, List<PrestigeLeaderboardEntry>> _prestigeLeaderboards = new Dictionary<string, List<PrestigeLeaderboardEntry>>();
        public static List<string> _prestigeLeaderboardOrder = new List<string>();
        public static bool _prestigeDataReady, _prestigeSystemEnabled, _prestigeLeaderboardEnabled;

        // 9 scalars, 12 weapon caps, 12 blood caps, then <class>,<stat> synergy pairs; read in order.
        public static void ParseConfigData(List<string> configData)
        {
            _prestigeStatMultiplier = Number(configData[0]);
            _classStatMultiplier = Number(configData[1]);
            int i = 9; // the other seven server settings are not used here
            foreach (WeaponStatType stat in Enum.GetValues<WeaponStatType>().Skip(1)) _weaponStatValues[stat] = Number(configData[i++]);
            foreach (BloodStatType stat in Enum.GetValues<BloodStatType>().Skip(1)) _bloodStatValues[stat] = Number(configData[i++]);
            _classStatSynergies.Clear();
            for (; i + 1 < configData.Count; i += 2)
            {
                if (!Enum.TryParse(configData[i], out PlayerClass playerClass)) continue;
                if (!_classStatSynergies.TryGetValue(playerClass, out List<string> stats)) _classStatSynergies[playerClass] = stats = new List<string>();
                stats.Add(configData[i + 1]);
            }
        }

        // <expertise type>,<level>,<max level>,<prestige>,<progress>,<4 bonus stats>,
        // <legacy type>,<level>,<progress>,<4 bonus stats>,<class>. Bonus lists are kept as sent.
        public static void ParsePlayerData(List<string> playerData)
        {
            DataHUD._expertiseType = playerData[0];
            DataHUD._expertiseLevel = int.Parse(playerData[1], CultureInfo.InvariantCulture);
            DataHUD._expertiseMaxLevel = int.Parse(playerData[2], CultureInfo.InvariantCulture);
            DataHUD._expertisePrestige = int.Parse(playerData[3], CultureInfo.InvariantCulture);
            DataHUD._expertiseProgress = Number(playerData[4]);
            DataHUD._expertiseBonusStats = playerData.GetRange(5, 4);
            DataHUD._legacyType = playerData[9];
            DataHUD._legacyLevel = int.Parse(playerData[10], CultureInfo.InvariantCulture);
            DataHUD._legacyProgress = Number(playerData[11]);
            DataHUD._legacyBonusStats = playerData.GetRange(12, 4);
            DataHUD._classType = Enum.Parse<PlayerClass>(playerData[16]);
        }

        // <systemFlag>,<boardFlag>|<key>,<name>,<score>,...|!<part>/<total>: keeps only the part it is given.
        public static void ParsePrestigeLeaderboardData(string payload)
        {
            string[] parts = payload.Split('|');
            string[] flags = parts[0].Split(',');
            _prestigeSystemEnabled = bool.Parse(flags[0]);
            _prestigeLeaderboardEnabled = bool.Parse(flags[1]);
            _prestigeLeaderboards.Clear();
            _prestigeLeaderboardOrder.Clear();
            foreach (string segment in parts.Skip(1).Where(s => !s.StartsWith("!")))
            {
                string[] fields = segment.Split(',');
                var entries = new List<PrestigeLeaderboardEntry>();
                for (int i = 1; i + 1 < fields.Length; i += 2)
                    entries.Add(new PrestigeLeaderboardEntry(fields[i], int.Parse(fields[i + 1], CultureInfo.InvariantCulture)));
                _prestigeLeaderboards[fields[0]] = entries;
                _prestigeLeaderboardOrder.Add(fields[0]);
            }
            _prestigeDataReady = true;
        }

        private static float Number(string token) => float.Parse(token, CultureInfo.InvariantCulture);
    }
}
