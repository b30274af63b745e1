/*
 * Stand-in for the MoreCompany add-on, not the add-on: the cosmetic registry the plug-in reads by
 * reflection, filled by whoever hosts it (the example start or a test), and an application
 * component that spawns registered cosmetic prefabs under a model's spine.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreCompany
{
    public static class MainClass
    {
        /// <summary>Cosmetic ids each player (by client id) has synced.</summary>
        public static Dictionary<int, List<string>> playerIdsAndCosmetics = new Dictionary<int, List<string>>();
    }
}

namespace MoreCompany.Cosmetics
{
    public enum ParentType
    {
        Player,
        MaskedEnemy
    }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId = "";
    }

    public static class CosmeticRegistry
    {
        /// <summary>Prefabs by cosmetic id.</summary>
        public static Dictionary<string, CosmeticInstance> cosmeticInstances = new Dictionary<string, CosmeticInstance>();
        public static List<string> locallySelectedCosmetics = new List<string>();

        public static List<string> GetCosmeticsToSync() => new List<string>(locallySelectedCosmetics);
    }

    public class CosmeticApplication : MonoBehaviour
    {
        public ParentType parentType;
        public bool detachedHead;
        public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();
        public List<string> spawnedCosmeticsIds = new List<string>();

        public void ClearCosmetics()
        {
            foreach (var cosmetic in spawnedCosmetics)
            {
                if (cosmetic != null)
                    Destroy(cosmetic.gameObject);
            }
            spawnedCosmetics.Clear();
            spawnedCosmeticsIds.Clear();
        }

        public void ApplyCosmetic(string cosmeticId, bool startEnabled)
        {
            if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out var prefab) || prefab == null)
                return;
            var instance = Instantiate(prefab, FindSpine() ?? transform, false);
            instance.cosmeticId = cosmeticId;
            instance.gameObject.SetActive(startEnabled);
            spawnedCosmetics.Add(instance);
            spawnedCosmeticsIds.Add(cosmeticId);
        }

        public void RefreshAllCosmeticPositions()
        {
            foreach (var cosmetic in spawnedCosmetics)
            {
                if (cosmetic != null)
                    cosmetic.transform.localPosition = Vector3.zero;
            }
        }

        private Transform? FindSpine()
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "spine.004")
                    return t;
            }
            return null;
        }
    }
}
