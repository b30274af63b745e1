/*
 * Lives on the hidden object the plugin creates and survives scene loads. Each frame it turns
 * captured utterances into cached AudioClips, hands the newest one to the network manager for
 * upload once this client uploads to its host, and on the VoiceLineFrequency schedule lets a
 * random enabled enemy speak a cached clip on its creatureVoice. A played clip leaves the cache and
 * is destroyed once its playback has ended.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SkinwalkersCompat
{
    public class SkinwalkerModPersistent : MonoBehaviour
    {
        public static SkinwalkerModPersistent? Instance { get; private set; }

        private const int MAX_CACHED_CLIPS = 20;
        /// <summary>Seconds between voice lines at frequency 1; a frequency of 2 halves them.</summary>
        private const float MIN_VOICE_DELAY = 8f;
        private const float MAX_VOICE_DELAY = 20f;

        private readonly List<AudioClip> cachedClips = new List<AudioClip>();
        private readonly List<(AudioClip clip, float destroyAt)> pendingDestroys = new List<(AudioClip, float)>();
        private readonly List<EnemyAI> candidates = new List<EnemyAI>();
        private AudioClip? pendingUpload;
        private float nextVoiceTime = -1f;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            DrainCapturedVoices();
            UploadPendingClip();
            DestroyFinishedClips();
            TryPlayVoiceLine();
        }

        public void ClearCache()
        {
            foreach (AudioClip clip in cachedClips)
                Destroy(clip);
            cachedClips.Clear();
            pendingUpload = null;
            nextVoiceTime = -1f;
        }

        public bool CanAcceptSyncedClip() => cachedClips.Count < MAX_CACHED_CLIPS;

        public void AddSyncedRecordedClip(AudioClip clip)
        {
            if (clip != null)
                cachedClips.Add(clip);
        }

        /// <summary>Destroys the clip once it has played to its end from now.</summary>
        public void ScheduleDestroyAfterPlayback(AudioClip clip)
        {
            if (clip != null)
                pendingDestroys.Add((clip, Time.time + clip.length));
        }

        private void DrainCapturedVoices()
        {
            while (MemoryVoiceCapture.TryDequeue(out CapturedVoicePcm capture))
            {
                if (capture.Samples == null || capture.Samples.Length == 0 || capture.SampleRate <= 0)
                    continue;

                AudioClip clip = AudioClip.Create("SkinwalkerVoice_" + capture.SpeakerName, capture.Samples.Length, 1, capture.SampleRate, false);
                clip.SetData(capture.Samples, 0);

                // The oldest clip makes room when the cache is full.
                if (cachedClips.Count >= MAX_CACHED_CLIPS)
                {
                    if (pendingUpload == cachedClips[0])
                        pendingUpload = null;
                    Destroy(cachedClips[0]);
                    cachedClips.RemoveAt(0);
                }
                cachedClips.Add(clip);
                pendingUpload = clip;
            }
        }

        /// <summary>
        /// The newest own clip waits until this client uploads to its host; the network manager
        /// returns false only while its upload cooldown runs.
        /// </summary>
        private void UploadPendingClip()
        {
            var nm = SkinwalkerNetworkManager.Instance;
            if (pendingUpload == null || nm == null
                || !SkinwalkerNetworkManager.ShouldUploadToHost(nm.IsHostSession, nm.SyncWithHost, nm.IsHostSyncedPlaybackActive))
                return;

            if (!cachedClips.Contains(pendingUpload) || nm.TryUploadRecordedClipToHost(pendingUpload))
                pendingUpload = null;
        }

        private void DestroyFinishedClips()
        {
            for (int i = pendingDestroys.Count - 1; i >= 0; i--)
            {
                if (Time.time >= pendingDestroys[i].destroyAt)
                {
                    Destroy(pendingDestroys[i].clip);
                    pendingDestroys.RemoveAt(i);
                }
            }
        }

        private void TryPlayVoiceLine()
        {
            var nm = SkinwalkerNetworkManager.Instance;
            if (nm == null || RoundManager.Instance == null || nm.VoiceLineFrequency <= 0f)
                return;

            // A client that receives the host's playback leaves the choice of lines to the host.
            if (SkinwalkerNetworkManager.ShouldAcceptSyncedPlayback(nm.IsHostSession, nm.SyncWithHost, nm.IsHostSyncedPlaybackActive))
                return;

            if (nextVoiceTime < 0f)
            {
                ScheduleNextVoiceLine(nm.VoiceLineFrequency);
                return;
            }
            if (Time.time < nextVoiceTime)
                return;

            ScheduleNextVoiceLine(nm.VoiceLineFrequency);
            if (cachedClips.Count == 0)
                return;

            candidates.Clear();
            foreach (EnemyAI ai in RoundManager.Instance.SpawnedEnemies)
            {
                if (ai != null && !ai.isEnemyDead && ai.creatureVoice != null && IsEnemyEnabled(ai, nm))
                    candidates.Add(ai);
            }
            if (candidates.Count == 0)
                return;

            EnemyAI enemy = candidates[Random.Range(0, candidates.Count)];
            int index = Random.Range(0, cachedClips.Count);
            AudioClip clip = cachedClips[index];
            cachedClips.RemoveAt(index);
            PlayVoiceLine(enemy, clip, nm);
            ScheduleDestroyAfterPlayback(clip);
        }

        /// <summary>
        /// The haunting enemy is heard only by the player it haunts, so the host plays it locally
        /// only when that is the local player and otherwise sends it to the haunted client alone.
        /// </summary>
        private static void PlayVoiceLine(EnemyAI enemy, AudioClip clip, SkinwalkerNetworkManager nm)
        {
            ulong? onlyTarget = null;
            bool playLocally = true;
            if (enemy is DressGirlAI girl)
            {
                if (girl.hauntingPlayer == null)
                    return;
                onlyTarget = girl.hauntingPlayer.actualClientId;
                playLocally = StartOfRound.Instance != null && girl.hauntingPlayer == StartOfRound.Instance.localPlayerController;
            }

            if (playLocally)
            {
                enemy.creatureVoice!.PlayOneShot(clip);
                MaskedPresentation.NotifyVoicePlayback(enemy, clip);
            }

            if (nm.IsHostSession && nm.IsHostSyncedPlaybackActive)
                nm.BroadcastEnemyVoiceClip(enemy, clip, enemy.creatureVoice!.maxDistance, onlyTarget);

            SkinwalkerLogger.Log($"Voice line: enemy={enemy.name} clip={clip.name} length={clip.length:F1}s local={playLocally}");
        }

        private void ScheduleNextVoiceLine(float frequency)
            => nextVoiceTime = Time.time + Random.Range(MIN_VOICE_DELAY, MAX_VOICE_DELAY) / frequency;

        /// <summary>
        /// Vanilla types follow their own entry. Other enemies are matched by enemy name on the
        /// blacklist first, then the whitelist, then by where and when they appear.
        /// </summary>
        internal static bool IsEnemyEnabled(EnemyAI ai, SkinwalkerNetworkManager nm)
        {
            if (nm.EnemyEnabledDict.TryGetValue(ai.GetType(), out bool enabled))
                return enabled;

            string name = ai.enemyType != null && ai.enemyType.enemyName.Length > 0 ? ai.enemyType.enemyName : ai.GetType().Name;
            if (nm.ModdedEnemiesBlacklist.Contains(name))
                return false;
            if (nm.ModdedEnemiesWhitelist.Contains(name))
                return true;
            if (ai.enemyType == null)
                return nm.UnspecifiedModdedEnemies;
            if (!ai.enemyType.isOutsideEnemy)
                return nm.InsideModdedEnemies;
            return nm.OutsideModdedEnemies && (ai.enemyType.isDaytimeEnemy ? nm.DayTimeModdedEnemies : nm.NightTimeModdedEnemies);
        }
    }
}
