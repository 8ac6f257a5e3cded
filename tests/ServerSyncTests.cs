/*
 * Checks that configuration travels from a server to its clients. A server-side TestGame writes
 * what it sends to a joining peer into a MemoryStream, and Client replays those bytes into a new
 * game that is not a server, ticking one frame so the handlers run. The tests cover a valid
 * package replacing the client's own entries, a malformed package being ignored while local
 * reloads stay refused, and a real loopback socket receiving the five kinds on join and the recipe
 * kind again after a reload.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace RecipeManager.Tests
{
    public class ServerSyncTests
    {
        /// <summary>
        /// Each file leaves a visible mark: Arrows sets ArrowWood's recipe to craft 50, and NoHoe
        /// disables the Hoe recipe.
        /// </summary>
        const string Arrows = "recipeModifications:\n  arrows:\n    action: Modify\n    prefab: ArrowWood\n    craftAmount: 50\n";
        const string NoHoe = "recipeModifications:\n  hoe:\n    action: Disable\n    prefab: Hoe\n";

        static Recipe Find(string name) => ObjectDB.instance.m_recipes.Find(r => r.name == name);

        // A client of a server that sent these bytes: its handlers run in the next frame.
        static TestGame Client(byte[] sent, params (string, string)[] files)
        {
            TestGame client = new TestGame(files);
            ZNet.instance.m_isServer = false;
            ZNet.instance.Receive(new ZNetPeer { m_uid = 1 }, new MemoryStream(sent));
            EngineLoop.Tick();
            return client;
        }

        [Fact]
        public void ServersPackageReplacesTheClientsEntriesAndAppliesThem()
        {
            MemoryStream sent = new MemoryStream();
            // The server game is disposed before the client starts, so the captured bytes are the
            // only link between them.
            using (new TestGame(("Recipes.yaml", Arrows)))
            {
                ZNetPeer peer = new ZNetPeer { m_uid = 2, m_stream = sent };
                ZNet.instance.m_peers.Add(peer);
                SynchronizationManager.Instance.PeerJoined(peer);
            }
            using TestGame client = Client(sent.ToArray(), ("Recipes.yaml", NoHoe));
            Assert.True(client.Logged("Received 1 recipe entry from the server."), string.Join("\n", client.Log));
            Assert.True(client.Logged("Received 0 status effect entries from the server."));
            Assert.Equal(new[] { "arrows" }, RecipeUpdater.RecipesToModify.Keys);
            Assert.Equal(50, Find("Recipe_ArrowWood").m_amount);
            // Still enabled, so the client's own NoHoe file was replaced by the server's entries
            // rather than merged with them.
            Assert.True(Find("Recipe_Hoe").m_enabled);
        }

        [Fact]
        public void ClientKeepsItsEntriesOnAnInvalidPackageAndRefusesLocalReloads()
        {
            MemoryStream sent = new MemoryStream();
            ZPackage bad = new ZPackage();
            // An unterminated YAML flow sequence, so the client cannot parse it.
            bad.Write("{recipeModifications: [");
            new ZNetPeer { m_stream = sent }.Send("RecipeManager_Recipes", bad);
            using TestGame client = Client(sent.ToArray(), ("Recipes.yaml", Arrows));
            Assert.True(client.Logged("Received an invalid recipe configuration from the server, it was ignored."));

            client.Write("Recipes.yaml", NoHoe);
            client.Run("RM_Recipes_Reload");
            Assert.True(client.Logged("Not reloading the local recipe files, this game is connected to a server and uses its configuration."));
            Assert.Equal(new[] { "arrows" }, RecipeUpdater.RecipesToModify.Keys);
            Assert.Equal(50, Find("Recipe_ArrowWood").m_amount);
        }

        [Fact]
        public void ServerSendsEveryKindOverLoopbackToAJoiningClientAndAgainAfterAReload()
        {
            using TestGame server = new TestGame(("Recipes.yaml", NoHoe));
            using TcpClient socket = new TcpClient("127.0.0.1", ZNet.instance.StartServer(0)) { ReceiveTimeout = 10000 };
            BinaryReader reader = new BinaryReader(socket.GetStream());
            reader.ReadInt64();
            new BinaryWriter(socket.GetStream()).Write(3L);
            // Waits up to 500 polls of 10 ms, about five seconds, ticking the engine until the
            // server has registered the peer.
            for (int i = 0; i < 500 && ZNet.instance.m_peers.Count == 0; i++) { Thread.Sleep(10); EngineLoop.Tick(); }
            // Each message is a name string, an Int32 length and that many payload bytes; Next
            // returns the name and skips the payload.
            string Next() { string name = reader.ReadString(); reader.ReadBytes(reader.ReadInt32()); return name; }
            string[] kinds = { "Recipes", "Items", "Pieces", "Conversions", "StatusEffects" };
            Assert.Equal(kinds.Select(k => "RecipeManager_" + k), kinds.Select(k => Next()));

            server.Write("Recipes.yaml", Arrows);
            server.Run("RM_Recipes_Reload");
            Assert.Equal("RecipeManager_Recipes", reader.ReadString());
            Assert.Contains("\"arrows\"", new ZPackage(reader.ReadBytes(reader.ReadInt32())).ReadString());
        }
    }
}
