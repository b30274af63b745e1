/*
 * Keeps a lobby's Skinwalker settings and recorded voice clips consistent between the host and
 * connected clients over Netcode named messages. The host answers each client's config request
 * with its local settings and records the protocol byte the client sent. It later sends voice
 * clips to registered clients near an enemy, choosing an encoding by that protocol. A client that
 * syncs with the host replaces its local settings with the host's values, plays received clips
 * through the named enemy, and uploads its own recordings on a cooldown. InitializeForLobby,
 * CleanupForMenu and the SyncWithHost setting event tear down and rebuild the handler
 * registration. The host-or-client role is fixed each time the handlers are registered.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SkinwalkersCompat
{
    /// <summary>
    /// One instance is kept in the static Instance property; every networking path runs through it.
    /// Its public properties hold the settings currently in effect, which are the local config or
    /// the values last received from the host.
    /// </summary>
    public class SkinwalkerNetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Null until the first Awake runs, and reset to null by that instance's OnDestroy.
        /// </summary>
        public static SkinwalkerNetworkManager? Instance { get; private set; }

        private void Awake()
        {
            // The first component to wake claims the singleton; any later copy removes its whole
            // GameObject and returns before subscribing to the setting event or loading config.
            if (Instance == null)
            {
                Instance = this;
            }
            else if (Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // The config entry can be null, so the subscription is skipped in that case; OnDestroy
            // removes it under the same check.
            if (SkinwalkerConfig.SyncWithHost != null)
                SkinwalkerConfig.SyncWithHost.SettingChanged += OnSyncWithHostChanged;

            LoadLocalConfig();
        }

        /// <summary>
        /// A missing SyncWithHost entry counts as enabled, so clients sync by default.
        /// </summary>
        internal static bool IsClientSyncConfigured()
            => SkinwalkerConfig.SyncWithHost == null || SkinwalkerConfig.SyncWithHost.Value;

        /// <summary>
        /// Only a non-hosting client that opted in takes settings from the host; the host keeps its
        /// own.
        /// </summary>
        internal static bool ShouldApplyHostConfig(bool isHosting, bool syncWithHost)
            => !isHosting && syncWithHost;

        /// <summary>
        /// Playback additionally needs the host to have announced synced playback in its last
        /// config message.
        /// </summary>
        internal static bool ShouldAcceptSyncedPlayback(bool isHosting, bool syncWithHost, bool hostSyncedActive)
            => !isHosting && syncWithHost && hostSyncedActive;

        /// <summary>
        /// Same condition as ShouldAcceptSyncedPlayback: uploads go only to a host that has synced
        /// playback on.
        /// </summary>
        internal static bool ShouldUploadToHost(bool isHosting, bool syncWithHost, bool hostSyncedActive)
            => !isHosting && syncWithHost && hostSyncedActive;

        /// <summary>
        /// Records a client's protocol byte. Returns true only when the entry is new or its value
        /// changed. For example, client 5 sending 3 returns true, sending 3 again returns false,
        /// and sending 2 afterwards returns true.
        /// </summary>
        internal static bool HandleClientProtocolRegistration(
            Dictionary<ulong, byte> protocols,
            ulong senderClientId,
            ulong serverClientId,
            byte clientProtocol,
            out bool optedOut)
        {
            optedOut = false;
            // Protocol 0 is the opt-out signal sent by SendOptOutToHost. It removes the client so
            // it is no longer a playback or upload target.
            if (clientProtocol == 0)
            {
                protocols.Remove(senderClientId);
                optedOut = true;
                return false;
            }

            // Protocol 1 (the value assumed when the byte is absent) is never stored, and neither
            // is the server's own id, so these senders only get a config reply.
            if (clientProtocol >= 2 && senderClientId != serverClientId)
            {
                // TryGetValue reports a missing entry as false, so a first registration counts as
                // added even before the value comparison.
                bool added = !protocols.TryGetValue(senderClientId, out byte previous) || previous != clientProtocol;
                protocols[senderClientId] = clientProtocol;
                return added;
            }

            return false;
        }

        /// <summary>
        /// Keyed by enemy type. Filled from local config entries, and overwritten per type by host
        /// values when a config message arrives.
        /// </summary>
        public Dictionary<System.Type, bool> EnemyEnabledDict { get; } = new Dictionary<System.Type, bool>();

        /// <summary>Raw text lists echoed to clients; empty Raw means nothing in that list.</summary>
        public string ModdedEnemiesWhitelistRaw { get; private set; } = "";
        public string ModdedEnemiesBlacklistRaw { get; private set; } = "";

        /// <summary>Case-insensitive name sets parsed from the raw lists.</summary>
        public HashSet<string> ModdedEnemiesWhitelist { get; private set; } = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ModdedEnemiesBlacklist { get; private set; } = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These five flags and VoiceLineFrequency are sent in SendConfigToClient in this order,
        /// and the receiver reads them back in the same order.
        /// </summary>
        public bool InsideModdedEnemies { get; private set; }
        public bool OutsideModdedEnemies { get; private set; }
        public bool DayTimeModdedEnemies { get; private set; }
        public bool NightTimeModdedEnemies { get; private set; }
        public bool UnspecifiedModdedEnemies { get; private set; }
        public float VoiceLineFrequency { get; private set; }

        /// <summary>
        /// On the host this is the local setting. On a synced client it is replaced by the flag the
        /// host sent.
        /// </summary>
        public bool SyncVoicePlayback { get; private set; }
        public bool IsHostSession => isHostingSession;
        /// <summary>
        /// On the host this is set at registration from SyncVoicePlayback. On a client it becomes
        /// true only after a config message from the host says so, and every teardown or reload
        /// resets it to false.
        /// </summary>
        public bool IsHostSyncedPlaybackActive { get; private set; }
        /// <summary>
        /// True only on the host once at least one client has registered with protocol 2 or higher.
        /// </summary>
        public bool HasAudioSyncedClients => isHostingSession && clientProtocols.Count > 0;
        /// <summary>
        /// Client-side "sync with host" preference. Default true before Netcode is ready.
        /// </summary>
        public bool SyncWithHost { get; private set; } = true;

        /// <summary>
        /// True only while handlers are actually registered on registeredManager. A client with
        /// SyncWithHost off stays false even though registeredManager is set.
        /// </summary>
        private bool isRegisteredWithNetcode;
        /// <summary>
        /// The manager the handlers were registered on, kept so unregistering uses that same
        /// manager even if NetworkManager.Singleton has changed.
        /// </summary>
        private NetworkManager? registeredManager;
        private bool isHostingSession;

        /// <summary>Protocol versions of clients registered for synced playback.</summary>
        private readonly Dictionary<ulong, byte> clientProtocols = new Dictionary<ulong, byte>();
        /// <summary>
        /// Client-side time gate on Time.realtimeSinceStartup before the next upload may be sent.
        /// </summary>
        private float nextClientUploadTime;
        /// <summary>
        /// Host-side gate shared by all clients: after one upload is accepted, every other upload
        /// is dropped until this time passes.
        /// </summary>
        private float nextHostAcceptUploadTime;
        /// <summary>
        /// These three lists are reused on every call to avoid allocations. Their contents are only
        /// valid until the next call that clears them.
        /// </summary>
        private readonly List<ulong> reusableTargetClients = new List<ulong>();
        private readonly List<ulong> reusableHqTargets = new List<ulong>();
        private readonly List<ulong> reusableLegacyTargets = new List<ulong>();
        /// <summary>
        /// The protocol the host announced. It stays 2 until a config message carries a protocol
        /// byte, and 2 or lower makes uploads use only the legacy encoding.
        /// </summary>
        private byte hostProtocolVersion = 2;

        /// <summary>
        /// Sent by clients in their config request and by the host at the end of each config
        /// message.
        /// </summary>
        private const byte PROTOCOL_VERSION = 3;
        /// <summary>Minimum FastBufferWriter capacity for voice clip messages (320 KiB).</summary>
        private const int MAX_WRITER_BYTES = 327680;

        private const string SYNC_CONFIG_MSG = "SkinwalkersCompat_SyncConfig";
        private const string REQUEST_CONFIG_MSG = "SkinwalkersCompat_RequestConfig";
        private const string PLAY_AUDIO_MSG = "SkinwalkersCompat_PlayAudio";
        private const string UPLOAD_CLIP_MSG = "SkinwalkersCompat_UploadClip";

        /// <summary>
        /// Added to the current time after a successful upload together with a random 0–4 s, so the
        /// next upload waits 10 to 14 seconds.
        /// </summary>
        private const float CLIENT_UPLOAD_COOLDOWN = 10f;
        private const float HOST_ACCEPT_UPLOAD_INTERVAL = 5f;
        /// <summary>
        /// Extra distance added to the caller's maximum hearing distance when choosing recipients.
        /// For example, maxDist 50 selects players within 75 units.
        /// </summary>
        private const float REMOTE_RANGE_MARGIN = 25f;

        /// <summary>
        /// Called when joining a lobby; reloads the local config and re-registers named message handlers.
        /// </summary>
        public void InitializeForLobby()
        {
            // Unregistering first clears protocol state and drops handlers from the previous
            // session. Reloading local config then discards any host values before the new session
            // decides whether to apply them again.
            UnregisterNetcodeHandlers();
            LoadLocalConfig();
            RegisterNetcodeHandlers();
        }

        /// <summary>
        /// Called when the local player leaves a lobby and returns to the main menu.
        /// </summary>
        public void CleanupForMenu()
        {
            // Handlers are removed and local values restored, so nothing from the lobby's host
            // stays in effect in the menu.
            UnregisterNetcodeHandlers();
            LoadLocalConfig();

            // Clear cached clips when leaving the lobby.
            if (SkinwalkerModPersistent.Instance != null)
                SkinwalkerModPersistent.Instance.ClearCache();
        }

        /// <summary>
        /// Only the live singleton cleans up; a duplicate destroyed in Awake never subscribed or
        /// registered anything.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance != this)
                return;

            if (SkinwalkerConfig.SyncWithHost != null)
                SkinwalkerConfig.SyncWithHost.SettingChanged -= OnSyncWithHostChanged;

            UnregisterNetcodeHandlers();

            if (SkinwalkerModPersistent.Instance != null)
                SkinwalkerModPersistent.Instance.ClearCache();

            Instance = null;
        }

        /// <summary>
        /// Resets every effective setting to the local config, including the enemy table, and turns
        /// off host-synced playback. Whitelist and blacklist text falls back to empty when the
        /// config value is null before being parsed into name sets.
        /// </summary>
        private void LoadLocalConfig()
        {
            VoiceLineFrequency = SkinwalkerConfig.VoiceLineFrequency.Value;
            SyncVoicePlayback = SkinwalkerConfig.SyncVoicePlayback.Value;
            SyncWithHost = IsClientSyncConfigured();
            IsHostSyncedPlaybackActive = false;

            InsideModdedEnemies = SkinwalkerConfig.InsideModdedEnemies.Value;
            OutsideModdedEnemies = SkinwalkerConfig.OutsideModdedEnemies.Value;
            DayTimeModdedEnemies = SkinwalkerConfig.DayTimeModdedEnemies.Value;
            NightTimeModdedEnemies = SkinwalkerConfig.NightTimeModdedEnemies.Value;
            UnspecifiedModdedEnemies = SkinwalkerConfig.UnspecifiedModdedEnemies.Value;

            ModdedEnemiesWhitelistRaw = SkinwalkerConfig.ModdedEnemiesWhitelist.Value ?? "";
            ModdedEnemiesBlacklistRaw = SkinwalkerConfig.ModdedEnemiesBlacklist.Value ?? "";
            ModdedEnemiesWhitelist = SkinwalkerConfig.ParseEnemyNameList(ModdedEnemiesWhitelistRaw);
            ModdedEnemiesBlacklist = SkinwalkerConfig.ParseEnemyNameList(ModdedEnemiesBlacklistRaw);

            // The table is cleared rather than merged, so types received earlier from a host do
            // not survive a reload.
            EnemyEnabledDict.Clear();
            foreach (var entry in SkinwalkerConfig.EnemyEntries.Values)
            {
                EnemyEnabledDict[entry.EnemyType] = entry.configEntry.Value;
            }

            SkinwalkerLogger.Log($"Loaded local Skinwalker config (Frequency={VoiceLineFrequency}, SyncVoicePlayback={SyncVoicePlayback}, SyncWithHost={SyncWithHost}, Enemies={EnemyEnabledDict.Count})");
        }

        /// <summary>
        /// Resets protocol state, then decides the role from the current NetworkManager. The host
        /// listens for config requests, uploads and connection events. A syncing client listens for
        /// config and playback, then asks the host for config.
        /// </summary>
        private void RegisterNetcodeHandlers()
        {
            clientProtocols.Clear();
            nextHostAcceptUploadTime = 0f;
            hostProtocolVersion = 2;

            var nm = NetworkManager.Singleton;
            // Without a ready messaging manager nothing is registered and registeredManager stays
            // null, so later unregister and setting-change calls do nothing.
            if (nm == null || nm.CustomMessagingManager == null)
            {
                SkinwalkerLogger.LogWarning("NetworkManager not ready; using local config and local playback only.");
                return;
            }

            registeredManager = nm;
            // GameNetworkManager's hosting flag also counts, so hosting is recognised even if
            // Netcode does not report server or host here.
            isHostingSession = nm.IsServer
                               || nm.IsHost
                               || (GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame);

            if (isHostingSession)
            {
                // The host's own local setting decides whether synced playback is active for the
                // whole session.
                IsHostSyncedPlaybackActive = SyncVoicePlayback;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(REQUEST_CONFIG_MSG, OnClientRequestedConfig);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(UPLOAD_CLIP_MSG, OnClientUploadedClip);
                nm.OnClientConnectedCallback += OnClientConnected;
                nm.OnClientDisconnectCallback += OnClientDisconnected;
                isRegisteredWithNetcode = true;

                SkinwalkerLogger.Log($"Host registered Skinwalker sync handlers (SyncVoicePlayback={SyncVoicePlayback}).");
            }
            else if (nm.IsClient)
            {
                IsHostSyncedPlaybackActive = false;
                SyncWithHost = IsClientSyncConfigured();
                // An opted-out client registers no handlers but keeps registeredManager, so
                // OnSyncWithHostChanged can register them later if the setting is turned on.
                if (!SyncWithHost)
                {
                    isRegisteredWithNetcode = false;
                    SkinwalkerLogger.Log("Client SyncWithHost is disabled; keeping local config and local playback only.");
                    return;
                }

                // The first upload is allowed 3 to 10 seconds after joining.
                nextClientUploadTime = Time.realtimeSinceStartup + Random.Range(3f, CLIENT_UPLOAD_COOLDOWN);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SYNC_CONFIG_MSG, OnHostConfigReceived);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(PLAY_AUDIO_MSG, OnPlayAudioReceived);
                isRegisteredWithNetcode = true;

                // Sent after the handlers exist, so the host's reply has a receiver.
                RequestConfigFromHost(nm);
            }
        }

        /// <summary>
        /// Resets state first, so it takes effect even when nothing was registered. The manager and
        /// role are copied before being cleared, so the matching handler set can still be removed.
        /// </summary>
        private void UnregisterNetcodeHandlers()
        {
            clientProtocols.Clear();
            IsHostSyncedPlaybackActive = false;
            hostProtocolVersion = 2;
            nextClientUploadTime = 0f;
            nextHostAcceptUploadTime = 0f;

            bool wasRegistered = isRegisteredWithNetcode;
            bool hosting = isHostingSession;
            var nm = registeredManager;

            isRegisteredWithNetcode = false;
            registeredManager = null;
            isHostingSession = false;

            if (!wasRegistered || nm == null)
                return;

            // The role captured at registration decides which pair of handlers is removed. Only
            // the host path subscribed connection callbacks.
            if (hosting)
            {
                nm.OnClientConnectedCallback -= OnClientConnected;
                nm.OnClientDisconnectCallback -= OnClientDisconnected;
                nm.CustomMessagingManager?.UnregisterNamedMessageHandler(REQUEST_CONFIG_MSG);
                nm.CustomMessagingManager?.UnregisterNamedMessageHandler(UPLOAD_CLIP_MSG);
            }
            else
            {
                nm.CustomMessagingManager?.UnregisterNamedMessageHandler(SYNC_CONFIG_MSG);
                nm.CustomMessagingManager?.UnregisterNamedMessageHandler(PLAY_AUDIO_MSG);
            }
        }

        /// <summary>
        /// Reacts at runtime to the client toggling SyncWithHost. It ignores the host and any
        /// session without a ready client manager.
        /// </summary>
        private void OnSyncWithHostChanged(object? sender, System.EventArgs e)
        {
            SyncWithHost = IsClientSyncConfigured();

            if (isHostingSession)
                return;

            var nm = registeredManager;
            if (nm == null || !nm.IsClient || nm.CustomMessagingManager == null)
                return;

            if (!SyncWithHost)
            {
                // The host is told before the handlers are dropped, so it removes this client from
                // its targets. The client then stops receiving config and playback messages.
                if (isRegisteredWithNetcode)
                {
                    SendOptOutToHost(nm);
                    nm.CustomMessagingManager.UnregisterNamedMessageHandler(SYNC_CONFIG_MSG);
                    nm.CustomMessagingManager.UnregisterNamedMessageHandler(PLAY_AUDIO_MSG);
                    isRegisteredWithNetcode = false;
                }

                // Restores local settings and clears host-synced playback, even when handlers had
                // never been registered.
                LoadLocalConfig();
                SkinwalkerLogger.Log("Client disabled SyncWithHost; switched to local config and local playback.");
                return;
            }

            // Turning the setting on again repeats the client half of RegisterNetcodeHandlers,
            // including a fresh 3–10 s upload delay and a config request.
            if (!isRegisteredWithNetcode)
            {
                nextClientUploadTime = Time.realtimeSinceStartup + Random.Range(3f, CLIENT_UPLOAD_COOLDOWN);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SYNC_CONFIG_MSG, OnHostConfigReceived);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(PLAY_AUDIO_MSG, OnPlayAudioReceived);
                isRegisteredWithNetcode = true;
                RequestConfigFromHost(nm);
                SkinwalkerLogger.Log("Client enabled SyncWithHost; requesting sync config from host.");
            }
        }

        /// <summary>Tell host this client no longer wants to participate in synced playback.</summary>
        private static void SendOptOutToHost(NetworkManager nm)
        {
            try
            {
                // Sends a single byte with value 0 to client id 0, the server in Netcode, on the
                // config request channel. HandleClientProtocolRegistration treats this as an
                // opt-out.
                using var writer = new FastBufferWriter(4, Allocator.Temp, -1);
                byte protocol = 0;
                writer.WriteValueSafe(protocol);
                nm.CustomMessagingManager!.SendNamedMessage(REQUEST_CONFIG_MSG, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning("Failed to notify host of Skinwalker sync opt-out: " + e.Message);
            }
        }

        /// <summary>
        /// The host pushes its config to each remote client as it connects. The client only becomes
        /// a playback target after its own request registers a protocol.
        /// </summary>
        private void OnClientConnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            // The host's own local client id is skipped.
            if (nm == null || clientId == nm.LocalClientId)
                return;

            SendConfigToClient(nm, clientId);
        }

        /// <summary>
        /// Drops a leaving client from the target set; an unknown id is ignored.
        /// </summary>
        private void OnClientDisconnected(ulong clientId)
        {
            clientProtocols.Remove(clientId);
        }

        /// <summary>
        /// A request with no byte is read as protocol 1, a 0 byte as an opt-out, and 2 or higher
        /// registers the client. Every sender except one that opted out receives the current config
        /// in reply.
        /// </summary>
        private void OnClientRequestedConfig(ulong senderClientId, FastBufferReader reader)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null)
                return;

            byte protocol = 1; // legacy clients omit the protocol byte
            if (reader.TryBeginRead(sizeof(byte)))
                reader.ReadValueSafe(out protocol);

            // Uses the Netcode server id so the host's own messages are never registered as a
            // client.
            bool added = HandleClientProtocolRegistration(
                clientProtocols, senderClientId, NetworkManager.ServerClientId, protocol, out bool optedOut);

            if (optedOut)
            {
                SkinwalkerLogger.Log($"Client {senderClientId} opted out of synced voice playback.");
                return;
            }

            if (added)
                SkinwalkerLogger.Log($"Client {senderClientId} registered for synced voice playback (protocol v{protocol}).");

            SendConfigToClient(nm, senderClientId);
        }

        /// <summary>
        /// Sends this client's protocol version as the only byte of the request. A failure is
        /// logged and the client keeps its local config.
        /// </summary>
        private void RequestConfigFromHost(NetworkManager nm)
        {
            try
            {
                using var writer = new FastBufferWriter(4, Allocator.Temp, -1);
                writer.WriteValueSafe(PROTOCOL_VERSION);
                nm.CustomMessagingManager!.SendNamedMessage(REQUEST_CONFIG_MSG, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableFragmentedSequenced);
                SkinwalkerLogger.Log($"Client requested Skinwalker config from host (protocol v{PROTOCOL_VERSION}).");
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning("Failed to request Skinwalker config from host: " + e.Message);
            }
        }

        /// <summary>
        /// Message layout: frequency, five enemy flags, whitelist text, blacklist text, enemy
        /// count, then a type name and enabled flag for each enemy, then the synced-playback flag
        /// and the protocol byte. OnHostConfigReceived reads the fields in this order and treats
        /// the last two as optional.
        /// </summary>
        private void SendConfigToClient(NetworkManager nm, ulong clientId)
        {
            try
            {
                // Starts at 2 KiB and may grow to 64 KiB. A write past that limit throws and is
                // logged by the catch, and no config is sent.
                using var writer = new FastBufferWriter(2048, Allocator.Temp, maxCapacity: 65536);
                writer.WriteValueSafe(VoiceLineFrequency);
                writer.WriteValueSafe(InsideModdedEnemies);
                writer.WriteValueSafe(OutsideModdedEnemies);
                writer.WriteValueSafe(DayTimeModdedEnemies);
                writer.WriteValueSafe(NightTimeModdedEnemies);
                writer.WriteValueSafe(UnspecifiedModdedEnemies);

                // Per-mod allow/deny lists + per-enemy toggles
                writer.WriteValueSafe(ModdedEnemiesWhitelistRaw ?? "");
                writer.WriteValueSafe(ModdedEnemiesBlacklistRaw ?? "");
                // Only the type's short Name is sent, and the receiver maps it back through its
                // own enemy table.
                writer.WriteValueSafe(EnemyEnabledDict.Count);
                foreach (var kvp in EnemyEnabledDict)
                {
                    writer.WriteValueSafe(kvp.Key.Name);
                    writer.WriteValueSafe(kvp.Value);
                }
                // Both trailing fields are the ones a receiver reads only if bytes remain, so
                // older layouts without them still parse.
                writer.WriteValueSafe(SyncVoicePlayback);
                writer.WriteValueSafe(PROTOCOL_VERSION);

                nm.CustomMessagingManager!.SendNamedMessage(SYNC_CONFIG_MSG, clientId, writer, NetworkDelivery.ReliableSequenced);
                SkinwalkerLogger.Log($"Sent Skinwalker config to client {clientId} (SyncVoicePlayback={SyncVoicePlayback}).");
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning($"Failed to send Skinwalker config to client {clientId}: {e.Message}");
            }
        }

        /// <summary>
        /// Accepts config only from the server and only while this is a syncing client. Any other
        /// message disables host-synced playback on a non-host.
        /// </summary>
        private void OnHostConfigReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId
                || !ShouldApplyHostConfig(isHostingSession, IsClientSyncConfigured()))
            {
                if (!isHostingSession)
                    IsHostSyncedPlaybackActive = false;
                return;
            }

            try
            {
                // The fields are read into locals first, so a parse failure throws before any
                // setting changes.
                reader.ReadValueSafe(out float frequency);
                reader.ReadValueSafe(out bool inside);
                reader.ReadValueSafe(out bool outside);
                reader.ReadValueSafe(out bool day);
                reader.ReadValueSafe(out bool night);
                reader.ReadValueSafe(out bool unspecified);
                reader.ReadValueSafe(out string whitelistRaw);
                reader.ReadValueSafe(out string blacklistRaw);
                reader.ReadValueSafe(out int count);

                // Defensive: never trust raw counts on network reads.
                if (count < 0 || count > 512)
                {
                    SkinwalkerLogger.LogWarning($"Ignored Skinwalker config sync with invalid enemyCount={count}.");
                    return;
                }

                // Enemy names the client does not know are skipped, and unknown entries are still
                // read so the remaining fields stay aligned. If two local types share a short
                // Name, the one enumerated last wins.
                var syncedDict = new Dictionary<System.Type, bool>();
                // Map enemy type names to the locally known enemy types.
                var nameToType = new Dictionary<string, System.Type>(SkinwalkerConfig.EnemyEntries.Count);
                foreach (var type in SkinwalkerConfig.EnemyEntries.Keys)
                    nameToType[type.Name] = type;

                for (int i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out string typeName);
                    reader.ReadValueSafe(out bool isEnabled);
                    if (nameToType.TryGetValue(typeName, out var type))
                        syncedDict[type] = isEnabled;
                }

                // Missing trailing bytes leave synced playback off and the host protocol at 2.
                bool hostSyncedPlayback = false;
                if (reader.TryBeginRead(sizeof(bool)))
                    reader.ReadValueSafe(out hostSyncedPlayback);

                byte hostProtocol = 2;
                if (reader.TryBeginRead(sizeof(byte)))
                    reader.ReadValueSafe(out hostProtocol);

                // Re-check sync preference in case the user toggled it while the packet was in flight.
                if (!ShouldApplyHostConfig(isHostingSession, IsClientSyncConfigured()))
                {
                    IsHostSyncedPlaybackActive = false;
                    return;
                }

                // Applied only after every field parsed and the preference was confirmed again, so
                // a partly read message never changes settings.
                VoiceLineFrequency = frequency;
                InsideModdedEnemies = inside;
                OutsideModdedEnemies = outside;
                DayTimeModdedEnemies = day;
                NightTimeModdedEnemies = night;
                UnspecifiedModdedEnemies = unspecified;
                ModdedEnemiesWhitelistRaw = whitelistRaw ?? "";
                ModdedEnemiesBlacklistRaw = blacklistRaw ?? "";
                ModdedEnemiesWhitelist = SkinwalkerConfig.ParseEnemyNameList(ModdedEnemiesWhitelistRaw);
                ModdedEnemiesBlacklist = SkinwalkerConfig.ParseEnemyNameList(ModdedEnemiesBlacklistRaw);

                // Merge into existing dictionary so types the host did not send keep local values.
                foreach (var kvp in syncedDict)
                {
                    EnemyEnabledDict[kvp.Key] = kvp.Value;
                }

                // Decides which encodings TryUploadRecordedClipToHost may use.
                hostProtocolVersion = hostProtocol;
                SyncVoicePlayback = hostSyncedPlayback;
                IsHostSyncedPlaybackActive = hostSyncedPlayback;

                SkinwalkerLogger.Log($"Received Skinwalker config from host (Frequency={VoiceLineFrequency}, SyncedEnemies={count}, HostSyncedPlayback={IsHostSyncedPlaybackActive}, HostProto=v{hostProtocolVersion}).");
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning("Failed to parse host Skinwalker config: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when at least one synced (mod-capable) player is within hearing range.
        /// </summary>
        public bool HasAnySyncedClientInRange(Vector3 position, float maxDist, ulong? onlyTargetClientId = null)
        {
            // Applies the same gating and the same range margin as BroadcastEnemyVoiceClip. A true
            // result means a broadcast at this position would find at least one target before
            // encoding.
            if (!isHostingSession || !IsHostSyncedPlaybackActive || clientProtocols.Count == 0)
                return false;

            float range = maxDist + REMOTE_RANGE_MARGIN;
            return CollectTargetClients(position, range, onlyTargetClientId).Count > 0;
        }

        /// <summary>
        /// Returns the shared list, so callers must use it before the next call. With
        /// onlyTargetClientId, only that id is returned, only if it is registered, and without any
        /// distance check.
        /// </summary>
        private List<ulong> CollectTargetClients(Vector3 position, float maxDist, ulong? onlyTargetClientId)
        {
            reusableTargetClients.Clear();
            if (clientProtocols.Count == 0)
                return reusableTargetClients;

            if (onlyTargetClientId.HasValue)
            {
                if (clientProtocols.ContainsKey(onlyTargetClientId.Value))
                    reusableTargetClients.Add(onlyTargetClientId.Value);
                return reusableTargetClients;
            }

            // Registered clients with no matching player, or whose player is dead, are always
            // included. Only live players found in the list are filtered by distance.
            var allPlayers = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            foreach (ulong clientId in clientProtocols.Keys)
            {
                PlayerControllerB? player = FindPlayerByClientId(allPlayers, clientId);
                if (player == null || player.isPlayerDead
                    || Vector3.Distance(player.transform.position, position) <= maxDist)
                {
                    reusableTargetClients.Add(clientId);
                }
            }

            return reusableTargetClients;
        }

        /// <summary>
        /// Entries that are neither player-controlled nor dead are skipped. Returns null when the
        /// array is missing or no entry has that actualClientId.
        /// </summary>
        private static PlayerControllerB? FindPlayerByClientId(PlayerControllerB[]? players, ulong clientId)
        {
            if (players == null)
                return null;

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB? player = players[i];
                if (player == null)
                    continue;

                if (!player.isPlayerControlled && !player.isPlayerDead)
                    continue;

                if (player.actualClientId == clientId)
                    return player;
            }

            return null;
        }

        /// <summary>
        /// Protocol 3 or higher goes to hqTargets. Everything else, including ids missing from
        /// protocols, goes to legacyTargets. Both lists are cleared first, so a null argument
        /// leaves them empty.
        /// </summary>
        internal static void PartitionTargetsByProtocol(
            List<ulong> targets,
            Dictionary<ulong, byte> protocols,
            List<ulong> hqTargets,
            List<ulong> legacyTargets)
        {
            hqTargets.Clear();
            legacyTargets.Clear();
            if (targets == null || protocols == null)
                return;

            for (int i = 0; i < targets.Count; i++)
            {
                ulong clientId = targets[i];
                if (protocols.TryGetValue(clientId, out byte protocol) && protocol >= 3)
                    hqTargets.Add(clientId);
                else
                    legacyTargets.Add(clientId);
            }
        }

        /// <summary>
        /// Broadcasts a recorded voice clip to synced clients in range, encoding it per recipient protocol
        /// with <see cref="VoiceAudioCodec"/>; the enemy is identified by its network object ID.
        /// </summary>
        public void BroadcastEnemyVoiceClip(
            EnemyAI ai,
            AudioClip clip,
            float maxDist,
            ulong? onlyTargetClientId = null)
        {
            // Runs only on a host with synced playback and registered clients, for a spawned enemy
            // with a clip. Any failed check returns without sending.
            if (!isHostingSession || !IsHostSyncedPlaybackActive || clientProtocols.Count == 0
                || ai == null || ai.NetworkObject == null || !ai.NetworkObject.IsSpawned || clip == null)
                return;

            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
                return;

            float range = maxDist + REMOTE_RANGE_MARGIN;
            List<ulong> targets = CollectTargetClients(ai.transform.position, range, onlyTargetClientId);
            if (targets.Count == 0)
                return;

            // Splits recipients into those who can decode the higher-quality encodings and those
            // who get the legacy one.
            PartitionTargetsByProtocol(targets, clientProtocols, reusableHqTargets, reusableLegacyTargets);

            if (reusableHqTargets.Count > 0)
            {
                // A missing config entry enables Opus, and a missing bitrate entry falls back to
                // 48000.
                bool useOpus = SkinwalkerConfig.UseOpusSyncCodec == null || SkinwalkerConfig.UseOpusSyncCodec.Value;
                int opusBitrate = SkinwalkerConfig.SyncOpusBitrate != null ? SkinwalkerConfig.SyncOpusBitrate.Value : 48000;
                EncodedVoiceClip hqEncoded = default;
                bool hqOk = useOpus && VoiceAudioCodec.TryEncodeClipOpus(clip, opusBitrate, out hqEncoded);
                // If Opus is disabled or fails, the high-quality encoding at the configured sample
                // rate is tried next.
                if (!hqOk)
                    hqOk = VoiceAudioCodec.TryEncodeClipHighQuality(clip, SkinwalkerConfig.SyncAudioSampleRate.Value, out hqEncoded);

                // If neither higher-quality encoding works, those recipients are moved to the
                // legacy list and still receive the clip.
                if (hqOk)
                    SendEncodedPlayAudio(nm, ai, reusableHqTargets, in hqEncoded);
                else
                    reusableLegacyTargets.AddRange(reusableHqTargets);
            }

            // If legacy encoding fails, these recipients get nothing and no error is logged.
            if (reusableLegacyTargets.Count > 0)
            {
                if (VoiceAudioCodec.TryEncodeClipLegacy(clip, out EncodedVoiceClip legacyEncoded))
                    SendEncodedPlayAudio(nm, ai, reusableLegacyTargets, in legacyEncoded);
            }
        }

        /// <summary>
        /// Payload is the enemy's network object id followed by the encoded clip, sent as one
        /// reliable message to all given targets.
        /// </summary>
        private static void SendEncodedPlayAudio(
            NetworkManager nm,
            EnemyAI ai,
            List<ulong> targets,
            in EncodedVoiceClip encoded)
        {
            // Sizes the buffer from the encoded data plus 64 bytes of headroom, and allows growth
            // to at least 320 KiB. For example, 10,000 data bytes give an initial 10,064 and a cap
            // of 327,680. 400,000 bytes give 400,064 and a cap of 400,128.
            int estimated = (encoded.Data != null ? encoded.Data.Length : 0) + 64;
            int maxCapacity = System.Math.Max(estimated + 64, MAX_WRITER_BYTES);
            // The writer uses Temp native memory, so it is disposed in finally whether the send
            // succeeds or throws.
            var writer = new FastBufferWriter(estimated, Allocator.Temp, maxCapacity: maxCapacity);
            try
            {
                writer.WriteValueSafe(ai.NetworkObjectId);
                VoiceAudioCodec.WriteTo(ref writer, in encoded);

                nm.CustomMessagingManager!.SendNamedMessage(PLAY_AUDIO_MSG, targets, writer, NetworkDelivery.ReliableSequenced);
                SkinwalkerLogger.Log($"Synced voice broadcast: enemy={ai.name} codec={encoded.Codec} rate={encoded.SampleRate} samples={encoded.SampleCount} bytes={encoded.Data?.Length ?? 0} targets={targets.Count}");
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning($"Failed to broadcast synced voice clip for enemy {ai.name}: {e.Message}");
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Playback is accepted only from the server, on a syncing client, while the host's last
        /// config turned synced playback on. Incomplete payloads, unknown objects and dead or
        /// voiceless enemies are dropped.
        /// </summary>
        private void OnPlayAudioReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId)
                return;

            if (!ShouldAcceptSyncedPlayback(isHostingSession, IsClientSyncConfigured(), IsHostSyncedPlaybackActive))
                return;

            try
            {
                // Checks for room for the 8-byte id before the checked read.
                if (!reader.TryBeginRead(sizeof(ulong)))
                    return;

                reader.ReadValueSafe(out ulong networkObjectId);
                if (!VoiceAudioCodec.TryReadFrom(ref reader, out EncodedVoiceClip clip))
                    return;

                var nm = NetworkManager.Singleton;
                NetworkObject? netObj = null;
                bool found = nm != null && nm.SpawnManager != null
                             && nm.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out netObj) && netObj != null;

                if (!found)
                    return;

                var ai = netObj!.GetComponent<EnemyAI>();
                if (ai == null || ai.isEnemyDead || ai.creatureVoice == null)
                    return;

                // For this enemy type the clip plays only on the client of the player it is
                // haunting.
                if (ai is DressGirlAI girl)
                {
                    if (StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController == null
                        || girl.hauntingPlayer != StartOfRound.Instance.localPlayerController)
                    {
                        return;
                    }
                }

                // Decoding creates a new AudioClip. After PlayOneShot it is handed to the
                // persistent component to be destroyed once playback ends.
                if (!VoiceAudioCodec.TryDecodeToAudioClip(in clip, "SkinwalkerSyncedVoice", out AudioClip? tempClip) || tempClip == null)
                    return;

                ai.creatureVoice.PlayOneShot(tempClip);
                MaskedPresentation.NotifyVoicePlayback(ai, tempClip);
                SkinwalkerModPersistent.Instance?.ScheduleDestroyAfterPlayback(tempClip);
                SkinwalkerLogger.Log($"Synced voice received & played: enemy={ai.name} codec={clip.Codec} rate={clip.SampleRate} samples={clip.SampleCount} bytes={clip.Data?.Length ?? 0}");
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning("Failed to handle synced voice playback message: " + e.Message);
            }
        }

        /// <summary>
        /// Sends a client-recorded voice clip to the host.
        /// </summary>
        public bool TryUploadRecordedClipToHost(AudioClip clip)
        {
            // Returns false only when the upload cooldown has not elapsed. Every other outcome
            // returns true, including being skipped, failing to encode and failing to send.
            if (!ShouldUploadToHost(isHostingSession, IsClientSyncConfigured(), IsHostSyncedPlaybackActive) || clip == null)
                return true;

            if (Time.realtimeSinceStartup < nextClientUploadTime)
                return false;

            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
                return true;

            bool useOpus = SkinwalkerConfig.UseOpusSyncCodec == null || SkinwalkerConfig.UseOpusSyncCodec.Value;
            int opusBitrate = SkinwalkerConfig.SyncOpusBitrate != null ? SkinwalkerConfig.SyncOpusBitrate.Value : 48000;
            EncodedVoiceClip encoded = default;
            bool encodeOk = false;
            // Opus and the high-quality encoding are tried only when the host announced protocol 3
            // or higher. Otherwise only the legacy encoding is used.
            if (hostProtocolVersion >= 3)
            {
                encodeOk = useOpus && VoiceAudioCodec.TryEncodeClipOpus(clip, opusBitrate, out encoded);
                if (!encodeOk)
                    encodeOk = VoiceAudioCodec.TryEncodeClipHighQuality(clip, SkinwalkerConfig.SyncAudioSampleRate.Value, out encoded);
            }

            if (!encodeOk)
                encodeOk = VoiceAudioCodec.TryEncodeClipLegacy(clip, out encoded);

            if (!encodeOk)
                return true;

            // Same buffer sizing as SendEncodedPlayAudio. The payload has no object id, only the
            // encoded clip.
            int estimated = (encoded.Data != null ? encoded.Data.Length : 0) + 64;
            int maxCapacity = System.Math.Max(estimated + 64, MAX_WRITER_BYTES);
            var writer = new FastBufferWriter(estimated, Allocator.Temp, maxCapacity: maxCapacity);
            try
            {
                VoiceAudioCodec.WriteTo(ref writer, in encoded);
                nm.CustomMessagingManager.SendNamedMessage(UPLOAD_CLIP_MSG, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);

                // The cooldown restarts only after a successful send, so a send that throws leaves
                // the next attempt unblocked.
                nextClientUploadTime = Time.realtimeSinceStartup + CLIENT_UPLOAD_COOLDOWN + Random.Range(0f, 4f);
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning("Failed to upload recorded voice clip to host: " + e.Message);
            }
            finally
            {
                writer.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Accepts uploads only on a synced-playback host, from a client registered with protocol 2
        /// or higher, when the shared rate gate has passed and the persistent component can take
        /// another clip.
        /// </summary>
        private void OnClientUploadedClip(ulong senderClientId, FastBufferReader reader)
        {
            if (!isHostingSession || !IsHostSyncedPlaybackActive || !clientProtocols.ContainsKey(senderClientId))
                return;

            if (Time.realtimeSinceStartup < nextHostAcceptUploadTime)
                return;

            if (SkinwalkerModPersistent.Instance == null || !SkinwalkerModPersistent.Instance.CanAcceptSyncedClip())
                return;

            try
            {
                if (!VoiceAudioCodec.TryReadFrom(ref reader, out EncodedVoiceClip clip))
                    return;

                if (!VoiceAudioCodec.TryDecodeToAudioClip(in clip, "SkinwalkerClientVoice", out AudioClip? tempClip)
                    || tempClip == null)
                {
                    return;
                }

                SkinwalkerModPersistent.Instance.AddSyncedRecordedClip(tempClip);

                // The gate moves only after a clip is stored. For example, a clip accepted at
                // t=100 s causes uploads from every client to be dropped until t=105 s.
                nextHostAcceptUploadTime = Time.realtimeSinceStartup + HOST_ACCEPT_UPLOAD_INTERVAL;
                SkinwalkerLogger.Log($"Accepted client-uploaded voice clip from {senderClientId}: codec={clip.Codec} rate={clip.SampleRate} samples={clip.SampleCount} bytes={clip.Data?.Length ?? 0}");
            }
            catch (System.Exception e)
            {
                SkinwalkerLogger.LogWarning($"Failed to decode client-contributed voice clip from {senderClientId}: {e.Message}");
            }
        }
    }
}
