/*
 * Checks the rules SkinwalkerNetworkManager uses to decide who syncs voice with the host. The
 * rules cover when host config is applied, when synced playback and uploads are allowed, and how
 * clients register a protocol version. Targets are also split into high-quality and legacy lists
 * by protocol. Most tests call the static helpers directly with plain collections, and none use a
 * network.
 */
using System.Collections.Generic;
using Xunit;

namespace SkinwalkersCompat.Tests
{
    public class NetworkRuleTests
    {
        [Theory]
        [InlineData(false, true, true, true, true)]
        [InlineData(true, true, true, false, false)]
        [InlineData(false, false, true, false, false)]
        [InlineData(false, true, false, true, false)]
        public void SyncGates(bool hosting, bool syncWithHost, bool hostSyncedActive, bool applyConfig, bool playAndUpload)
        {
            Assert.Equal(applyConfig, SkinwalkerNetworkManager.ShouldApplyHostConfig(hosting, syncWithHost));
            Assert.Equal(playAndUpload, SkinwalkerNetworkManager.ShouldAcceptSyncedPlayback(hosting, syncWithHost, hostSyncedActive));
            Assert.Equal(playAndUpload, SkinwalkerNetworkManager.ShouldUploadToHost(hosting, syncWithHost, hostSyncedActive));
        }

        [Fact]
        public void ClientSyncFollowsTheSettingAndDefaultsToOn()
        {
            TestWorld.StartPlugin("[Sync]\nSyncWithHost = false\n");
            Assert.False(SkinwalkerNetworkManager.IsClientSyncConfigured());
            var entry = SkinwalkerConfig.SyncWithHost;
            // A null config entry counts as sync on; the original entry is put back afterwards.
            SkinwalkerConfig.SyncWithHost = null!;
            Assert.True(SkinwalkerNetworkManager.IsClientSyncConfigured());
            SkinwalkerConfig.SyncWithHost = entry;
        }

        [Fact]
        public void ProtocolRegistration()
        {
            var protocols = new Dictionary<ulong, byte>();

            // Same protocol again returns false, a change returns true, protocol 1 is refused, and
            // a sender equal to the 0 passed in is refused.
            Assert.True(Register(5, 3, out bool optedOut));
            Assert.False(optedOut);
            Assert.False(Register(5, 3, out _));
            Assert.True(Register(5, 2, out _));
            Assert.Equal(2, protocols[5]);
            Assert.False(Register(6, 1, out _));
            Assert.False(Register(0, 3, out _));
            Assert.False(protocols.ContainsKey(6) || protocols.ContainsKey(0));

            // Protocol 0 opts out, removes the sender's entry and returns false.
            Assert.False(Register(5, 0, out optedOut));
            Assert.True(optedOut);
            Assert.Empty(protocols);

            bool Register(ulong sender, byte protocol, out bool opted)
                => SkinwalkerNetworkManager.HandleClientProtocolRegistration(protocols, sender, 0, protocol, out opted);
        }

        [Fact]
        public void TargetsSplitByProtocol()
        {
            // Prefilled entries 99 and 98 must vanish, so the partition clears both lists before
            // filling them.
            var hq = new List<ulong> { 99 };
            var legacy = new List<ulong> { 98 };
            var protocols = new Dictionary<ulong, byte> { [1] = 3, [2] = 2, [3] = 4 };

            // Protocols 3 and 4 go to hq; protocol 2 and unregistered client 4 go to legacy.
            SkinwalkerNetworkManager.PartitionTargetsByProtocol(new List<ulong> { 1, 2, 3, 4 }, protocols, hq, legacy);
            Assert.Equal(new ulong[] { 1, 3 }, hq);
            Assert.Equal(new ulong[] { 2, 4 }, legacy);

            // Null targets leave both lists cleared and empty.
            SkinwalkerNetworkManager.PartitionTargetsByProtocol(null!, protocols, hq, legacy);
            Assert.Empty(hq);
            Assert.Empty(legacy);
        }
    }
}
