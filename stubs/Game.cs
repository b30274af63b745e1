/*
 * Stand-in for the game's own classes, not the game: the fields the plug-in reads, enemies that
 * list themselves in RoundManager.SpawnedEnemies on Start, and the Masked enemy's methods that the
 * plug-in hooks. The hooked methods are kept from inlining so Harmony's patches always run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public ulong actualClientId;
        public ulong playerClientId;
        public string playerUsername = "Player";
        public int currentSuitID;
        public Canvas? usernameCanvas;
        public Camera? gameplayCamera;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound? Instance { get; private set; }

    public PlayerControllerB? localPlayerController;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public Camera? spectateCamera;
    public int collidersAndRoomMaskAndDefault = ~0;
    public int randomMapSeed;
    public UnlockablesList unlockablesList = new UnlockablesList();

    private void Awake()
    {
        Instance = this;
    }
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName = "";
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager? Instance { get; private set; }

    public bool isHostingGame;
    public PlayerControllerB? localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager? Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake()
    {
        Instance = this;
    }
}

public class EnemyType
{
    public string enemyName = "";
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType? enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public AudioSource? creatureVoice;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = Array.Empty<SkinnedMeshRenderer>();
    public MeshRenderer[] meshRenderers = Array.Empty<MeshRenderer>();

    public virtual void Start()
    {
        if (RoundManager.Instance != null)
            RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB? mimickingPlayer;
    public Transform? headTransform;
    public int suitId = -1;
    private bool enemyEnabled = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() => base.Start();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnemyOutside(bool outside = false) => isOutside = outside;

    /// <summary>Shows or hides the body's renderers by the enemy's enabled flag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisibilityOfMaskedEnemy()
    {
        foreach (SkinnedMeshRenderer r in skinnedMeshRenderers)
            r.enabled = enemyEnabled;
        foreach (MeshRenderer r in meshRenderers)
            r.enabled = enemyEnabled;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);

    /// <summary>
    /// In this stub the method only stores the id. The game's SetSuit also applies that suit's
    /// material to the body's renderers.
    /// </summary>
    public void SetSuit(int suitId) => this.suitId = suitId;
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB? hauntingPlayer;
}

public class GrabbableObject : NetworkBehaviour { }
public class DeadBodyInfo : MonoBehaviour { }
public class ScanNodeProperties : MonoBehaviour { }
public class InteractTrigger : NetworkBehaviour { }

// The game's other enemies, listed in the plug-in's per-enemy settings.
public class BaboonBirdAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { }
public class ButlerEnemyAI : EnemyAI { }
public class CaveDwellerAI : EnemyAI { }
public class CentipedeAI : EnemyAI { }
public class ClaySurgeonAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
public class FlowermanAI : EnemyAI { }
public class FlowerSnakeEnemy : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class RadMechAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class SandWormAI : EnemyAI { }
public class SpringManAI : EnemyAI { }
