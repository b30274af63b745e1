/*
 * The start: does the game's and the mod loader's part and no more. It loads the plug-in onto a
 * GameObject, starts Netcode as host or client, loads the game scene, spawns two players and a
 * Masked enemy, feeds the local player's voice from a WAV file into the voice chat stand-in, pumps
 * frames, then loads the main menu and destroys the plug-in. What it prints is the plug-in's log.
 *
 *   dotnet run --project example -- --host --port 7777 --wav voice.wav --seconds 40
 *   dotnet run --project example -- --client --port 7777 --wav voice.wav --seconds 30 [--toggle-sync]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using Dissonance;
using GameNetcodeStuff;
using MoreCompany.Cosmetics;
using SkinwalkersCompat;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

bool host = Array.IndexOf(args, "--host") >= 0;
bool toggleSync = Array.IndexOf(args, "--toggle-sync") >= 0;
ushort port = ushort.Parse(Option("--port", "7777"));
float seconds = float.Parse(Option("--seconds", "30"), System.Globalization.CultureInfo.InvariantCulture);
string? wavPath = Option("--wav", "");
if (!host && Array.IndexOf(args, "--client") < 0)
{
    Console.Error.WriteLine("usage: --host|--client [--port N] [--wav FILE] [--seconds S] [--toggle-sync]");
    return 2;
}

string role = host ? "host" : "client";
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "run-" + role, "config");
const float frame = 1f / 60f;

// The other add-ons the plug-in reads: TalkingHeads' settings and a MoreCompany cosmetic.
TalkingHeads.Plugin.Config = new TalkingHeads.PluginConfig();
var hatPrefab = new GameObject("PartyHat");
hatPrefab.AddComponent<MeshRenderer>();
CosmeticRegistry.cosmeticInstances["partyhat"] = hatPrefab.AddComponent<CosmeticInstance>();
hatPrefab.SetActive(false);
MoreCompany.MainClass.playerIdsAndCosmetics[0] = new List<string> { "partyhat" };
MoreCompany.MainClass.playerIdsAndCosmetics[1] = new List<string> { "partyhat" };

// The loader puts the plug-in on its own persistent object; Awake runs here.
var loaderObject = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loaderObject);
var plugin = loaderObject.AddComponent<SkinwalkersCompatPlugin>();

var networkObject = new GameObject("NetworkManager");
Object.DontDestroyOnLoad(networkObject);
var network = networkObject.AddComponent<NetworkManager>();
network.Port = port;
var gameNetwork = networkObject.AddComponent<GameNetworkManager>();
gameNetwork.isHostingGame = host;
var commsObject = new GameObject("DissonanceSetup");
Object.DontDestroyOnLoad(commsObject);
var comms = commsObject.AddComponent<DissonanceComms>();

if (host)
{
    network.StartHost();
}
else
{
    network.StartClient();
    var wait = Stopwatch.StartNew();
    while (!network.IsConnectedClient && wait.Elapsed.TotalSeconds < 20)
        Pump();
    if (!network.IsConnectedClient)
    {
        Console.Error.WriteLine("Could not connect to a host on port " + port);
        return 1;
    }
}
Pump();

// The game scene: its round objects, two players and a Masked enemy, spawned in the same order by
// host and client so the enemy has the same network id on both.
SceneManager.LoadScene("SampleSceneRelay");
var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
foreach (string suit in new[] { "Orange suit", "Green suit", "Hazard suit", "Pajama suit" })
    round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit });
round.randomMapSeed = 1234;
new GameObject("RoundManager").AddComponent<RoundManager>();

var players = new[] { SpawnPlayer(0, "HostPlayer", 1), SpawnPlayer(1, "ClientPlayer", 2) };
round.allPlayerScripts = players;
round.localPlayerController = gameNetwork.localPlayerController = players[host ? 0 : 1];

var maskedObject = new GameObject("MaskedPlayerEnemy(Clone)");
maskedObject.transform.position = new Vector3(4f, 0f, 0f);
Transform maskedHead = BuildModel(maskedObject.transform);
var voiceObject = new GameObject("CreatureVoice");
voiceObject.transform.SetParent(maskedObject.transform, false);
var masked = maskedObject.AddComponent<MaskedPlayerEnemy>();
masked.enemyType = new EnemyType { enemyName = "Masked" };
masked.creatureVoice = voiceObject.AddComponent<AudioSource>();
masked.creatureVoice.maxDistance = 50f;
masked.headTransform = maskedHead;
maskedObject.AddComponent<NetworkObject>().Spawn();
Pump();

// The local player's microphone.
if (!string.IsNullOrEmpty(wavPath))
{
    (float[] samples, int rate) = ReadWav(wavPath);
    var padded = new float[samples.Length + rate];
    samples.CopyTo(padded, 0);
    comms.FeedMicrophone(padded, rate);
}

var clock = Stopwatch.StartNew();
bool toggledOff = false, toggledOn = false;
while (clock.Elapsed.TotalSeconds < seconds)
{
    if (toggleSync && !host && !toggledOff && clock.Elapsed.TotalSeconds >= seconds / 2)
    {
        plugin.Config.Bind("Sync", "SyncWithHost", true, "").Value = false;
        toggledOff = true;
    }
    else if (toggledOff && !toggledOn && clock.Elapsed.TotalSeconds >= seconds / 2 + 1)
    {
        plugin.Config.Bind("Sync", "SyncWithHost", true, "").Value = true;
        toggledOn = true;
    }
    Pump();
}

Console.WriteLine($"[Example] Masked voice one-shots played on {role}: {masked.creatureVoice.PlayedOneShots.Count}");
SceneManager.LoadScene("MainMenu");
Pump();
Object.Destroy(plugin);
Pump();
network.Shutdown();
return 0;

static void Pump()
{
    FramePump.Step(frame);
    Thread.Sleep(16);
}

string Option(string name, string fallback)
{
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
}

PlayerControllerB SpawnPlayer(ulong clientId, string username, int suit)
{
    var playerObject = new GameObject("Player (" + clientId + ")");
    playerObject.transform.position = new Vector3(clientId * 2f, 0f, 0f);
    BuildModel(playerObject.transform);
    var player = playerObject.AddComponent<PlayerControllerB>();
    player.actualClientId = player.playerClientId = clientId;
    player.playerUsername = username;
    player.isPlayerControlled = true;
    player.currentSuitID = suit;
    player.gameplayCamera = new GameObject("MainCamera").AddComponent<Camera>();
    player.gameplayCamera.transform.SetParent(playerObject.transform, false);
    return player;
}

// The player model's skeleton, down to the head bone; returns the head.
static Transform BuildModel(Transform root)
{
    Transform parent = root;
    foreach (string bone in new[] { "ScavengerModel", "metarig", "spine", "spine.001", "spine.002", "spine.003", "spine.004" })
    {
        var child = new GameObject(bone).transform;
        child.SetParent(parent, false);
        parent = child;
    }
    var body = new GameObject("LOD1");
    body.transform.SetParent(root.Find("ScavengerModel"), false);
    body.AddComponent<SkinnedMeshRenderer>();
    return parent;
}

// 16-bit PCM WAV, channels averaged to mono.
static (float[] samples, int rate) ReadWav(string path)
{
    using var reader = new BinaryReader(File.OpenRead(path));
    reader.ReadBytes(12);
    int channels = 1, rate = 0;
    while (true)
    {
        string id = new string(reader.ReadChars(4));
        int size = reader.ReadInt32();
        if (id == "fmt ")
        {
            reader.ReadInt16();
            channels = reader.ReadInt16();
            rate = reader.ReadInt32();
            reader.ReadBytes(size - 8);
        }
        else if (id == "data")
        {
            int frames = size / 2 / channels;
            var samples = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                    sum += reader.ReadInt16() / 32768f;
                samples[i] = sum / channels;
            }
            return (samples, rate);
        }
        else
        {
            reader.ReadBytes(size + (size & 1));
        }
    }
}
