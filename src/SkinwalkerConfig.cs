/*
 * Binds every setting the add-on reads to the BepInEx config file, with a description for each,
 * and one on/off entry per vanilla enemy type. Entries stay null until InitConfig runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace SkinwalkersCompat
{
    /// <summary>
    /// Holds the add-on's settings as static entries filled by InitConfig from a BepInEx
    /// ConfigFile, under the sections Voice Settings, Sync, Modded Enemies, Masked and Monster
    /// Voices. The vanilla type list drives both the generated Monster Voices keys and the
    /// EnemyEntries map, which pairs each type with its switch. ParseEnemyNameList turns the
    /// comma-separated whitelist and blacklist strings into sets for name lookups. A later
    /// InitConfig call rebuilds EnemyEntries from scratch.
    /// </summary>
    internal static class SkinwalkerConfig
    {
        public static ConfigEntry<float> VoiceLineFrequency = null!;
        public static ConfigEntry<bool> SyncWithHost = null!;
        public static ConfigEntry<bool> SyncVoicePlayback = null!;
        public static ConfigEntry<bool> UseOpusSyncCodec = null!;
        public static ConfigEntry<int> SyncOpusBitrate = null!;
        public static ConfigEntry<int> SyncAudioSampleRate = null!;

        public static ConfigEntry<bool> InsideModdedEnemies = null!;
        public static ConfigEntry<bool> OutsideModdedEnemies = null!;
        public static ConfigEntry<bool> DayTimeModdedEnemies = null!;
        public static ConfigEntry<bool> NightTimeModdedEnemies = null!;
        public static ConfigEntry<bool> UnspecifiedModdedEnemies = null!;
        public static ConfigEntry<string> ModdedEnemiesWhitelist = null!;
        public static ConfigEntry<string> ModdedEnemiesBlacklist = null!;

        public static ConfigEntry<bool> EnableRealisticMasked = null!;
        public static ConfigEntry<bool> MaskedMimicMatchSuit = null!;
        public static ConfigEntry<bool> MaskedMimicPlayerCosmetics = null!;
        public static ConfigEntry<bool> MaskedVoiceHeadScale = null!;
        public static ConfigEntry<float> MaskedVoiceHeadScaleMax = null!;
        public static ConfigEntry<float> MaskedVoiceHeadScaleStrength = null!;
        public static ConfigEntry<bool> ShowMaskedPlayerNames = null!;

        /// <summary>One entry per vanilla enemy type, keyed by that type.</summary>
        public static readonly Dictionary<Type, EnemyConfigEntry> EnemyEntries = new Dictionary<Type, EnemyConfigEntry>();

        /// <summary>
        /// Twenty-two types, each giving a Monster Voices key equal to its Type.Name, so renaming a
        /// class here moves its switch to a new key that starts from the default true.
        /// </summary>
        private static readonly Type[] VanillaEnemyTypes =
        {
            typeof(BaboonBirdAI), typeof(BlobAI), typeof(BushWolfEnemy), typeof(ButlerEnemyAI),
            typeof(CaveDwellerAI), typeof(CentipedeAI), typeof(ClaySurgeonAI), typeof(CrawlerAI),
            typeof(DressGirlAI), typeof(FlowermanAI), typeof(FlowerSnakeEnemy), typeof(ForestGiantAI),
            typeof(HoarderBugAI), typeof(JesterAI), typeof(MaskedPlayerEnemy), typeof(MouthDogAI),
            typeof(NutcrackerEnemyAI), typeof(PufferAI), typeof(RadMechAI), typeof(SandSpiderAI),
            typeof(SandWormAI), typeof(SpringManAI)
        };

        /// <summary>
        /// Each Bind reads the saved value if the section and key already exist, or writes the
        /// default and description otherwise; another Bind on the same section and key, such as
        /// Sync/SyncWithHost, returns this same setting.
        /// </summary>
        public static void InitConfig(ConfigFile config)
        {
            VoiceLineFrequency = config.Bind("Voice Settings", "VoiceLineFrequency", 1f,
                "How often enemies speak with recorded voices. 1 is the default rate, 2 twice as often; 0 or less turns voice mimicry off.");
            SyncWithHost = config.Bind("Sync", "SyncWithHost", true,
                "As a client, take the host's settings and voice playback instead of your own.");
            SyncVoicePlayback = config.Bind("Sync", "SyncVoicePlayback", true,
                "As the host, send each voice line to nearby synced clients so everyone hears the same clip.");
            UseOpusSyncCodec = config.Bind("Sync", "UseOpusSyncCodec", true,
                "Send synced voice clips as Opus; when off, 16-bit PCM at SyncAudioSampleRate is sent.");
            // Bind is given no acceptable-value range for these two integers, so any value typed
            // into the file, including zero or a negative one, is stored as it is.
            SyncOpusBitrate = config.Bind("Sync", "SyncOpusBitrate", 48000,
                "Opus bitrate in bits per second for synced voice clips.");
            SyncAudioSampleRate = config.Bind("Sync", "SyncAudioSampleRate", 24000,
                "Sample rate in Hz of the high-quality PCM form of synced voice clips.");

            InsideModdedEnemies = config.Bind("Modded Enemies", "InsideModdedEnemies", true,
                "Let modded enemies that live inside the facility speak.");
            OutsideModdedEnemies = config.Bind("Modded Enemies", "OutsideModdedEnemies", true,
                "Let modded enemies that live outside speak (also subject to DayTime/NightTime).");
            DayTimeModdedEnemies = config.Bind("Modded Enemies", "DayTimeModdedEnemies", true,
                "Let modded outside enemies that appear in daytime speak.");
            NightTimeModdedEnemies = config.Bind("Modded Enemies", "NightTimeModdedEnemies", true,
                "Let modded outside enemies that appear at night speak.");
            UnspecifiedModdedEnemies = config.Bind("Modded Enemies", "UnspecifiedModdedEnemies", true,
                "Let modded enemies without an enemy type speak.");
            ModdedEnemiesWhitelist = config.Bind("Modded Enemies", "ModdedEnemiesWhitelist", "",
                "Comma-separated modded enemy names that always speak.");
            ModdedEnemiesBlacklist = config.Bind("Modded Enemies", "ModdedEnemiesBlacklist", "",
                "Comma-separated modded enemy names that never speak; wins over the whitelist.");

            EnableRealisticMasked = config.Bind("Masked", "EnableRealisticMasked", true,
                "Make Masked enemies look like the player they mimic.");
            MaskedMimicMatchSuit = config.Bind("Masked", "MaskedMimicMatchSuit", true,
                "Masked enemies wear the mimicked player's suit.");
            MaskedMimicPlayerCosmetics = config.Bind("Masked", "MaskedMimicPlayerCosmetics", true,
                "Masked enemies copy the mimicked player's cosmetics.");
            MaskedVoiceHeadScale = config.Bind("Masked", "MaskedVoiceHeadScale", true,
                "Pulse the Masked enemy's head while it speaks.");
            // No acceptable-value range is attached, so the 0 to 2 span in the description is not
            // held by this binding.
            MaskedVoiceHeadScaleMax = config.Bind("Masked", "MaskedVoiceHeadScaleMax", 0.8f,
                "Largest extra head scale while speaking (0 to 2).");
            MaskedVoiceHeadScaleStrength = config.Bind("Masked", "MaskedVoiceHeadScaleStrength", 2.5f,
                "How strongly loudness scales the head (0 or more).");
            ShowMaskedPlayerNames = config.Bind("Masked", "ShowMaskedPlayerNames", true,
                "Show the mimicked player's name above a Masked enemy.");

            // Cleared first so that a repeated InitConfig, for instance with another ConfigFile,
            // keeps no entries bound to the earlier file.
            EnemyEntries.Clear();
            foreach (Type type in VanillaEnemyTypes)
            {
                // For typeof(DressGirlAI) this binds Monster Voices/DressGirlAI with default true
                // and the text "Let DressGirlAI speak with recorded voices."
                var entry = config.Bind("Monster Voices", type.Name, true, $"Let {type.Name} speak with recorded voices.");
                // The indexer overwrites an existing key instead of throwing, so a type listed
                // twice would keep only its last pairing.
                EnemyEntries[type] = new EnemyConfigEntry(type, entry);
            }
        }

        /// <summary>
        /// Splits comma-separated names, trimming each and skipping empty ones, into a
        /// case-insensitive set.
        /// </summary>
        public static HashSet<string> ParseEnemyNameList(string list)
        {
            // OrdinalIgnoreCase makes "Jester" and "jester" one member, both when adding and when
            // calling Contains.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null, empty or whitespace-only input gives an empty set, which matches no name.
            if (string.IsNullOrWhiteSpace(list))
                return names;

            // For " Jester , ,Nutcracker,jester" the parts trim to "Jester", "", "Nutcracker" and
            // "jester"; the empty one is skipped and the last folds into the first, giving two
            // names.
            foreach (string part in list.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0)
                    names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Pairs a vanilla enemy type with its bool setting; both fields are readonly, and the live
        /// on/off value is read through configEntry.Value.
        /// </summary>
        internal sealed class EnemyConfigEntry
        {
            public readonly Type EnemyType;
            public readonly ConfigEntry<bool> configEntry;

            public EnemyConfigEntry(Type enemyType, ConfigEntry<bool> configEntry)
            {
                EnemyType = enemyType;
                this.configEntry = configEntry;
            }
        }
    }
}
