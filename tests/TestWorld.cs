/*
 * StartPlugin resets frames and objects and points BepInEx's config path at a new temp folder. It
 * can seed that folder's config file, then adds the plug-in to a DontDestroyOnLoad object and runs
 * one frame. LoadGameScene and SpawnEnemy build the round, the local player and the enemies on top
 * of that, and both reuse the bone chain from BuildModel. Tone and ToneClip make the test audio.
 * The assembly attribute turns off xUnit's parallel runs because all of these helpers write to
 * shared static state.
 */
using System;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using SkinwalkersCompat;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkinwalkersCompat.Tests
{
    /// <summary>Builds what the loader and the game would: the plug-in, the game scene, players and enemies.</summary>
    internal static class TestWorld
    {
        /// <summary>
        /// Tests read and seed the config under this name, so it must match the file the plug-in's
        /// config uses.
        /// </summary>
        public const string ConfigFileName = "RENRADEX.SkinwalkersCompat.cfg";

        /// <summary>Clears every object and starts the plug-in on a fresh config folder holding the given text.</summary>
        public static SkinwalkersCompatPlugin StartPlugin(string configText = "")
        {
            FramePump.Reset();
            // A new temp subdirectory on every start keeps one test's config out of the next. With
            // empty text no file is written, and the plug-in creates one with defaults.
            Paths.ConfigPath = Directory.CreateTempSubdirectory("skinwalkers").FullName;
            if (configText.Length > 0)
                File.WriteAllText(Path.Combine(Paths.ConfigPath, ConfigFileName), configText);
            var loaderObject = new GameObject("BepInEx_Manager");
            // This keeps the plug-in alive across the scene loads the tests perform.
            Object.DontDestroyOnLoad(loaderObject);
            var plugin = loaderObject.AddComponent<SkinwalkersCompatPlugin>();
            // One frame lets the plug-in's start-up run before the caller inspects it.
            FramePump.Step();
            return plugin;
        }

        /// <summary>Loads the game scene with its round objects and one local player, Alice, in suit 2.</summary>
        public static PlayerControllerB LoadGameScene()
        {
            SceneManager.LoadScene("SampleSceneRelay");
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            // The four suits fill indexes 0 to 3, so currentSuitID 2 below selects the third,
            // "Hazard".
            foreach (string suit in new[] { "Orange", "Green", "Hazard", "Pajama" })
                round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit });
            new GameObject("RoundManager").AddComponent<RoundManager>();

            var playerObject = new GameObject("Player");
            BuildModel(playerObject.transform);
            var player = playerObject.AddComponent<PlayerControllerB>();
            player.playerUsername = "Alice";
            player.isPlayerControlled = true;
            player.currentSuitID = 2;
            player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            player.gameplayCamera.transform.SetParent(playerObject.transform, false);
            round.allPlayerScripts = new[] { player };
            round.localPlayerController = player;
            // GameNetworkManager gets the same local player, so code reading from either source
            // finds it.
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;
            return player;
        }

        /// <summary>An enemy with a voice and a player-like skeleton, started by one frame.</summary>
        public static T SpawnEnemy<T>(EnemyType? type = null, Action<T>? beforeStart = null) where T : EnemyAI
        {
            var enemyObject = new GameObject(typeof(T).Name);
            // The enemy is placed 3 units along x, away from the player, who stays at the origin.
            enemyObject.transform.position = new Vector3(3f, 0f, 0f);
            Transform head = BuildModel(enemyObject.transform);
            var enemy = enemyObject.AddComponent<T>();
            enemy.enemyType = type;
            enemy.creatureVoice = new GameObject("Voice").AddComponent<AudioSource>();
            enemy.creatureVoice.transform.SetParent(enemyObject.transform, false);
            // Only masked enemies get the head bone assigned to headTransform.
            if (enemy is MaskedPlayerEnemy masked)
                masked.headTransform = head;
            // beforeStart runs before the frame step, so fields set there are already in place
            // when the enemy's start-up runs.
            beforeStart?.Invoke(enemy);
            FramePump.Step();
            return enemy;
        }

        /// <summary>ScavengerModel/metarig/spine.../spine.004 with a body renderer; returns the head bone.</summary>
        public static Transform BuildModel(Transform root)
        {
            Transform parent = root;
            // Each bone is parented to the one before it, forming a single chain; parent ends on
            // spine.004, the deepest bone, which is returned as the head.
            foreach (string bone in new[] { "ScavengerModel", "metarig", "spine", "spine.001", "spine.002", "spine.003", "spine.004" })
            {
                var child = new GameObject(bone).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            var body = new GameObject("LOD1");
            // The LOD1 renderer sits directly under ScavengerModel, beside metarig and not inside
            // the bone chain.
            body.transform.SetParent(root.Find("ScavengerModel"), false);
            body.AddComponent<SkinnedMeshRenderer>();
            return parent;
        }

        /// <summary>A 220 Hz tone at amplitude 0.3.</summary>
        public static float[] Tone(int rate, float seconds)
        {
            // For example, rate 16000 and 0.1 seconds give 1600 samples.
            var samples = new float[(int)(rate * seconds)];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = 0.3f * MathF.Sin(2f * MathF.PI * 220f * i / rate);
            return samples;
        }

        /// <summary>
        /// Builds interleaved data by repeating each mono sample once per channel: with 2 channels,
        /// i / channels maps indexes 0 and 1 to sample 0, and 2 and 3 to sample 1. The clip length
        /// is the per-channel count, mono.Length.
        /// </summary>
        public static AudioClip ToneClip(int rate, float seconds, int channels = 1)
        {
            float[] mono = Tone(rate, seconds);
            var data = new float[mono.Length * channels];
            for (int i = 0; i < data.Length; i++)
                data[i] = mono[i / channels];
            AudioClip clip = AudioClip.Create("tone", mono.Length, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
