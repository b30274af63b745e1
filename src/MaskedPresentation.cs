/*
 * Attaches a per-enemy controller to each Masked enemy through Harmony postfixes on four of its
 * methods. Voice playback reported through NotifyVoicePlayback queues pulses on that controller.
 * In each LateUpdate the controller turns the loudness of the clips still playing into a smoothed
 * extra scale on one head bone. It also places, orients or hides a world-space label showing the
 * name of the player the enemy mimics. Head scaling runs only while the reflection bridge can read
 * the scale speed and amplitude multiplier of the other head-animation add-on, and the controller
 * keeps the bone's rest scale so it can restore it.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;

namespace SkinwalkersCompat
{
    // Scales the Masked enemy's head while its voice plays and shows the mimicked
    // player's name above it. The nametag lives on its own GameObject.
    internal static class MaskedPresentation
    {
        /// <summary>
        /// Units per second that extraHeadScale moves toward its target when no add-on tuning is
        /// read; it is also the scale speed TryGetSettings reports by default.
        /// </summary>
        private const float DefaultHeadScaleResponse = 20f;
        /// <summary>
        /// World units between the head anchor and the label when the head is at rest scale.
        /// </summary>
        private const float NameHeightOffset = 0.56f;
        /// <summary>
        /// Extra label height per unit of added head scale, so a swollen head does not cover the
        /// tag.
        /// </summary>
        private const float NameHeadScaleLift = 0.24f;
        /// <summary>
        /// Labels farther than this from the camera are hidden; the check compares squared
        /// distances (24 × 24 = 576).
        /// </summary>
        private const float MaxNameDistance = 24f;
        /// <summary>
        /// Matched case-insensitively anywhere under the ScavengerModel/metarig hierarchy.
        /// </summary>
        private const string HeadBoneName = "spine.004";

        /// <summary>
        /// Non-null while hooks are installed, which makes Install a no-op on repeat calls.
        /// </summary>
        private static Harmony harmony;

        public static void Install()
        {
            if (harmony != null)
                return;

            try
            {
                // The handle is assigned before patching, so if a patch throws, the earlier
                // postfixes stay applied and later Install calls return early until Uninstall
                // runs.
                harmony = new Harmony("RENRADEX.SkinwalkersCompat.MaskedPresentation");
                // A target or postfix that cannot be resolved is skipped with a warning, and the
                // remaining hooks still install.
                PatchMaskedPostfix("Start", nameof(MaskedStartPostfix));
                PatchMaskedPostfix("SetEnemyOutside", nameof(MaskedSetEnemyOutsidePostfix));
                PatchMaskedPostfix("SetVisibilityOfMaskedEnemy", nameof(MaskedSetVisibilityPostfix));
                PatchMaskedPostfix("KillEnemy", nameof(MaskedKillEnemyPostfix));
                SkinwalkerLogger.Log("Installed MaskedPresentation hooks.");
            }
            catch (Exception ex)
            {
                SkinwalkerLogger.LogWarning($"Failed to install MaskedPresentation: {ex.Message}");
            }
        }

        public static void Uninstall()
        {
            if (harmony == null)
                return;

            try
            {
                // Unpatch errors are swallowed, and the finally block clears the handle in every
                // case so Install can run again.
                harmony.UnpatchSelf();
            }
            catch
            {
            }
            finally
            {
                harmony = null;
            }
        }

        internal static void NotifyVoicePlayback(EnemyAI enemy, AudioClip clip)
        {
            // Reports for other enemy types or without a clip are ignored.
            if (!(enemy is MaskedPlayerEnemy masked) || clip == null)
                return;

            // No controller is added and no pulse is queued unless the add-on's settings were
            // found, since UpdateHeadScale stays inactive without that tuning.
            if (!IsHeadScaleEnabled() || !TalkingHeadsBridge.IsAvailable())
                return;

            var controller = EnsureController(masked);
            controller.PlayVoiceClip(clip);
        }

        private static void PatchMaskedPostfix(string targetMethodName, string postfixMethodName)
        {
            // AccessTools.Method resolves methods of any visibility, so private game methods can
            // be hooked.
            var target = AccessTools.Method(typeof(MaskedPlayerEnemy), targetMethodName);
            var postfix = AccessTools.Method(typeof(MaskedPresentation), postfixMethodName);
            if (target == null || postfix == null)
            {
                SkinwalkerLogger.LogWarning($"MaskedPresentation skipped missing target {targetMethodName}.");
                return;
            }
            // Priority.Last runs this postfix after the other patches' postfixes on the same
            // method.
            var postfixHarmony = new HarmonyMethod(postfix) { priority = Priority.Last };
            harmony.Patch(target, postfix: postfixHarmony);
        }

        /// <summary>
        /// Start, SetEnemyOutside and SetVisibilityOfMaskedEnemy each make sure a controller
        /// exists; RefreshPresentation only rebinds the enemy reference, and all visible work
        /// happens in LateUpdate.
        /// </summary>
        private static void MaskedStartPostfix(MaskedPlayerEnemy __instance)
        {
            if (__instance != null)
                EnsureController(__instance).RefreshPresentation();
        }

        private static void MaskedSetEnemyOutsidePostfix(MaskedPlayerEnemy __instance)
        {
            if (__instance != null)
                EnsureController(__instance).RefreshPresentation();
        }

        private static void MaskedSetVisibilityPostfix(MaskedPlayerEnemy __instance)
        {
            if (__instance != null)
                EnsureController(__instance).RefreshPresentation();
        }

        /// <summary>
        /// On death the controller drops its pulses, puts the head back to baseline and hides the
        /// label at once instead of waiting for the next frame.
        /// </summary>
        private static void MaskedKillEnemyPostfix(MaskedPlayerEnemy __instance)
        {
            if (__instance != null)
                EnsureController(__instance).OnEnemyKilled();
        }

        /// <summary>
        /// Master switch for both features; a config entry that is not bound counts as off.
        /// </summary>
        private static bool IsMasterEnabled()
        {
            return SkinwalkerConfig.EnableRealisticMasked != null
                   && SkinwalkerConfig.EnableRealisticMasked.Value;
        }

        private static bool IsNameEnabled()
        {
            return IsMasterEnabled()
                   && SkinwalkerConfig.ShowMaskedPlayerNames != null
                   && SkinwalkerConfig.ShowMaskedPlayerNames.Value;
        }

        private static bool IsHeadScaleEnabled()
        {
            return IsMasterEnabled()
                   && SkinwalkerConfig.MaskedVoiceHeadScale != null
                   && SkinwalkerConfig.MaskedVoiceHeadScale.Value;
        }

        /// <summary>
        /// Defaults to 2.5 and clamps negatives to 0; 2.5 is the neutral value because
        /// UpdateHeadScale divides by it.
        /// </summary>
        private static float GetHeadScaleStrength()
        {
            return SkinwalkerConfig.MaskedVoiceHeadScaleStrength == null
                ? 2.5f
                : Mathf.Max(0f, SkinwalkerConfig.MaskedVoiceHeadScaleStrength.Value);
        }

        /// <summary>
        /// At most one controller is added per enemy GameObject, and later calls reuse it.
        /// </summary>
        private static MaskedPresentationController EnsureController(MaskedPlayerEnemy masked)
        {
            var controller = masked.GetComponent<MaskedPresentationController>();
            if (controller == null)
                controller = masked.gameObject.AddComponent<MaskedPresentationController>();
            return controller;
        }

        /// <summary>
        /// Per-enemy state for head pulses and the name label, driven each frame by LateUpdate.
        /// </summary>
        internal sealed class MaskedPresentationController : MonoBehaviour
        {
            /// <summary>
            /// Overlapping clips each keep their own pulse, and the loudest one decides the scale.
            /// </summary>
            private readonly List<VoicePulse> voicePulses = new List<VoicePulse>();

            private MaskedPlayerEnemy masked;
            private Transform headAnchor;
            private Transform headScaleTarget;
            /// <summary>
            /// Rest scale of the head bone; the head is scaled relative to this value, and it is
            /// written back when scaling ends.
            /// </summary>
            private Vector3 headScaleBaseline = Vector3.one;
            /// <summary>
            /// The value last written to the bone, used to detect when something else has changed
            /// the bone's scale since then.
            /// </summary>
            private Vector3 lastWrittenHeadScale = Vector3.one;
            private bool hasHeadScaleBaseline;
            private bool hasWrittenHeadScale;
            /// <summary>
            /// Last multiplier applied, where 1 means the bone is at baseline.
            /// </summary>
            private float appliedHeadScaleMultiplier = 1f;
            /// <summary>
            /// Smoothed added scale, where 0 is rest; the label also uses it to raise itself.
            /// </summary>
            private float extraHeadScale;

            private GameObject nameLabelObject;
            private TextMeshPro nameLabel;
            private string displayedName;
            /// <summary>
            /// Reused across frames and only grown, so reading samples does not allocate each
            /// frame.
            /// </summary>
            private float[] amplitudeBuffer;

            /// <summary>
            /// Each warning flag limits its message to one log per controller.
            /// </summary>
            private bool warnedAboutHeadBone;
            private bool warnedAboutLabel;

            /// <summary>
            /// Caches the enemy component on the same GameObject; RefreshPresentation repeats this
            /// if it is still null.
            /// </summary>
            private void Awake()
            {
                masked = GetComponent<MaskedPlayerEnemy>();
            }

            public void RefreshPresentation()
            {
                if (masked == null)
                    masked = GetComponent<MaskedPlayerEnemy>();
            }

            public void PlayVoiceClip(AudioClip clip)
            {
                // Clips of 10 ms or less are ignored.
                if (clip == null || clip.length <= 0.01f)
                    return;

                var now = Time.time;
                // The same clip reported twice within 50 ms adds only one pulse: reports at 10.00
                // s and 10.03 s give one pulse, but a report at 10.06 s adds a second.
                for (var index = voicePulses.Count - 1; index >= 0; index--)
                {
                    var pulse = voicePulses[index];
                    if (pulse.Clip == clip && now - pulse.StartTime < 0.05f)
                        return;
                }

                voicePulses.Add(new VoicePulse
                {
                    Clip = clip,
                    StartTime = now,
                    Duration = clip.length,
                });

                // Uses the network id in the log when one exists, and the Unity instance id
                // otherwise.
                var maskedId = masked != null && masked.NetworkObject != null
                    ? masked.NetworkObject.NetworkObjectId
                    : (uint)GetInstanceID();
                SkinwalkerLogger.Log($"[MaskedPresentation] Masked #{maskedId} voice head pulse queued (duration={clip.length:F2}s).");
            }

            public void OnEnemyKilled()
            {
                // Writing a multiplier of 1 restores the stored baseline rather than forcing a
                // unit scale.
                voicePulses.Clear();
                extraHeadScale = 0f;
                ApplyHeadScale(1f);
                HideNameLabel();
            }

            /// <summary>
            /// LateUpdate runs after Unity's animation pass for the frame, so the scale written
            /// here is the one that gets rendered.
            /// </summary>
            private void LateUpdate()
            {
                if (masked == null)
                    return;

                // A dead enemy gets no new pulses, so the head relaxes back to rest.
                if (masked.isEnemyDead)
                    voicePulses.Clear();

                UpdateHeadScale();
                UpdateNameLabel();
            }

            private void OnDisable()
            {
                HideNameLabel();
            }

            /// <summary>
            /// The label is created as a separate scene object rather than a child of the enemy, so
            /// it has to be destroyed here explicitly.
            /// </summary>
            private void OnDestroy()
            {
                RestoreHeadScale();
                if (nameLabelObject != null)
                {
                    UnityEngine.Object.Destroy(nameLabelObject);
                    nameLabelObject = null;
                    nameLabel = null;
                }
            }

            /// <summary>
            /// Takes the loudest capped amplitude among live pulses as the target, then moves
            /// extraHeadScale toward it at the tuned speed. Example: tuning speed 20 at 60 fps
            /// allows steps of about 0.33 per frame.
            /// </summary>
            private void UpdateHeadScale()
            {
                var wantedExtraScale = 0f;
                var now = Time.time;
                var strength = GetHeadScaleStrength();
                var tuningAvailable = TalkingHeadsBridge.TryGetSettings(out var tuningScaleSpeed, out var tuningAmplitudeMultiplier);
                var active = tuningAvailable && IsHeadScaleEnabled() && !masked.isEnemyDead;
                // Scale speed from the add-on is clamped to 1–200 units per second.
                var scaleResponse = tuningAvailable ? Mathf.Clamp(tuningScaleSpeed, 1f, 200f) : DefaultHeadScaleResponse;
                // Example: an add-on multiplier of 2.5 with strength 5 gives 2.5 × (5 / 2.5) = 5.
                // Without tuning the gain is 0, so the head never grows.
                var strengthScale = tuningAvailable ? Mathf.Max(0f, tuningAmplitudeMultiplier) * (strength / 2.5f) : 0f;

                for (var index = voicePulses.Count - 1; index >= 0; index--)
                {
                    var pulse = voicePulses[index];
                    var elapsed = now - pulse.StartTime;
                    // Finished or destroyed clips are removed even while scaling is inactive, so
                    // the list cannot grow without bound.
                    if (pulse.Clip == null || elapsed >= pulse.Duration)
                    {
                        voicePulses.RemoveAt(index);
                        continue;
                    }

                    if (!active || strengthScale <= 0f)
                        continue;

                    // Fraction of the clip already played, which picks where in the clip to
                    // sample.
                    var progress = Mathf.Clamp01(elapsed / pulse.Duration);
                    var amplitude = ReadVoiceAmplitude(pulse.Clip, progress, elapsed);
                    // The added scale per pulse is capped at the configured maximum, clamped to
                    // 0–2, or at 0.8 by default.
                    var maxAddedScale = SkinwalkerConfig.MaskedVoiceHeadScaleMax != null
                        ? Mathf.Clamp(SkinwalkerConfig.MaskedVoiceHeadScaleMax.Value, 0f, 2f)
                        : 0.8f;
                    // Example: an RMS of 0.2 with gain 2.5 gives 0.5, under the 0.8 cap, so that
                    // pulse wants 0.5 added scale.
                    wantedExtraScale = Mathf.Max(
                        wantedExtraScale,
                        Mathf.Min(amplitude * strengthScale, maxAddedScale));
                }

                if (!active)
                    wantedExtraScale = 0f;

                // Smoothing toward 0 also brings the head back to rest after the voice stops or
                // scaling is turned off.
                extraHeadScale = Mathf.MoveTowards(
                    extraHeadScale,
                    wantedExtraScale,
                    scaleResponse * Time.deltaTime);
                ApplyHeadScale(1f + extraHeadScale);
            }

            /// <summary>
            /// Returns the RMS of up to 512 sample frames starting at the clip's current progress,
            /// clamped to 0–1.
            /// </summary>
            private float ReadVoiceAmplitude(AudioClip clip, float progress, float elapsed)
            {
                if (clip == null || clip.samples <= 0 || clip.channels <= 0)
                    return FallbackAmplitude(elapsed);

                var channels = clip.channels;
                // Short clips are read whole; GetData fills interleaved values, so the buffer
                // holds frames × channels.
                var chunkSamples = Mathf.Min(512, clip.samples);
                var chunkValues = chunkSamples * channels;
                if (amplitudeBuffer == null || amplitudeBuffer.Length < chunkValues)
                    amplitudeBuffer = new float[chunkValues];

                // Example: 48000 frames gives maxStart 47488, and progress 0.5 reads from frame
                // 23744.
                var maxStart = Mathf.Max(0, clip.samples - chunkSamples);
                var startSample = Mathf.Clamp(Mathf.RoundToInt(progress * maxStart), 0, maxStart);
                var readOk = false;
                try
                {
                    // A thrown exception and a false return both fall back to the synthetic
                    // amplitude.
                    readOk = clip.GetData(amplitudeBuffer, startSample);
                }
                catch
                {
                    readOk = false;
                }

                if (!readOk)
                    return FallbackAmplitude(elapsed);

                // Only the first chunkValues entries are summed, because the reused buffer may be
                // larger.
                double sumSquares = 0;
                for (var index = 0; index < chunkValues; index++)
                {
                    double sample = amplitudeBuffer[index];
                    sumSquares += sample * sample;
                }

                var rms = (float)Math.Sqrt(sumSquares / Math.Max(1, chunkValues));
                return Mathf.Clamp01(rms);
            }

            /// <summary>
            /// Synthetic amplitude used when the samples cannot be read, wobbling between 0.108 and
            /// 0.15.
            /// </summary>
            private static float FallbackAmplitude(float elapsed)
            {
                var wave = 0.72f + 0.28f * Mathf.Sin(elapsed * 23f) * Mathf.Sin(elapsed * 23f);
                return 0.15f * wave;
            }

            // ===== Talking-Heads-style local head scaling =============================================

            private void ApplyHeadScale(float multiplier)
            {
                // Scales the bone to baseline × multiplier and tracks enough state to restore the
                // baseline later without overwriting changes made by other code.
                var target = ResolveHeadScaleTarget();
                if (target == null)
                    return;

                // Multipliers are floored at 0.05, and values within 0.0005 of 1 count as a return
                // to rest.
                multiplier = Mathf.Max(0.05f, multiplier);
                var returningToBaseline = Mathf.Abs(multiplier - 1f) < 0.0005f;
                // If the bone is already at rest and this controller has written nothing since,
                // the bone is left untouched.
                if (returningToBaseline && Mathf.Abs(appliedHeadScaleMultiplier - 1f) < 0.0005f && !hasWrittenHeadScale)
                    return;

                var current = target.localScale;
                if (!hasHeadScaleBaseline)
                {
                    // First capture = the bone's rest scale. Guard against capturing a
                    // transient non-finite scale from a stray animation pass.
                    headScaleBaseline = IsFinite(current) ? current : Vector3.one;
                    hasHeadScaleBaseline = true;
                }
                else if (hasWrittenHeadScale && (current - lastWrittenHeadScale).sqrMagnitude > 0.000001f)
                {
                    // Some other system rewrote the bone scale since our last frame. Adopt the
                    // new baseline unless it is non-finite, so our returned scale stays finite.
                    if (IsFinite(current))
                        headScaleBaseline = current;
                }
                else if (!hasWrittenHeadScale && IsFinite(current))
                {
                    // Until this controller writes a scale, the baseline follows the bone's
                    // current scale on each call.
                    headScaleBaseline = current;
                }

                // A return to rest writes the baseline itself rather than baseline × 1, avoiding
                // drift from rounding.
                var desired = returningToBaseline
                    ? headScaleBaseline
                    : headScaleBaseline * multiplier;
                if (IsFinite(desired))
                {
                    target.localScale = desired;
                    lastWrittenHeadScale = desired;
                }

                // After a return to rest, hasWrittenHeadScale is false, so repeated calls with 1
                // stop at the early return.
                appliedHeadScaleMultiplier = returningToBaseline ? 1f : multiplier;
                hasWrittenHeadScale = !returningToBaseline;
            }

            private static bool IsFinite(Vector3 value)
            {
                return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
                       && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
            }

            /// <summary>
            /// Writes the baseline back only if the bone still holds the last value written here,
            /// then clears all scaling state.
            /// </summary>
            private void RestoreHeadScale()
            {
                var target = headScaleTarget;
                if (target != null && hasHeadScaleBaseline && hasWrittenHeadScale
                    && (target.localScale - lastWrittenHeadScale).sqrMagnitude <= 0.000001f
                    && IsFinite(headScaleBaseline))
                {
                    target.localScale = headScaleBaseline;
                }

                hasHeadScaleBaseline = false;
                hasWrittenHeadScale = false;
                appliedHeadScaleMultiplier = 1f;
                lastWrittenHeadScale = Vector3.one;
                extraHeadScale = 0f;
            }

            /// <summary>
            /// Prefers the spine.004 bone and falls back to headTransform; the result is cached
            /// once found.
            /// </summary>
            private Transform ResolveHeadScaleTarget()
            {
                if (headScaleTarget != null)
                    return headScaleTarget;

                var metarig = ResolveMetarig();
                headScaleTarget = FindChildExactName(metarig, HeadBoneName);
                if (headScaleTarget == null)
                    headScaleTarget = masked != null ? masked.headTransform : null;

                if (headScaleTarget == null && !warnedAboutHeadBone)
                {
                    warnedAboutHeadBone = true;
                    SkinwalkerLogger.LogWarning("[MaskedPresentation] Could not find spine.004 or headTransform on a Masked enemy.");
                }

                // A newly resolved bone needs its own baseline captured on the next write.
                hasHeadScaleBaseline = false;
                return headScaleTarget;
            }

            /// <summary>
            /// Unlike the scale target, the label anchor prefers headTransform and falls back to
            /// the bone.
            /// </summary>
            private Transform ResolveHeadAnchor()
            {
                if (headAnchor != null)
                    return headAnchor;
                if (masked != null && masked.headTransform != null)
                {
                    headAnchor = masked.headTransform;
                    return headAnchor;
                }
                headAnchor = FindChildExactName(ResolveMetarig(), HeadBoneName);
                return headAnchor;
            }

            /// <summary>
            /// Returns null when the expected child path is absent.
            /// </summary>
            private Transform ResolveMetarig()
            {
                if (masked == null)
                    return null;
                var scavengerRoot = masked.transform.Find("ScavengerModel");
                return scavengerRoot != null ? scavengerRoot.Find("metarig") : null;
            }

            /// <summary>
            /// Depth-first search that returns the first case-insensitive name match, including the
            /// root itself.
            /// </summary>
            private static Transform FindChildExactName(Transform root, string wantedName)
            {
                if (root == null)
                    return null;
                if (string.Equals(root.name, wantedName, StringComparison.OrdinalIgnoreCase))
                    return root;

                for (var index = 0; index < root.childCount; index++)
                {
                    var found = FindChildExactName(root.GetChild(index), wantedName);
                    if (found != null)
                        return found;
                }
                return null;
            }

            // ===== Overhead name tag ==================================================================

            private void UpdateNameLabel()
            {
                // Each failed condition hides the label but keeps it for reuse.
                if (!IsNameEnabled() || masked == null || masked.isEnemyDead || !MaskedCosmeticMimicry.GetMaskedEnemyEnabled(masked))
                {
                    HideNameLabel();
                    return;
                }

                // The label shows the name of the player that the cosmetic mimicry code selects
                // for this enemy.
                var targetPlayer = MaskedCosmeticMimicry.SelectTargetPlayer(masked);
                var username = targetPlayer != null ? targetPlayer.playerUsername : null;
                if (string.IsNullOrWhiteSpace(username))
                {
                    HideNameLabel();
                    return;
                }

                // A missing anchor or camera hides the label for this frame.
                var anchor = ResolveHeadAnchor();
                var camera = ResolveLocalCamera();
                if (anchor == null || camera == null)
                {
                    HideNameLabel();
                    return;
                }

                // Float well above even the scaled head so stronger pulses cannot reach the
                // tag; the small lift leaves a stable margin around max strength.
                var labelPosition = anchor.position + Vector3.up * (NameHeightOffset + extraHeadScale * NameHeadScaleLift);
                // With extraHeadScale at the default 0.8 cap, the label sits 0.56 + 0.8 × 0.24 =
                // 0.752 units above the anchor.
                var cameraPosition = camera.transform.position;
                // The occlusion ray aims at the head anchor rather than the raised label.
                if ((labelPosition - cameraPosition).sqrMagnitude > MaxNameDistance * MaxNameDistance
                    || IsOccludedFromCamera(cameraPosition, anchor.position))
                {
                    HideNameLabel();
                    return;
                }

                // When label creation fails, the method returns without showing anything and tries
                // again next frame.
                if (!EnsureNameLabel())
                    return;
                if (!nameLabelObject.activeSelf)
                    nameLabelObject.SetActive(true);

                // Only rewrite (and force-rebuild the mesh for) the tag when the player
                // changes — otherwise this is a zero-allocation per-frame transform update.
                if (!string.Equals(displayedName, username, StringComparison.Ordinal))
                {
                    // Rich text is turned off so a username's tag syntax shows as plain
                    // characters.
                    displayedName = username;
                    nameLabel.richText = false;
                    nameLabel.text = username;
                    nameLabel.ForceMeshUpdate();
                }

                nameLabelObject.transform.position = labelPosition;
                // The label's forward axis points from the camera through the label, using the
                // camera's up vector so it stays upright on screen.
                var toCamera = labelPosition - camera.transform.position;
                if (toCamera.sqrMagnitude > 0.0001f)
                    nameLabelObject.transform.rotation = Quaternion.LookRotation(toCamera, camera.transform.up);
            }

            // TextMeshPro with autosizing inside a 80x10 unit rect at transform scale 0.025.
            private bool EnsureNameLabel()
            {
                // Created lazily on first need and then reused.
                if (nameLabelObject != null && nameLabel != null)
                    return true;

                try
                {
                    var labelObject = new GameObject("SkinwalkersCompat_MaskedNameLabel", typeof(RectTransform));
                    var label = labelObject.AddComponent<TextMeshPro>();
                    // Matches the font of the crewmates' own name tags when one can be found.
                    var playerFont = ResolvePlayerNameFont();
                    if (playerFont != null)
                        label.font = playerFont;
                    label.fontSize = 36f;
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 18f;
                    label.fontSizeMax = 36f;
                    label.enableWordWrapping = false;
                    label.alignment = TextAlignmentOptions.Center;
                    label.overflowMode = TextOverflowModes.Overflow;
                    label.richText = false;
                    label.color = new Color(1f, 0.96f, 0.82f, 0.98f);
                    label.outlineColor = new Color32(0, 0, 0, 255);
                    label.outlineWidth = 0.22f;
                    label.rectTransform.sizeDelta = new Vector2(80f, 10f);
                    label.transform.localScale = Vector3.one * 0.025f;
                    label.ForceMeshUpdate();

                    var renderer = label.GetComponent<Renderer>();
                    if (renderer != null)
                    {
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        renderer.receiveShadows = false;
                    }

                    nameLabelObject = labelObject;
                    nameLabel = label;
                    // Clearing displayedName forces the text to be written on the next update.
                    displayedName = null;
                    // A successful creation lets a later failure be logged again.
                    warnedAboutLabel = false;
                    var maskedId = masked != null && masked.NetworkObject != null ? masked.NetworkObject.NetworkObjectId : (uint)GetInstanceID();
                    SkinwalkerLogger.Log($"[MaskedPresentation] Masked #{maskedId} overhead name label created.");
                    return true;
                }
                catch (Exception ex)
                {
                    if (!warnedAboutLabel)
                    {
                        warnedAboutLabel = true;
                        SkinwalkerLogger.LogWarning("[MaskedPresentation] Failed to create name label: " + ex.Message);
                    }
                    return false;
                }
            }

            // Crewmate name tags render in the font of the local player's username canvas.
            private static TMP_FontAsset ResolvePlayerNameFont()
            {
                // Uses the first text component with a font on the local player's username canvas,
                // inactive ones included, and the TextMeshPro default otherwise.
                var fallback = TMP_Settings.defaultFontAsset;
                var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                var canvas = localPlayer != null ? localPlayer.usernameCanvas : null;
                if (canvas == null)
                    return fallback;

                foreach (var text in canvas.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (text != null && text.font != null)
                        return text.font;
                }

                return fallback;
            }

            private static Camera ResolveLocalCamera()
            {
                // Camera order: the spectate camera while the local player is dead, then the
                // active gameplay camera, then Camera.main, and finally the spectate camera.
                var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (localPlayer != null && localPlayer.isPlayerDead
                    && StartOfRound.Instance != null && StartOfRound.Instance.spectateCamera != null)
                {
                    return StartOfRound.Instance.spectateCamera;
                }
                if (localPlayer != null && localPlayer.gameplayCamera != null
                    && localPlayer.gameplayCamera.gameObject.activeInHierarchy && localPlayer.gameplayCamera.enabled)
                {
                    return localPlayer.gameplayCamera;
                }
                if (Camera.main != null)
                    return Camera.main;
                return StartOfRound.Instance != null ? StartOfRound.Instance.spectateCamera : null;
            }

            private void HideNameLabel()
            {
                // Deactivates the label rather than destroying it, so it can be shown again next
                // frame.
                if (nameLabelObject != null && nameLabelObject.activeSelf)
                    nameLabelObject.SetActive(false);
            }

            /// <summary>
            /// Returns true only when world geometry lies between the camera and the head.
            /// </summary>
            private bool IsOccludedFromCamera(Vector3 cameraPosition, Vector3 targetPosition)
            {
                var startOfRound = StartOfRound.Instance;
                if (startOfRound == null || masked == null)
                    return false;

                // Within 0.4 units (0.16 squared) the label is never treated as occluded.
                if ((targetPosition - cameraPosition).sqrMagnitude <= 0.16f)
                    return false;

                // Keep the tag visible through the enemy's own model, but occlude it when
                // world geometry blocks the line from camera to head.
                if (!Physics.Linecast(cameraPosition,
                        targetPosition,
                        out var hit,
                        startOfRound.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                // Only the first hit is examined; a hit on the enemy's own hierarchy counts as not
                // occluded.
                return hit.collider != null && !hit.collider.transform.IsChildOf(masked.transform);
            }

            /// <summary>
            /// One queued voice clip with its start time and length.
            /// </summary>
            private sealed class VoicePulse
            {
                public AudioClip Clip;
                public float StartTime;
                public float Duration;
            }
        }

        /// <summary>
        /// Reads the other head-animation add-on's scale speed and amplitude multiplier through
        /// reflection, without a compile-time reference.
        /// </summary>
        private static class TalkingHeadsBridge
        {
            private const BindingFlags StaticDeclared = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            private const BindingFlags InstanceAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            private static bool initialized;
            private static bool available;
            private static bool loggedDetection;
            private static PropertyInfo pluginConfigProp;
            private static FieldInfo pluginInstanceField;
            private static FieldInfo pluginConfigField;
            private static PropertyInfo scaleSpeedProp;
            private static PropertyInfo amplitudeMultProp;

            private static void EnsureInitialized()
            {
                if (initialized)
                    return;

                // Set before the lookup, so a failed or partial lookup is never retried.
                initialized = true;
                try
                {
                    var pluginType = AccessTools.TypeByName("TalkingHeads.Plugin");
                    if (pluginType == null)
                        return;

                    // Two layouts are supported: a static Config property, or a static _instance
                    // field holding an instance _config field.
                    pluginConfigProp = pluginType.GetProperty("Config", StaticDeclared);
                    Type configType = pluginConfigProp?.PropertyType;
                    if (configType == null)
                    {
                        pluginInstanceField = pluginType.GetField("_instance", StaticDeclared);
                        pluginConfigField = pluginType.GetField("_config", InstanceAll);
                        configType = pluginConfigField?.FieldType;
                    }

                    if (configType == null)
                        return;

                    scaleSpeedProp = configType.GetProperty("ScaleSpeed", InstanceAll);
                    amplitudeMultProp = configType.GetProperty("AmplitudeMultiplier", InstanceAll);
                    // The bridge is available only when both settings properties exist.
                    available = scaleSpeedProp != null && amplitudeMultProp != null;
                }
                catch
                {
                    available = false;
                }
            }

            /// <summary>
            /// Cached after the first call; reports whether the settings type was found, not
            /// whether a config instance exists yet.
            /// </summary>
            public static bool IsAvailable()
            {
                EnsureInitialized();
                return available;
            }

            public static bool TryGetSettings(out float scaleSpeed, out float amplitudeMultiplier)
            {
                // Callers receive these defaults whenever the method returns false.
                scaleSpeed = DefaultHeadScaleResponse;
                amplitudeMultiplier = 2.5f;
                EnsureInitialized();
                if (!available)
                    return false;

                try
                {
                    object config = null;
                    // The config is read on every call, so changes to the add-on's settings take
                    // effect on the next frame.
                    if (pluginConfigProp != null)
                    {
                        config = pluginConfigProp.GetValue(null);
                    }
                    else if (pluginInstanceField != null && pluginConfigField != null)
                    {
                        var instance = pluginInstanceField.GetValue(null);
                        if (instance != null)
                            config = pluginConfigField.GetValue(instance);
                    }

                    if (config == null)
                        return false;

                    // Convert.ToSingle accepts any numeric property type; a conversion failure
                    // returns false.
                    scaleSpeed = Convert.ToSingle(scaleSpeedProp.GetValue(config));
                    amplitudeMultiplier = Convert.ToSingle(amplitudeMultProp.GetValue(config));

                    // The detection message is logged once, at the first successful read.
                    if (!loggedDetection)
                    {
                        loggedDetection = true;
                        SkinwalkerLogger.Log($"[MaskedPresentation] Detected TalkingHeads (ScaleSpeed={scaleSpeed:F1}, AmplitudeMultiplier={amplitudeMultiplier:F2}); syncing Masked head scaling.");
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
