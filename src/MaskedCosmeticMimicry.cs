/*
 * Makes a masked enemy look like a real player by hooking four of its methods with Harmony
 * postfixes: Start and SetEnemyOutside schedule a deferred apply through a per-enemy
 * MaskedCosmeticMimicController, while SetVisibilityOfMaskedEnemy and KillEnemy only resync
 * visibility. An apply picks a player, optionally copies that player's suit, has MoreCompanyBridge
 * spawn the player's add-on cosmetics on the enemy's metarig by reflection, and clones other
 * renderer-bearing attachments from the player's rig onto the matching masked bones. Each clone is
 * stripped of behaviours, physics, audio and network parts, moved off the hidden layer and rebound
 * to the masked skeleton. The controller owns the clones, remembers what it last applied so repeat
 * calls can be skipped, and mirrors the enemy's enabled flag onto every clone and add-on cosmetic
 * renderer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SkinwalkersCompat
{
    internal static class MaskedCosmeticMimicry
    {
        /// <summary>
        /// Objects on this layer are moved to DefaultVisibleLayer in clones and add-on cosmetics,
        /// so a part that is hidden on the player's own body still renders on the enemy.
        /// </summary>
        private const int HiddenLocalPlayerLayer = 23;
        private const int DefaultVisibleLayer = 0;
        /// <summary>
        /// Multiplies the local scale of each add-on cosmetic spawned on the enemy, so a cosmetic
        /// with local scale (1, 1, 1) ends up at (0.38, 0.38, 0.38).
        /// </summary>
        private const float MoreCompanyMaskedScaleMult = 0.38f;

        /// <summary>
        /// Read by reflection in GetMaskedEnemyEnabled; it is null if the field cannot be found,
        /// and that method then reports the enemy as enabled.
        /// </summary>
        private static readonly FieldInfo EnemyEnabledField =
            AccessTools.Field(typeof(MaskedPlayerEnemy), "enemyEnabled");

        /// <summary>
        /// Names of top-level ScavengerModel children that are never cloned as attachments;
        /// matching is exact but ignores case.
        /// </summary>
        private static readonly HashSet<string> SkippedScavengerModelChildren =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "metarig",
                "LOD1",
                "LOD2",
                "LOD3",
                "BetaBadge",
                "LevelSticker",
                "ArmsOnly",
                "ScavengerModel",
                "PlayerModel",
                "Mesh",
                "ScanNode"
            };

        /// <summary>
        /// Substrings that exclude a transform from cloning when they appear anywhere in its name,
        /// ignoring case; for example "LeftFlashlightMount" is excluded because it contains
        /// "Flashlight".
        /// </summary>
        private static readonly string[] ExcludedNameTokens =
        {
            "ItemHolder",
            "LocalItem",
            "ServerItem",
            "BetaBadge",
            "LevelSticker",
            "Camera",
            "Visor",
            "Helmet",
            "Blood",
            "Decal",
            "Spray",
            "Audio",
            "Voice",
            "NameTag",
            "Billboard",
            "ScanNode",
            "Collider",
            "Trigger",
            "Footstep",
            "ReservedItem",
            "Holster",
            "HUD",
            "BeltBag",
            "Jetpack",
            "MaskContainer",
            "ComedyMask",
            "TragedyMask",
            "HeadMask",
            "Flashlight",
            "Walkie"
        };

        /// <summary>
        /// A non-null value marks the hooks as installed; Install and Uninstall both check it
        /// first.
        /// </summary>
        private static Harmony harmony;

        /// <summary>
        /// Repeat calls do nothing once the Harmony instance exists. A failure is logged as a
        /// warning and not rethrown, so the mod keeps loading without the mimicry hooks.
        /// </summary>
        public static void Install()
        {
            if (harmony != null)
            {
                return;
            }

            try
            {
                harmony = new Harmony("RENRADEX.SkinwalkersCompat.MaskedCosmeticMimicry");
                PatchMaskedPostfix("Start", nameof(MaskedStartPostfix));
                PatchMaskedPostfix("SetEnemyOutside", nameof(MaskedSetEnemyOutsidePostfix));
                PatchMaskedPostfix("SetVisibilityOfMaskedEnemy", nameof(MaskedSetVisibilityPostfix));
                PatchMaskedPostfix("KillEnemy", nameof(MaskedKillEnemyPostfix));
                SkinwalkerLogger.Log("Installed MaskedCosmeticMimicry hooks.");
            }
            catch (Exception ex)
            {
                SkinwalkerLogger.LogWarning("Failed to install MaskedCosmeticMimicry: " + ex.Message);
            }
        }

        public static void Uninstall()
        {
            if (harmony == null)
            {
                return;
            }

            try
            {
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

        /// <summary>
        /// Patches one MaskedPlayerEnemy method by name with a postfix from this class, which can
        /// be private. If either method cannot be resolved, only that hook is skipped with a
        /// warning and the other hooks still install.
        /// </summary>
        private static void PatchMaskedPostfix(string targetMethodName, string postfixMethodName)
        {
            MethodInfo target = AccessTools.Method(typeof(MaskedPlayerEnemy), targetMethodName);
            MethodInfo postfix = AccessTools.Method(typeof(MaskedCosmeticMimicry), postfixMethodName);
            if (target == null || postfix == null)
            {
                SkinwalkerLogger.LogWarning(
                    "MaskedCosmeticMimicry skipped missing target " + targetMethodName + ".");
                return;
            }

            // Priority.Last makes this postfix run after other postfixes on the same method, so it
            // sees the enemy after their changes.
            HarmonyMethod postfixMethod = new HarmonyMethod(postfix) { priority = Priority.Last };
            harmony.Patch(target, postfix: postfixMethod);
        }

        /// <summary>
        /// Waits two frames instead of one before applying, which gives the rest of the enemy's
        /// setup time to settle, for example a mimickingPlayer assignment made after Start.
        /// </summary>
        private static void MaskedStartPostfix(MaskedPlayerEnemy __instance)
        {
            if (!IsEnabled() || __instance == null)
            {
                return;
            }

            MaskedCosmeticMimicController controller = EnsureController(__instance);
            controller.ScheduleApply(waitExtraFrame: true);
        }

        /// <summary>
        /// Going in or out of the facility schedules a fresh apply after one frame; an unchanged
        /// target and suit is later caught by the skip check in ApplyMimicry.
        /// </summary>
        private static void MaskedSetEnemyOutsidePostfix(MaskedPlayerEnemy __instance)
        {
            if (!IsEnabled() || __instance == null)
            {
                return;
            }

            MaskedCosmeticMimicController controller = EnsureController(__instance);
            controller.ScheduleApply(waitExtraFrame: false);
        }

        /// <summary>
        /// Only an enemy that already has a controller is touched: no controller is added here, so
        /// visibility changes before the first apply do nothing.
        /// </summary>
        private static void MaskedSetVisibilityPostfix(MaskedPlayerEnemy __instance)
        {
            if (!IsEnabled() || __instance == null)
            {
                return;
            }

            MaskedCosmeticMimicController controller =
                __instance.GetComponent<MaskedCosmeticMimicController>();
            if (controller != null)
            {
                controller.SyncVisibility();
            }
        }

        /// <summary>
        /// After death the enemy's enabled flag is read again, so the clones and add-on cosmetics
        /// follow the body's visibility.
        /// </summary>
        private static void MaskedKillEnemyPostfix(MaskedPlayerEnemy __instance)
        {
            if (!IsEnabled() || __instance == null)
            {
                return;
            }

            MaskedCosmeticMimicController controller =
                __instance.GetComponent<MaskedCosmeticMimicController>();
            if (controller != null)
            {
                controller.SyncVisibility();
            }
        }

        /// <summary>
        /// Both config entries must exist and be true; a missing entry counts as off.
        /// </summary>
        private static bool IsEnabled()
        {
            return SkinwalkerConfig.EnableRealisticMasked != null &&
                   SkinwalkerConfig.EnableRealisticMasked.Value &&
                   SkinwalkerConfig.MaskedMimicPlayerCosmetics != null &&
                   SkinwalkerConfig.MaskedMimicPlayerCosmetics.Value;
        }

        /// <summary>
        /// Reuses the existing controller so each enemy keeps one controller that owns its clones
        /// and applied state.
        /// </summary>
        private static MaskedCosmeticMimicController EnsureController(
            MaskedPlayerEnemy masked)
        {
            MaskedCosmeticMimicController controller =
                masked.GetComponent<MaskedCosmeticMimicController>();
            if (controller == null)
            {
                controller = masked.gameObject.AddComponent<MaskedCosmeticMimicController>();
            }

            return controller;
        }

        /// <summary>
        /// A null enemy reads as false; a missing field, or a read that throws, reads as true, so
        /// clones stay visible when the flag cannot be read.
        /// </summary>
        internal static bool GetMaskedEnemyEnabled(MaskedPlayerEnemy masked)
        {
            if (masked == null)
            {
                return false;
            }

            if (EnemyEnabledField != null)
            {
                try
                {
                    return (bool)EnemyEnabledField.GetValue(masked);
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the player whose looks the enemy copies, or null when none can be found. With no
        /// round data, or no controlled or dead players, it falls back to the local player.
        /// </summary>
        internal static PlayerControllerB SelectTargetPlayer(MaskedPlayerEnemy masked)
        {
            if (masked == null)
            {
                return null;
            }

            // An enemy that is mimicking a player always copies that player, with no hashing.
            if (masked.mimickingPlayer != null)
            {
                return masked.mimickingPlayer;
            }

            StartOfRound start = StartOfRound.Instance;
            if (start == null || start.allPlayerScripts == null)
            {
                return GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
            }

            List<PlayerControllerB> candidates =
                new List<PlayerControllerB>(start.allPlayerScripts.Length);
            for (int i = 0; i < start.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = start.allPlayerScripts[i];
                // Dead players stay candidates along with controlled ones; empty slots that are
                // neither are left out.
                if (p != null && (p.isPlayerControlled || p.isPlayerDead))
                {
                    candidates.Add(p);
                }
            }

            if (candidates.Count == 0)
            {
                return GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
            }

            // Stable order + deterministic pick so server and every client
            // resolve the same cosmetics for this masked instance.
            candidates.Sort(delegate (PlayerControllerB a, PlayerControllerB b)
            {
                return a.playerClientId.CompareTo(b.playerClientId);
            });

            // The pick depends only on the map seed, the network object id and the list sorted by
            // client id. For example, if client 1 is an empty slot, client 3 is dead and clients 0
            // and 2 are controlled, the list is [0, 2, 3], and a hash whose remainder mod 3 is 1
            // picks client 2. Without a NetworkObject the local instance ID is used.
            ulong seed = (uint)start.randomMapSeed;
            ulong actorId = masked.NetworkObject != null
                ? masked.NetworkObject.NetworkObjectId
                : (uint)masked.GetInstanceID();

            ulong hash = (actorId * 0x9E3779B1UL) ^
                         (seed * 0x85EBCA77UL) ^ 0x9E3779B97F4A7C15UL;
            // The remainder is always below the count, so the index is in range.
            int pick = (int)(hash % (ulong)candidates.Count);
            return candidates[pick];
        }

        /// <summary>
        /// Runs from the controller's deferred routine. The work is skipped when the target,
        /// conversion state and suit all match the last apply; otherwise the suit is set, add-on
        /// cosmetics are applied, third-party attachments are recloned, the enemy's renderer lists
        /// are refreshed, and the applied state is saved.
        /// </summary>
        internal static void ApplyMimicry(
            MaskedPlayerEnemy masked,
            MaskedCosmeticMimicController controller)
        {
            if (!IsEnabled() || masked == null || controller == null)
            {
                return;
            }

            PlayerControllerB target = SelectTargetPlayer(masked);
            if (target == null)
            {
                return;
            }

            // Captured once and stored, so a later conversion of a natural enemy counts as a
            // change and triggers a full reapply.
            bool wasConvertedSnapshot = masked.mimickingPlayer != null;
            ulong targetClientId = target.playerClientId;
            // Until the first complete apply HasApplied is false, and the defaults of
            // ulong.MaxValue and int.MinValue keep the other fields from matching by chance.
            if (controller.HasApplied &&
                controller.AppliedClientId == targetClientId &&
                controller.AppliedWasConverted == wasConvertedSnapshot &&
                controller.AppliedSuitId == target.currentSuitID)
            {
                controller.SyncVisibility();
                return;
            }

            int appliedSuit = -1;
            // Only a natural enemy gets the player's suit; a converted one keeps its own. A result
            // of -1 is logged as "keep".
            if (!wasConvertedSnapshot &&
                SkinwalkerConfig.MaskedMimicMatchSuit != null &&
                SkinwalkerConfig.MaskedMimicMatchSuit.Value)
            {
                appliedSuit = TryApplyPlayerSuit(masked, target);
            }

            Transform maskedModel = masked.transform.Find("ScavengerModel");
            Transform maskedMetarig = maskedModel != null
                ? maskedModel.Find("metarig")
                : null;
            // Without a metarig the apply stops before saving any state, so HasApplied stays false
            // and a later scheduled apply tries again, though the suit may already have changed.
            if (maskedMetarig == null)
            {
                return;
            }

            // The add-on cosmetics go first, so the clone pass below can recognise them and leave
            // them out of the bone index and out of the cloning.
            int moreCompanyCosmetics = MoreCompanyBridge.ApplyCosmetics(maskedMetarig, target);
            int thirdPartyAttachments = CloneThirdPartyCosmetics(
                maskedModel, maskedMetarig, target, controller);

            // Must come after cloning, so that the enemy's skinnedMeshRenderers and meshRenderers
            // arrays include the new clones and add-on cosmetics, inactive ones included.
            RefreshMaskedRenderers(masked);

            // The skip check compares against these values on the next apply, and SyncVisibility
            // then matches the new renderers to the enemy's current enabled state.
            controller.HasApplied = true;
            controller.AppliedClientId = targetClientId;
            controller.AppliedWasConverted = wasConvertedSnapshot;
            controller.AppliedSuitId = target.currentSuitID;
            controller.SyncVisibility();
            ulong actorId = masked.NetworkObject != null
                ? masked.NetworkObject.NetworkObjectId
                : (uint)masked.GetInstanceID();
            SkinwalkerLogger.Log(
                "[MaskedCosmetics] Masked #" + actorId +
                " (" + (wasConvertedSnapshot ? "converted" : "natural") + ") " +
                "mimicking '" + target.playerUsername + "' " +
                "(clientId=" + targetClientId +
                ", suit=" + (appliedSuit >= 0 ? appliedSuit.ToString() : "keep") +
                ", moreCompany=" + moreCompanyCosmetics +
                ", thirdParty=" + thirdPartyAttachments + ").");
        }

        /// <summary>
        /// Returns the suit id that was applied, or -1 when round data is missing, the id falls
        /// outside the unlockables list, or SetSuit throws. For example, a list of 4 unlockables
        /// accepts ids 0 to 3.
        /// </summary>
        private static int TryApplyPlayerSuit(MaskedPlayerEnemy masked, PlayerControllerB target)
        {
            try
            {
                StartOfRound start = StartOfRound.Instance;
                if (start == null || start.unlockablesList == null ||
                    start.unlockablesList.unlockables == null)
                {
                    return -1;
                }

                int suitId = target.currentSuitID;
                if (suitId < 0 || suitId >= start.unlockablesList.unlockables.Count)
                {
                    return -1;
                }

                masked.SetSuit(suitId);
                return suitId;
            }
            catch (Exception ex)
            {
                SkinwalkerLogger.LogWarning(
                    "[MaskedCosmetics] Failed to apply suit " +
                    target.currentSuitID + ": " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Replaces both renderer arrays with every renderer under the enemy, including inactive
        /// ones. A failure is only logged, and the arrays keep their previous contents.
        /// </summary>
        private static void RefreshMaskedRenderers(MaskedPlayerEnemy masked)
        {
            try
            {
                masked.skinnedMeshRenderers =
                    masked.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                masked.meshRenderers =
                    masked.gameObject.GetComponentsInChildren<MeshRenderer>(true);
            }
            catch (Exception ex)
            {
                SkinwalkerLogger.LogWarning(
                    "[MaskedCosmetics] Failed to refresh masked renderers: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns how many attachments were cloned in this pass. Clones from the previous apply
        /// are released first so repeated applies do not stack copies. Both rigs are walked by
        /// matching relative path, and each player child with no counterpart on the enemy is a
        /// candidate attachment.
        /// </summary>
        private static int CloneThirdPartyCosmetics(
            Transform maskedModel,
            Transform maskedMetarig,
            PlayerControllerB target,
            MaskedCosmeticMimicController controller)
        {
            // MoreCompany cosmetics are applied by ApplyCosmetics on the masked's own
            // CosmeticApplication, so they are not cloned here.
            controller.ClearThirdPartyClones();

            Transform playerModelRoot = target.transform.Find("ScavengerModel");
            Transform playerMetarig = playerModelRoot != null
                ? playerModelRoot.Find("metarig")
                : null;
            // A player without its own ScavengerModel/metarig yields nothing to clone and 0 is
            // returned.
            if (playerModelRoot == null || playerMetarig == null)
            {
                return 0;
            }

            // Index the masked rig by full path and by bone name (fallback)
            // so cloned renderers can be re-bound to the masked rig's bones
            // instead of the original player's.
            Dictionary<string, Transform> maskedBonesByPath =
                new Dictionary<string, Transform>(StringComparer.Ordinal);
            Dictionary<string, Transform> maskedBonesByName =
                new Dictionary<string, Transform>(StringComparer.Ordinal);
            // The metarig itself is stored under the empty path, and its descendants under paths
            // relative to it, such as "spine/spine.001". Player paths are built the same way, so a
            // path string identifies the same bone on both rigs.
            IndexBones(maskedMetarig, string.Empty, maskedBonesByPath, maskedBonesByName);

            int cloned = 0;
            CloneBoneChildrenRecursive(
                playerMetarig,
                string.Empty,
                maskedBonesByPath,
                maskedBonesByName,
                controller,
                ref cloned);

            // Top-level ScavengerModel children outside the skeleton.
            for (int i = 0; i < playerModelRoot.childCount; i++)
            {
                Transform child = playerModelRoot.GetChild(i);
                if (child == null || !child.gameObject.activeSelf)
                {
                    continue;
                }

                // These checks are in order of cost: the set lookup and the check for an existing
                // child with that name come before the component searches in ShouldSkipTransform.
                if (SkippedScavengerModelChildren.Contains(child.name))
                {
                    continue;
                }

                // A child the enemy already has under the same name is part of the shared body,
                // not an attachment.
                if (maskedModel.Find(child.name) != null)
                {
                    continue;
                }

                if (ShouldSkipTransform(child))
                {
                    continue;
                }

                // Must own a renderer somewhere.
                if (!HasAnyMeshRenderer(child))
                {
                    continue;
                }

                // Top-level attachments are parented to the enemy's ScavengerModel, which mirrors
                // where they sit on the player.
                GameObject attachment = CreateSanitizedClone(
                    child.gameObject, maskedModel, child, maskedBonesByName, controller);
                if (attachment != null)
                {
                    cloned++;
                }
            }

            return cloned;
        }

        /// <summary>
        /// Depth-first walk over a rig. byPath keeps the last transform seen for a repeated path,
        /// while byName keeps the first transform seen for a repeated name, so name-based rebinding
        /// prefers the bone nearest the root along the walk.
        /// </summary>
        private static void IndexBones(
            Transform current,
            string path,
            Dictionary<string, Transform> byPath,
            Dictionary<string, Transform> byName)
        {
            byPath[path] = current;

            if (!byName.ContainsKey(current.name))
            {
                byName[current.name] = current;
            }

            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                // Skip our own clones — binding a cosmetic to another cosmetic
                // would be wrong and would let one attachment chain into the
                // next indefinitely.
                if (child.GetComponent<MaskedMimickedCosmeticTag>() != null)
                {
                    continue;
                }

                // Add-on cosmetics on the enemy rig are left out of the index, so player paths
                // never match them and nothing gets bound to them.
                if (MoreCompanyBridge.IsMoreCompanyCosmetic(child))
                {
                    continue;
                }

                string childPath = string.IsNullOrEmpty(path)
                    ? child.name
                    : path + "/" + child.name;
                IndexBones(child, childPath, byPath, byName);
            }
        }

        /// <summary>
        /// Walks the player rig alongside the enemy rig. A child whose path exists on the enemy is
        /// a shared bone and is descended into; any other child is an attachment candidate and is
        /// cloned under the enemy bone at the current path. For example, if the player has
        /// "spine/Hat" and the enemy has "spine" but no "Hat", Hat is cloned under the enemy's
        /// "spine".
        /// </summary>
        private static void CloneBoneChildrenRecursive(
            Transform sourceBone,
            string path,
            Dictionary<string, Transform> maskedBonesByPath,
            Dictionary<string, Transform> maskedBonesByName,
            MaskedCosmeticMimicController controller,
            ref int clonedCount)
        {
            // This is null when the enemy has no bone at this path, and then every non-matching
            // child at this level is skipped by the check below.
            maskedBonesByPath.TryGetValue(path, out Transform maskedBoneParent);

            for (int i = 0; i < sourceBone.childCount; i++)
            {
                Transform childSourceBone = sourceBone.GetChild(i);
                if (childSourceBone == null || !childSourceBone.gameObject.activeSelf)
                {
                    continue;
                }

                string childPath = string.IsNullOrEmpty(path)
                    ? childSourceBone.name
                    : path + "/" + childSourceBone.name;

                // Matching masked bone -> recurse so nested attachments get the
                // same treatment at their correct depth.
                if (maskedBonesByPath.ContainsKey(childPath))
                {
                    CloneBoneChildrenRecursive(
                        childSourceBone,
                        childPath,
                        maskedBonesByPath,
                        maskedBonesByName,
                        controller,
                        ref clonedCount);
                    // A shared bone is never cloned itself; only its unmatched descendants are.
                    continue;
                }

                if (maskedBoneParent == null)
                {
                    continue;
                }

                if (MoreCompanyBridge.IsMoreCompanyCosmetic(childSourceBone))
                {
                    continue;
                }

                if (ShouldSkipTransform(childSourceBone))
                {
                    continue;
                }

                if (!HasAnyMeshRenderer(childSourceBone))
                {
                    continue;
                }

                GameObject attachment = CreateSanitizedClone(
                    childSourceBone.gameObject,
                    maskedBoneParent,
                    childSourceBone,
                    maskedBonesByName,
                    controller);
                if (attachment != null)
                {
                    clonedCount++;
                }
            }
        }

        /// <summary>
        /// Returns true when the name contains an excluded token, or when the transform or any
        /// descendant, active or not, holds a networked, grabbable, player, corpse, scan,
        /// interaction, camera, audio listener or add-on cosmetic component. One such child is
        /// enough to reject the whole subtree.
        /// </summary>
        private static bool ShouldSkipTransform(Transform candidate)
        {
            if (candidate == null)
            {
                return true;
            }

            string name = candidate.name;
            // The tokens are substrings, so a token such as "HUD" also rejects any longer name
            // that contains it.
            for (int i = 0; i < ExcludedNameTokens.Length; i++)
            {
                if (name.IndexOf(
                        ExcludedNameTokens[i],
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (candidate.GetComponentInChildren<NetworkObject>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<GrabbableObject>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<PlayerControllerB>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<DeadBodyInfo>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<ScanNodeProperties>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<InteractTrigger>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<Camera>(true) != null)
            {
                return true;
            }

            if (candidate.GetComponentInChildren<AudioListener>(true) != null)
            {
                return true;
            }

            if (MoreCompanyBridge.ContainsMoreCompanyCosmetic(candidate))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only MeshRenderer and SkinnedMeshRenderer count, and inactive descendants are included.
        /// A subtree that holds only other kinds of renderer is not cloned.
        /// </summary>
        private static bool HasAnyMeshRenderer(Transform root)
        {
            return root.GetComponentInChildren<MeshRenderer>(true) != null ||
                   root.GetComponentInChildren<SkinnedMeshRenderer>(true) != null;
        }

        /// <summary>
        /// Returns the tagged, sanitized and tracked copy, or null when any step throws. The copy's
        /// name ends in "_MaskedMimic".
        /// </summary>
        private static GameObject CreateSanitizedClone(
            GameObject source,
            Transform targetParent,
            Transform sourceTransform,
            Dictionary<string, Transform> maskedBonesByName,
            MaskedCosmeticMimicController controller)
        {
            try
            {
                // The parent's space is used, and the source's local position, rotation and scale
                // are copied next, so the clone keeps the same offset from the matching enemy bone
                // that the original has from the player bone.
                GameObject attachment = Object.Instantiate(source, targetParent, false);
                attachment.name = source.name + "_MaskedMimic";

                attachment.transform.localPosition = sourceTransform.localPosition;
                attachment.transform.localRotation = sourceTransform.localRotation;
                attachment.transform.localScale = sourceTransform.localScale;
                // Activated because the copy may come from a hidden source, and the enemy's
                // visibility is applied later through SyncVisibility.
                attachment.SetActive(true);

                // The tag goes on before sanitizing, so SanitizeCloneComponents keeps it.
                // IndexBones then skips the clone, so a later apply does not treat it as a bone.
                attachment.AddComponent<MaskedMimickedCosmeticTag>();
                SanitizeCloneComponents(attachment, maskedBonesByName);
                controller.TrackThirdPartyClone(attachment);

                return attachment;
            }
            catch (Exception ex)
            {
                SkinwalkerLogger.LogWarning(
                    "[MaskedCosmetics] Failed to clone third-party cosmetic '" +
                    source.name + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Keeps transforms, the tag, mesh filters and renderers. Network behaviours, audio
        /// sources, cameras, audio listeners and physics or canvas types are removed, as is any
        /// MonoBehaviour whose type name does not start with "UnityEngine.". Other built-in Unity
        /// components are kept.
        /// </summary>
        private static void SanitizeCloneComponents(
            GameObject root,
            Dictionary<string, Transform> maskedBonesByName)
        {
            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                if (component == null || component is Transform ||
                    component is MaskedMimickedCosmeticTag)
                {
                    continue;
                }

                Type compType = component.GetType();
                string typeName = compType.FullName ?? string.Empty;

                if (component is MeshFilter || component is Renderer)
                {
                    continue;
                }

                if (component is NetworkBehaviour ||
                    component is AudioSource ||
                    component is Camera ||
                    component is AudioListener ||
                    IsPhysicsOrUiType(compType))
                {
                    Object.DestroyImmediate(component);
                    continue;
                }

                if (component is MonoBehaviour &&
                    !typeName.StartsWith("UnityEngine.", StringComparison.Ordinal))
                {
                    Object.DestroyImmediate(component);
                }
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                GameObject go = transforms[i].gameObject;
                // Only the hidden layer is changed; every other layer stays as it was on the
                // player.
                if (go.layer == HiddenLocalPlayerLayer)
                {
                    go.layer = DefaultVisibleLayer;
                }
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                renderer.enabled = true;

                // A renderer that was set to cast shadows only is switched to render normally, so
                // the enemy shows it as a visible mesh.
                if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                }

                // Rebind skinned meshes from the player's rig to the masked
                // metarig. Without this, bones resolve to player transforms
                // that have nothing to do with the masked body's animation.
                SkinnedMeshRenderer smr = renderer as SkinnedMeshRenderer;
                if (smr != null)
                {
                    RebindSkinnedMeshBones(smr, maskedBonesByName);
                }
            }
        }

        /// <summary>
        /// Walks the base-type chain, so derived types match; for example a BoxCollider matches
        /// through its base class UnityEngine.Collider.
        /// </summary>
        private static bool IsPhysicsOrUiType(Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                string fullName = current.FullName;
                if (fullName == "UnityEngine.Collider" ||
                    fullName == "UnityEngine.Collider2D" ||
                    fullName == "UnityEngine.Rigidbody" ||
                    fullName == "UnityEngine.Rigidbody2D" ||
                    fullName == "UnityEngine.Joint" ||
                    fullName == "UnityEngine.Canvas")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Remaps the root bone and each bone to the first enemy transform with the same name.
        /// Bones with no match keep pointing at their original transforms, so a renderer that uses
        /// a custom bone still follows that bone only.
        /// </summary>
        private static void RebindSkinnedMeshBones(
            SkinnedMeshRenderer smr,
            Dictionary<string, Transform> maskedBonesByName)
        {
            if (smr == null || maskedBonesByName == null || maskedBonesByName.Count == 0)
            {
                return;
            }

            if (smr.rootBone != null &&
                maskedBonesByName.TryGetValue(smr.rootBone.name, out Transform remappedRoot))
            {
                smr.rootBone = remappedRoot;
            }

            Transform[] bones = smr.bones;
            if (bones == null || bones.Length == 0)
            {
                return;
            }

            // For example, with bones [spine, spine.001, customBone], the first two are swapped
            // for enemy bones and customBone is kept.
            bool anyChanged = false;
            Transform[] rebound = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Transform original = bones[i];
                if (original != null &&
                    maskedBonesByName.TryGetValue(original.name, out Transform replacement))
                {
                    rebound[i] = replacement;
                    if (replacement != original)
                    {
                        anyChanged = true;
                    }
                }
                else
                {
                    rebound[i] = original;
                }
            }

            // The bones array is only written back when at least one entry changed.
            if (anyChanged)
            {
                smr.bones = rebound;
            }
        }

        /// <summary>
        /// A marker with no members. IndexBones uses it to tell clones apart from real bones, and
        /// SanitizeCloneComponents explicitly keeps it.
        /// </summary>
        internal sealed class MaskedMimickedCosmeticTag : MonoBehaviour
        {
        }

        /// <summary>
        /// Added once per enemy by EnsureController. It defers and coalesces apply requests,
        /// records the last applied target and suit, owns the cloned attachments, and toggles their
        /// renderers and the add-on cosmetics with the enemy's enabled flag.
        /// </summary>
        internal sealed class MaskedCosmeticMimicController : MonoBehaviour
        {
            private readonly List<GameObject> thirdPartyClones = new List<GameObject>();
            private Coroutine applyRoutine;
            private MaskedPlayerEnemy masked;

            public bool HasApplied { get; set; }
            /// <summary>
            /// An unset sentinel, so the skip check in ApplyMimicry cannot match a real client id
            /// before the first apply.
            /// </summary>
            public ulong AppliedClientId { get; set; } = ulong.MaxValue;
            public bool AppliedWasConverted { get; set; }
            public int AppliedSuitId { get; set; } = int.MinValue;

            private void Awake()
            {
                masked = GetComponent<MaskedPlayerEnemy>();
            }

            /// <summary>
            /// Unity does not allow a coroutine to start on an inactive object, so the request is
            /// dropped while the controller is inactive.
            /// </summary>
            public void ScheduleApply(bool waitExtraFrame)
            {
                if (!isActiveAndEnabled)
                {
                    return;
                }

                // A pending apply is cancelled and restarted, so several hook calls within a frame
                // or two lead to a single apply.
                if (applyRoutine != null)
                {
                    StopCoroutine(applyRoutine);
                }

                applyRoutine = StartCoroutine(ApplyDeferred(waitExtraFrame));
            }

            /// <summary>
            /// Waits one frame, or two when asked, and then applies unless the enemy is gone or
            /// dead.
            /// </summary>
            private IEnumerator ApplyDeferred(bool waitExtraFrame)
            {
                yield return null;
                if (waitExtraFrame)
                {
                    yield return null;
                }

                // Cleared before the apply runs, so a ScheduleApply call made during the apply
                // starts a new routine instead of stopping this one.
                applyRoutine = null;

                if (masked == null)
                {
                    masked = GetComponent<MaskedPlayerEnemy>();
                }

                if (masked != null && !masked.isEnemyDead)
                {
                    MaskedCosmeticMimicry.ApplyMimicry(masked, this);
                }
            }

            public void TrackThirdPartyClone(GameObject clone)
            {
                if (clone != null)
                {
                    thirdPartyClones.Add(clone);
                }
            }

            /// <summary>
            /// Destroy only takes effect at the end of the frame, so old clones are first taken off
            /// the rig; the renderer refresh of the same apply then no longer finds them.
            /// </summary>
            public void ClearThirdPartyClones()
            {
                for (int i = thirdPartyClones.Count - 1; i >= 0; i--)
                {
                    GameObject clone = thirdPartyClones[i];
                    if (clone != null)
                    {
                        clone.transform.SetParent(null, false);
                        Destroy(clone);
                    }
                }

                thirdPartyClones.Clear();
            }

            /// <summary>
            /// Reads the enemy's enabled flag, drops entries for clones that were destroyed
            /// elsewhere, and sets every clone renderer and every add-on cosmetic renderer to that
            /// flag.
            /// </summary>
            public void SyncVisibility()
            {
                if (masked == null)
                {
                    masked = GetComponent<MaskedPlayerEnemy>();
                    if (masked == null)
                    {
                        return;
                    }
                }

                // True when the flag cannot be read; see GetMaskedEnemyEnabled.
                bool visible = MaskedCosmeticMimicry.GetMaskedEnemyEnabled(masked);

                for (int i = thirdPartyClones.Count - 1; i >= 0; i--)
                {
                    GameObject clone = thirdPartyClones[i];
                    if (clone == null)
                    {
                        thirdPartyClones.RemoveAt(i);
                        continue;
                    }

                    Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        if (renderers[r] != null)
                        {
                            renderers[r].enabled = visible;
                        }
                    }
                }

                Transform model = masked.transform.Find("ScavengerModel");
                Transform metarig = model != null ? model.Find("metarig") : null;
                if (metarig != null)
                {
                    MoreCompanyBridge.SyncVisibility(metarig, visible);
                }
            }

            /// <summary>
            /// Releases the clones when the controller goes away, so none are left in the tracked
            /// list.
            /// </summary>
            private void OnDestroy()
            {
                ClearThirdPartyClones();
            }
        }

        /// <summary>
        /// Reaches the cosmetics add-on purely by reflection, so no compile-time reference to it is
        /// needed. Every public member first calls EnsureInitialized, and when the add-on or a
        /// required member is missing they return false, 0, or do nothing.
        /// </summary>
        private static class MoreCompanyBridge
        {
            private static bool initialized;
            private static bool available;
            private static Type mainClassType;
            private static Type cosmeticApplicationType;
            private static Type cosmeticInstanceType;
            private static Type cosmeticRegistryType;
            private static Type? parentTypeEnum;
            private static FieldInfo? playerIdsAndCosmeticsField;
            private static FieldInfo? locallySelectedCosmeticsField;
            private static MethodInfo? getCosmeticsToSyncMethod;
            private static FieldInfo? appParentTypeField;
            private static FieldInfo? appDetachedHeadField;
            private static FieldInfo? appSpawnedCosmeticsField;
            private static FieldInfo? appSpawnedCosmeticsIdsField;
            private static MethodInfo? appClearCosmeticsMethod;
            private static MethodInfo? appApplyCosmeticMethod;
            private static MethodInfo? appRefreshPositionsMethod;
            private static object? parentTypeMaskedEnemyValue;

            /// <summary>
            /// Resolves the add-on's types and members once. The flag is set before the lookups, so
            /// a lookup that throws is not retried and the bridge stays disabled.
            /// </summary>
            private static void EnsureInitialized()
            {
                if (initialized)
                {
                    return;
                }

                initialized = true;

                try
                {
                    mainClassType = AccessTools.TypeByName("MoreCompany.MainClass");
                    cosmeticApplicationType =
                        AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticApplication");
                    cosmeticInstanceType =
                        AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticInstance");
                    cosmeticRegistryType =
                        AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticRegistry");
                    parentTypeEnum =
                        AccessTools.TypeByName("MoreCompany.Cosmetics.ParentType");

                    // The registry type is optional and only feeds the local-player fallbacks; the
                    // other four types are required.
                    if (mainClassType == null ||
                        cosmeticApplicationType == null ||
                        cosmeticInstanceType == null ||
                        parentTypeEnum == null)
                    {
                        available = false;
                        return;
                    }

                    playerIdsAndCosmeticsField = AccessTools.Field(
                        mainClassType, "playerIdsAndCosmetics");
                    locallySelectedCosmeticsField = cosmeticRegistryType != null
                        ? AccessTools.Field(cosmeticRegistryType, "locallySelectedCosmetics")
                        : null;
                    getCosmeticsToSyncMethod = cosmeticRegistryType != null
                        ? AccessTools.Method(cosmeticRegistryType, "GetCosmeticsToSync")
                        : null;

                    appParentTypeField = AccessTools.Field(
                        cosmeticApplicationType, "parentType");
                    appDetachedHeadField = AccessTools.Field(
                        cosmeticApplicationType, "detachedHead");
                    appSpawnedCosmeticsField = AccessTools.Field(
                        cosmeticApplicationType, "spawnedCosmetics");
                    appSpawnedCosmeticsIdsField = AccessTools.Field(
                        cosmeticApplicationType, "spawnedCosmeticsIds");
                    appClearCosmeticsMethod = AccessTools.Method(
                        cosmeticApplicationType, "ClearCosmetics");
                    appApplyCosmeticMethod = AccessTools.Method(
                        cosmeticApplicationType,
                        "ApplyCosmetic",
                        new[] { typeof(string), typeof(bool) });
                    appRefreshPositionsMethod = AccessTools.Method(
                        cosmeticApplicationType, "RefreshAllCosmeticPositions");

                    // Enum.Parse throws when the enum has no MaskedEnemy member, and the catch
                    // below then disables the bridge.
                    parentTypeMaskedEnemyValue = Enum.Parse(parentTypeEnum, "MaskedEnemy");
                    // Only these three members are required. The other members are used through
                    // null-conditional calls, or are checked before use.
                    available = playerIdsAndCosmeticsField != null &&
                                appClearCosmeticsMethod != null &&
                                appApplyCosmeticMethod != null;
                }
                catch (Exception ex)
                {
                    available = false;
                    SkinwalkerLogger.LogWarning(
                        "[MaskedCosmetics] MoreCompany bridge disabled: " + ex.Message);
                }
            }

            /// <summary>
            /// Checks only the transform itself, unlike ContainsMoreCompanyCosmetic, which also
            /// searches descendants.
            /// </summary>
            public static bool IsMoreCompanyCosmetic(Transform t)
            {
                EnsureInitialized();
                if (!available || cosmeticInstanceType == null || t == null)
                {
                    return false;
                }

                return t.GetComponent(cosmeticInstanceType) != null;
            }

            /// <summary>
            /// Searches the transform and all its descendants, inactive ones included.
            /// </summary>
            public static bool ContainsMoreCompanyCosmetic(Transform t)
            {
                EnsureInitialized();
                if (!available || cosmeticInstanceType == null || t == null)
                {
                    return false;
                }

                return t.GetComponentInChildren(cosmeticInstanceType, true) != null;
            }

            /// <summary>
            /// Returns the number of distinct, non-blank cosmetic ids resolved for the player, not
            /// a count of what actually spawned. Any failure is logged and returns 0.
            /// </summary>
            public static int ApplyCosmetics(
                Transform maskedMetarig,
                PlayerControllerB target)
            {
                EnsureInitialized();
                if (!available || maskedMetarig == null || target == null)
                {
                    return 0;
                }

                try
                {
                    List<string> resolved = ResolvePlayerCosmeticIds(target);
                    Component app = maskedMetarig.GetComponent(cosmeticApplicationType);

                    // Removes blank ids and later duplicates and keeps the order of first
                    // appearance; for example ["a", "", "a", "b"] becomes ["a", "b"].
                    if (resolved != null)
                    {
                        HashSet<string> unique =
                            new HashSet<string>(StringComparer.Ordinal);
                        resolved.RemoveAll(delegate (string id)
                        {
                            return string.IsNullOrWhiteSpace(id) || !unique.Add(id);
                        });
                    }

                    // With nothing to show, cosmetics left on the enemy from an earlier target are
                    // cleared.
                    if (resolved == null || resolved.Count == 0)
                    {
                        if (app != null)
                        {
                            appClearCosmeticsMethod.Invoke(app, null);
                        }

                        return 0;
                    }

                    // An identical set in the same order is reused, so it is only reactivated and
                    // is not scaled a second time.
                    if (app != null && HasMatchingCosmetics(app, resolved))
                    {
                        EnsureSpawnedCosmeticsActiveAndVisible(app, visible: true);
                        return resolved.Count;
                    }

                    // The enemy's metarig may not have an application component yet; one is added
                    // and configured below.
                    if (app == null)
                    {
                        app = maskedMetarig.gameObject.AddComponent(cosmeticApplicationType);
                    }

                    // These fields are optional, so each is set only when it was found.
                    appParentTypeField?.SetValue(app, parentTypeMaskedEnemyValue);
                    appDetachedHeadField?.SetValue(app, false);
                    appClearCosmeticsMethod.Invoke(app, null);

                    for (int i = 0; i < resolved.Count; i++)
                    {
                        string id = resolved[i];
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            continue;
                        }

                        appApplyCosmeticMethod.Invoke(app, new object[] { id, false });
                    }

                    // Scaling runs only after a fresh clear and apply, on this path and no other,
                    // so each spawned cosmetic is scaled by the multiplier exactly once.
                    if (appSpawnedCosmeticsField?.GetValue(app) is IList spawned)
                    {
                        for (int i = 0; i < spawned.Count; i++)
                        {
                            if (spawned[i] is Component cosmeticComponent &&
                                cosmeticComponent != null)
                            {
                                cosmeticComponent.transform.localScale *=
                                    MoreCompanyMaskedScaleMult;
                                NormalizeCosmeticObject(
                                    cosmeticComponent.gameObject,
                                    visible: true);
                            }
                        }
                    }

                    appRefreshPositionsMethod?.Invoke(app, null);
                    return resolved.Count;
                }
                catch (Exception ex)
                {
                    SkinwalkerLogger.LogWarning(
                        "[MaskedCosmetics] MoreCompany apply failed: " + ex.Message);
                    return 0;
                }
            }

            /// <summary>
            /// Shows or hides the spawned add-on cosmetics on the enemy's metarig. Failures are
            /// ignored.
            /// </summary>
            public static void SyncVisibility(
                Transform maskedMetarig,
                bool visible)
            {
                EnsureInitialized();
                if (!available || maskedMetarig == null)
                {
                    return;
                }

                try
                {
                    Component app = maskedMetarig.GetComponent(cosmeticApplicationType);
                    if (app != null)
                    {
                        EnsureSpawnedCosmeticsActiveAndVisible(app, visible);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Looks first in the add-on's map of synced cosmetics, keyed by client id. For the
            /// local player it then tries GetCosmeticsToSync, and after that the locally selected
            /// list. Returns null when every source is empty.
            /// </summary>
            private static List<string> ResolvePlayerCosmeticIds(
                PlayerControllerB target)
            {
                // The map is keyed by int; unchecked keeps a value too large for an int from
                // throwing.
                int clientId = unchecked((int)target.playerClientId);

                Dictionary<int, List<string>> map =
                    playerIdsAndCosmeticsField?.GetValue(null) as
                        Dictionary<int, List<string>>;
                if (map != null &&
                    map.TryGetValue(clientId, out List<string> synced) &&
                    synced != null &&
                    synced.Count > 0)
                {
                    // Returns a copy, because ApplyCosmetics removes entries from the list it
                    // receives, and the add-on's own list must not change.
                    return new List<string>(synced);
                }

                if (GameNetworkManager.Instance != null &&
                    GameNetworkManager.Instance.localPlayerController == target)
                {
                    if (getCosmeticsToSyncMethod != null &&
                        getCosmeticsToSyncMethod.Invoke(null, null) is List<string> sync &&
                        sync.Count > 0)
                    {
                        return new List<string>(sync);
                    }

                    if (locallySelectedCosmeticsField?.GetValue(null) is List<string> local &&
                        local.Count > 0)
                    {
                        return new List<string>(local);
                    }
                }

                return null;
            }

            /// <summary>
            /// Comparison is by order: counts must match and each spawned id must equal the desired
            /// id at the same index. For example, spawned [b, a] against desired [a, b] returns
            /// false, and that forces a full reapply.
            /// </summary>
            private static bool HasMatchingCosmetics(
                Component app,
                List<string> desired)
            {
                List<string> spawnedIds =
                    appSpawnedCosmeticsIdsField?.GetValue(app) as List<string>;
                if (spawnedIds == null)
                {
                    return false;
                }

                IList spawned = appSpawnedCosmeticsField?.GetValue(app) as IList;
                if (spawned == null || spawned.Count != desired.Count ||
                    spawnedIds.Count != desired.Count)
                {
                    return false;
                }

                for (int i = 0; i < desired.Count; i++)
                {
                    Component cosmetic = spawned[i] as Component;
                    if (cosmetic == null ||
                        !string.Equals(spawnedIds[i], desired[i], StringComparison.Ordinal))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Applies NormalizeCosmeticObject to every spawned cosmetic that is still a live
            /// Component; other entries are skipped.
            /// </summary>
            private static void EnsureSpawnedCosmeticsActiveAndVisible(
                Component app,
                bool visible)
            {
                IList spawned = appSpawnedCosmeticsField?.GetValue(app) as IList;
                if (spawned == null)
                {
                    return;
                }

                for (int i = 0; i < spawned.Count; i++)
                {
                    Component cosmetic = spawned[i] as Component;
                    if (cosmetic != null)
                    {
                        NormalizeCosmeticObject(cosmetic.gameObject, visible);
                    }
                }
            }

            /// <summary>
            /// Used for add-on cosmetics both at spawn time and on visibility syncs.
            /// </summary>
            private static void NormalizeCosmeticObject(GameObject go, bool visible)
            {
                if (go == null)
                {
                    return;
                }

                // Only the root object is activated. The active state of its children is left as
                // it was.
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }

                Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    // As with clones, objects on the hidden layer move to the default layer so the
                    // cosmetic renders on the enemy.
                    if (transforms[i].gameObject.layer == HiddenLocalPlayerLayer)
                    {
                        transforms[i].gameObject.layer = DefaultVisibleLayer;
                    }
                }

                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].enabled = visible;
                    }
                }
            }
        }
    }
}
