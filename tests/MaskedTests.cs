/*
 * Drives the game scene and the plugin to check how Masked enemies copy a player's look and how
 * they react to a voice line. One test gives the player MoreCompany cosmetics and head
 * attachments, spawns a Masked enemy and inspects what it copied. The other plays a synced
 * recorded clip and checks that the Masked head pulses and that a name label appears.
 */
using System.Collections.Generic;
using System.Linq;
using MoreCompany.Cosmetics;
using TMPro;
using UnityEngine;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class MaskedTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MaskedCopiesCosmeticsAttachmentsAndANaturalOneTheSuit(bool converted)
        {
            TestWorld.StartPlugin();
            var player = TestWorld.LoadGameScene();
            var hat = new GameObject("PartyHat");
            hat.AddComponent<MeshRenderer>();
            CosmeticRegistry.cosmeticInstances["partyhat"] = hat.AddComponent<CosmeticInstance>();
            // The list holds a duplicate and a blank id, yet exactly one "partyhat" must be
            // spawned.
            MoreCompany.MainClass.playerIdsAndCosmetics[0] = new List<string> { "partyhat", "partyhat", " " };
            // Attachments are parented under this spine bone; only the WizardBeard may be copied.
            Transform playerHead = player.transform.Find("ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/spine.004")!;
            foreach (string attachment in new[] { "WizardBeard", "HelmetLamp" })
            {
                var item = new GameObject(attachment);
                item.AddComponent<MeshRenderer>();
                item.transform.SetParent(playerHead, false);
            }

            var masked = TestWorld.SpawnEnemy<MaskedPlayerEnemy>(beforeStart: m => { if (converted) m.mimickingPlayer = player; });
            FramePump.Run(0.5f);

            // A mimicking Masked keeps -1 as its suit; otherwise suit 2 is chosen.
            Assert.Equal(converted ? -1 : 2, masked.suitId);
            var application = masked.GetComponentInChildren<CosmeticApplication>();
            Assert.Equal(new[] { "partyhat" }, application.spawnedCosmeticsIds);
            string[] names = masked.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToArray();
            Assert.Contains(names, n => n.StartsWith("WizardBeard"));
            Assert.DoesNotContain(names, n => n.StartsWith("HelmetLamp"));
            // The spawned cosmetic's renderer must be in meshRenderers so it is handled with the
            // Masked's own meshes.
            Assert.Contains(application.spawnedCosmetics[0].GetComponent<MeshRenderer>(), masked.meshRenderers);
        }

        [Fact]
        public void VoiceLinePulsesTheMaskedHeadAndTheLabelNamesThePlayer()
        {
            // Installed fresh here and set back to null at the end, so later tests don't see this
            // config.
            TalkingHeads.Plugin.Config = new TalkingHeads.PluginConfig();
            TestWorld.StartPlugin("[Voice Settings]\nVoiceLineFrequency = 20\n");
            TestWorld.LoadGameScene();
            var masked = TestWorld.SpawnEnemy<MaskedPlayerEnemy>();
            SkinwalkerModPersistent.Instance!.AddSyncedRecordedClip(TestWorld.ToneClip(16000, 3f));

            // Starts at the resting scale 1, so largest only goes up if the head grows.
            float largest = 1f;
            // Waits at most 120 frames for the first one-shot, then samples the head scale over 60
            // more frames.
            for (int frame = 0; frame < 120 && masked.creatureVoice!.PlayedOneShots.Count == 0; frame++)
                FramePump.Step();
            for (int frame = 0; frame < 60; frame++)
            {
                FramePump.Step();
                largest = Mathf.Max(largest, masked.headTransform!.localScale.x);
            }

            Assert.Single(masked.creatureVoice!.PlayedOneShots);
            Assert.InRange(largest, 1.2f, 1.8f);
            var label = Object.FindObjectsOfType<TextMeshPro>().Single();
            Assert.Equal("Alice", label.text);
            Assert.True(label.gameObject.activeSelf);

            // Four seconds outlasts the 3 s clip, so by then the head must be back at scale 1.
            FramePump.Run(4f);
            Assert.Equal(1f, masked.headTransform!.localScale.x, 3);
            TalkingHeads.Plugin.Config = null;
        }
    }
}
