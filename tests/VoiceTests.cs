/*
 * Tests the voice pipeline end to end. Microphone audio is fed through DissonanceComms, time is
 * advanced with FramePump.Run, and the one-shot clips each enemy's creatureVoice played are
 * inspected. Other tests check which enemies stay silent because of config, death or the
 * modded-enemy filters, which IsEnemyEnabled checks directly. FastVoiceLines sets frequency 20 so
 * that lines arrive within the short simulated runs.
 */
using System;
using Dissonance;
using UnityEngine;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class VoiceTests
    {
        private const string FastVoiceLines = "[Voice Settings]\nVoiceLineFrequency = 20\n";

        /// <summary>
        /// Comms is stepped one frame so it has started before any audio is fed.
        /// </summary>
        private static DissonanceComms StartComms()
        {
            var comms = new GameObject("DissonanceSetup").AddComponent<DissonanceComms>();
            FramePump.Step();
            return comms;
        }

        [Fact]
        public void CapturedUtteranceIsSpokenByAnEnemyAtItsLengthAndRateThenDestroyed()
        {
            TestWorld.StartPlugin(FastVoiceLines);
            TestWorld.LoadGameScene();
            var enemy = TestWorld.SpawnEnemy<FlowermanAI>();
            // This is a 1.75 s buffer at 24 kHz: 0.25 s of silence, a 1 s tone covering samples
            // 6000 to 30000, then 0.5 s of silence.
            var voice = new float[24000 + 18000];
            TestWorld.Tone(24000, 1f).CopyTo(voice, 6000);
            StartComms().FeedMicrophone(voice, 24000);

            FramePump.Run(1.5f);

            var (clip, _) = Assert.Single(enemy.creatureVoice!.PlayedOneShots);
            Assert.Equal(24000, clip.frequency);
            // The clip keeps the 24 kHz rate and holds the tone's 24000 samples plus at most 480
            // more, which is 20 ms at 24 kHz.
            Assert.InRange(clip.samples, 24000, 24000 + 480);
            // After more time has passed, the clip that was played must have been destroyed.
            FramePump.Run(1.2f);
            Assert.True(clip == null);
        }

        [Fact]
        public void SilenceAndTooShortSoundsMakeNoClip()
        {
            TestWorld.StartPlugin(FastVoiceLines);
            TestWorld.LoadGameScene();
            var enemy = TestWorld.SpawnEnemy<FlowermanAI>();
            var comms = StartComms();
            // Three seconds of zeros, then a 0.1 s tone (1600 samples) padded to one second;
            // neither may become a clip.
            comms.FeedMicrophone(new float[48000], 16000);
            var click = new float[16000];
            TestWorld.Tone(16000, 0.1f).CopyTo(click, 0);
            comms.FeedMicrophone(click, 16000);

            FramePump.Run(2f);

            Assert.Empty(enemy.creatureVoice!.PlayedOneShots);
        }

        [Fact]
        public void DisabledDeadAndBlacklistedEnemiesStaySilent()
        {
            // Lurker is both blacklisted and whitelisted in a different case, and the enemy must
            // stay silent, so the blacklist wins.
            TestWorld.StartPlugin(FastVoiceLines + "[Monster Voices]\nFlowermanAI = false\n[Modded Enemies]\nModdedEnemiesBlacklist = Lurker\nModdedEnemiesWhitelist = lurker\n");
            TestWorld.LoadGameScene();
            var disabled = TestWorld.SpawnEnemy<FlowermanAI>();
            var blacklisted = TestWorld.SpawnEnemy<ModdedEnemy>(new EnemyType { enemyName = "Lurker" });
            var dead = TestWorld.SpawnEnemy<JesterAI>();
            dead.isEnemyDead = true;
            // A clip is placed straight in the cache so each enemy has something it could speak.
            SkinwalkerModPersistent.Instance!.AddSyncedRecordedClip(TestWorld.ToneClip(16000, 0.5f));

            FramePump.Run(3f);

            Assert.Empty(disabled.creatureVoice!.PlayedOneShots);
            Assert.Empty(blacklisted.creatureVoice!.PlayedOneShots);
            Assert.Empty(dead.creatureVoice!.PlayedOneShots);
        }

        /// <summary>Outside enemies need the day or night flag matching their kind; the whitelist overrides the flags.</summary>
        [Theory]
        [InlineData(null, false, false, "", "Unspecified", true)]
        [InlineData(null, false, false, "", "", false)]
        [InlineData("Lurker", false, false, "", "Inside", true)]
        [InlineData("Lurker", false, false, "", "Outside,DayTime,NightTime,Unspecified", false)]
        [InlineData("Lurker", true, true, "", "Outside,DayTime", true)]
        [InlineData("Lurker", true, true, "", "Outside,NightTime", false)]
        [InlineData("Lurker", true, false, "", "Outside,NightTime", true)]
        [InlineData("Lurker", true, false, "", "DayTime,NightTime", false)]
        [InlineData("Lurker", true, false, "LURKER", "", true)]
        [InlineData(null, false, false, "ModdedEnemy", "", true)]
        public void ModdedEnemyFilters(string? enemyName, bool outside, bool daytime, string whitelist, string flagsOn, bool expected)
        {
            string config = FastVoiceLines + "[Modded Enemies]\nModdedEnemiesWhitelist = " + whitelist + "\n";
            // Each of the five flags is written True only if it is named in flagsOn; for example
            // "Outside,DayTime" sets OutsideModdedEnemies and DayTimeModdedEnemies to True and the
            // rest to False.
            foreach (string flag in new[] { "Inside", "Outside", "DayTime", "NightTime", "Unspecified" })
                config += flag + "ModdedEnemies = " + (Array.IndexOf(flagsOn.Split(','), flag) >= 0) + "\n";
            TestWorld.StartPlugin(config);
            TestWorld.LoadGameScene();
            // A null type gives an enemy with no EnemyType; the rows expect it to follow the
            // Unspecified flag, and the "ModdedEnemy" whitelist row matches it by class name.
            EnemyType? type = enemyName == null ? null : new EnemyType { enemyName = enemyName, isOutsideEnemy = outside, isDaytimeEnemy = daytime };
            var enemy = TestWorld.SpawnEnemy<ModdedEnemy>(type);

            Assert.Equal(expected, SkinwalkerModPersistent.IsEnemyEnabled(enemy, SkinwalkerNetworkManager.Instance!));
        }

        /// <summary>
        /// A bare EnemyAI subclass that goes through the modded-enemy rules.
        /// </summary>
        public class ModdedEnemy : EnemyAI
        {
        }
    }
}
