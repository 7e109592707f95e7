/*
 * Drives the character-level plug-in and its ranking engine through whole sessions, one per test.
 * Each test first calls Enter to install a network, a router and a local player as the current
 * game, then loads the plug-in or builds a RankingEngine and GameApi and drives them. It sends
 * Unity messages by name and moves the clock by hand. Messages between routers stay queued until
 * the receiving router's Deliver is called, and Inbox captures the payloads. Results are read back
 * through engine rows, the labels drawn in OnGUI and the captured console output.
 */
using BepInEx.Configuration;
using CyvaNia.CharacterLevel;
using UnityEngine;
using Xunit;

namespace CharacterLevel.Tests
{
    /// <summary>
    /// The jobs, through the plug-in, GameApi and RankingEngine over the game stand-in. Each test
    /// makes its own game current, as the host part does before a frame.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// The keys of the eight settings in the "Affichage" section. The keys stay the same in
        /// every language; only descriptions and category tags change.
        /// </summary>
        private static readonly string[] Keys = { "Afficher", "Touche", "Echelle", "Largeur", "PositionVerticale", "MargeDroite", "LignesVisibles", "OpaciteFond" };

        /// <summary>
        /// Loads the plug-in once per saved language and expects it to enable itself, log that it
        /// is active and bind exactly eight settings. Each setting must carry a single
        /// ConfigurationManagerAttributes tag whose category is translated.
        /// </summary>
        [Fact]
        public void LoadBindsTheEightSettingsInTheSavedLanguage()
        {
            Enter(new ZNet { m_isServer = true }, 1, new Player("Host"));
            foreach (string language in new[] { "English", "fr-FR" })
            {
                PlayerPrefs.SetString("language", language);
                string log;
                CharacterLevelPlugin plugin = Load(out log);
                Assert.True(plugin.enabled);
                Assert.Contains("active", log);
                Assert.Equal(8, plugin.Config.Count);
                ConfigDescription shown = plugin.Config["Affichage", "Afficher"].Description;
                Assert.Equal(language == "English" ? "Show connected players and their levels on the right side of the screen." : "Afficher les joueurs connectés et leur niveau à droite de l’écran.", shown.Description);
                foreach (string key in Keys)
                {
                    var tag = Assert.IsType<ConfigurationManagerAttributes>(Assert.Single(plugin.Config["Affichage", key].Description.Tags));
                    Assert.Equal(language == "English" ? "Display" : "Affichage", tag.Category);
                }
            }
            // Restores English so later tests that expect English labels such as "Connected
            // players" are not affected by the order in which tests run.
            PlayerPrefs.SetString("language", "English");
        }

        /// <summary>
        /// The host ranks itself and each ready listed peer. It accepts reports only from listed
        /// peers and sends the ranking only to peers that reported.
        /// </summary>
        [Fact]
        public void HostRanksListedPeersAndSendsTheRankingToReportersOnly()
        {
            var net = new ZNet { m_isServer = true };
            net.m_peers.Add(new ZNetPeer(2, "Alice"));
            net.m_peers.Add(new ZNetPeer(3, "Bob"));
            // Carl is listed but not ready, so he must not appear in the ranking at all.
            net.m_peers.Add(new ZNetPeer(4, "Carl") { m_ready = false });
            ZRoutedRpc host = Enter(net, 1, new Player("Host", 10.5f));
            var engine = new RankingEngine();
            var api = new GameApi();
            engine.Tick(api, 0);
            // Routers for the peers, so the host's outgoing ranking calls can be delivered and
            // captured.
            var alice = new ZRoutedRpc(2);
            var bob = new ZRoutedRpc(3);
            List<string> toAlice = Inbox(alice, RankingEngine.RankingRpc);
            List<string> toBob = Inbox(bob, RankingEngine.RankingRpc);

            alice.InvokeRoutedRPC(1, RankingEngine.ReportRpc, Report(20.7f));
            host.Deliver();
            engine.Tick(api, 0.2);
            // A second report from Alice a fraction of a second later. The expected ranking still
            // shows 20 from the first report, so this one must not replace it.
            alice.InvokeRoutedRPC(1, RankingEngine.ReportRpc, Report(50f));
            host.Deliver();
            engine.Tick(api, 0.5);
            // Router 9 is not among the listed peers, so its report of 99 must leave no row.
            new ZRoutedRpc(9).InvokeRoutedRPC(1, RankingEngine.ReportRpc, Report(99f));
            host.Deliver();
            engine.Tick(api, 1.0);
            alice.Deliver();
            bob.Deliver();

            // Host 10.5 shows as 10 and Alice 20.7 as 20. Bob never reported, so his level is "-"
            // and he sorts last.
            Assert.Equal(new[] { "Alice 20", "Host 10", "Bob -" }, engine.Rows.Select(Text));
            RankRow[] sent;
            // Inbox entries read "sender:payload", so Substring(2) strips "1:" for a single-digit
            // sender id before decoding.
            Assert.True(PacketCodec.TryReadRanking(Assert.Single(toAlice).Substring(2), out sent));
            Assert.Equal(engine.Rows.Select(Text), sent.Select(Text));
            // Bob never reported, so he must receive no ranking even though he is listed.
            Assert.Empty(toBob);
        }

        /// <summary>
        /// A client sends its skill levels to its server peer. It shows only itself until a ranking
        /// arrives from that server, ignores rankings from any other sender and falls back to
        /// itself once the ranking is old.
        /// </summary>
        [Fact]
        public void ClientReportsToItsServerAndShowsOnlyItsRanking()
        {
            ZRoutedRpc client = Enter(new ZNet { m_serverPeer = new ZNetPeer(1, "Host") }, 2, new Player("Alice", 3.5f, 4.9f));
            var server = new ZRoutedRpc(1);
            List<string> reports = Inbox(server, RankingEngine.ReportRpc);
            var engine = new RankingEngine();
            var api = new GameApi();
            engine.Tick(api, 0);
            server.Deliver();
            SkillReport report;
            Assert.True(PacketCodec.TryDecode(Assert.Single(reports).Substring(2), out report));
            Assert.Equal(new[] { 3.5f, 4.9f }, report.Skills);
            // With skills 3.5 and 4.9, the local row is expected to read level 7.
            Assert.Equal(new[] { "Alice 7" }, engine.DisplayRows().Select(Text));

            server.InvokeRoutedRPC(2, RankingEngine.RankingRpc, Ranking(new RankRow { PeerId = 2, Name = "Alice", Level = 7 }, new RankRow { PeerId = 1, Name = "Host", Level = 10 }));
            // A ranking from peer 5, which is not the client's server, must be ignored, so Mallory
            // never appears.
            new ZRoutedRpc(5).InvokeRoutedRPC(2, RankingEngine.RankingRpc, Ranking(new RankRow { PeerId = 5, Name = "Mallory", Level = 999 }));
            client.Deliver();
            engine.Tick(api, 1);
            Assert.Equal(new[] { "Host 10", "Alice 7" }, engine.DisplayRows().Select(Text));

            // Twenty seconds after the ranking arrived at time 1, the display is expected to drop
            // back to the local row alone.
            engine.Tick(api, 21);
            Assert.Equal(new[] { "Alice 7" }, engine.DisplayRows().Select(Text));
        }

        /// <summary>
        /// The panel is drawn from the plug-in's own Update and OnGUI with eleven peers and the
        /// host, so there are more players than visible rows.
        /// </summary>
        [Fact]
        public void PanelDrawsTheVisibleRowsAndTheKeyTogglesIt()
        {
            var net = new ZNet { m_isServer = true };
            for (int id = 2; id <= 12; id++)
            {
                net.m_peers.Add(new ZNetPeer(id, "Peer" + id));
            }
            Enter(net, 1, new Player("Host", 10.5f));
            string log;
            CharacterLevelPlugin plugin = Load(out log);
            Time.realtimeSinceStartup = 0;
            plugin.SendMessage("Update");
            List<KeyValuePair<string, Rect>> labels = Gui(plugin, EventType.Repaint, KeyCode.None);
            // Drawing starts with the title and then alternates name and level labels. Host comes
            // first with level 10. The unranked peers follow with "-", and Peer10 comes before
            // Peer2.
            Assert.Equal(new[] { "Connected players", "Host", "10", "Peer10", "-" }, labels.Take(5).Select(label => label.Key));
            // One title label plus a name and a level for each of ten rows, so one player is left
            // out.
            Assert.Equal(1 + 2 * 10, labels.Count);
            // Every label must end at least 20 pixels left of the screen's right edge and start no
            // higher than a third of the screen height.
            Assert.All(labels, label => Assert.True(label.Value.x + label.Value.width <= Screen.width - 20 && label.Value.y >= 0.33f * Screen.height));

            ConfigEntryBase visible = plugin.Config["Affichage", "Afficher"];
            // F7 must leave the "Afficher" setting unchanged, and F8 must toggle it off and mark
            // the event as used.
            Gui(plugin, EventType.KeyDown, KeyCode.F7);
            Assert.Equal(true, visible.BoxedValue);
            Gui(plugin, EventType.KeyDown, KeyCode.F8);
            Assert.Equal(false, visible.BoxedValue);
            Assert.Equal(EventType.Used, Event.current.type);
            Assert.Empty(Gui(plugin, EventType.Repaint, KeyCode.None));
        }

        /// <summary>
        /// Moving to a new router starts a new session without reloading the plug-in. After
        /// OnDestroy, neither late ranking calls nor further Update calls may have any effect.
        /// </summary>
        [Fact]
        public void NewSessionResetsAndDestroyedPluginIgnoresTicksAndLateCalls()
        {
            var net = new ZNet { m_serverPeer = new ZNetPeer(1, "Host") };
            Enter(net, 2, new Player("Alice", 7f));
            var server = new ZRoutedRpc(1);
            List<string> reports = Inbox(server, RankingEngine.ReportRpc);
            string log;
            CharacterLevelPlugin plugin = Load(out log);
            string ranking = Ranking(new RankRow { PeerId = 1, Name = "Host", Level = 10 }, new RankRow { PeerId = 2, Name = "Alice", Level = 7 });
            string[] synchronized = { "Connected players", "Host", "10", "Alice", "7" };
            Time.realtimeSinceStartup = 0;
            plugin.SendMessage("Update");
            server.InvokeRoutedRPC(2, RankingEngine.RankingRpc, ranking);
            ZRoutedRpc.instance.Deliver();
            Assert.Equal(synchronized, Gui(plugin, EventType.Repaint, KeyCode.None).Select(label => label.Key));

            // Same network and player but a new router, as when joining again. The engine must
            // drop the old ranking and show only the local row until a ranking reaches the new
            // router.
            ZRoutedRpc next = Enter(net, 2, Player.m_localPlayer);
            Time.realtimeSinceStartup = 1;
            plugin.SendMessage("Update");
            Assert.Equal(new[] { "Connected players", "Alice", "7" }, Gui(plugin, EventType.Repaint, KeyCode.None).Select(label => label.Key));
            server.InvokeRoutedRPC(2, RankingEngine.RankingRpc, ranking);
            next.Deliver();
            Assert.Equal(synchronized, Gui(plugin, EventType.Repaint, KeyCode.None).Select(label => label.Key));

            plugin.SendMessage("OnDestroy");
            server.InvokeRoutedRPC(2, RankingEngine.RankingRpc, ranking);
            next.Deliver();
            Time.realtimeSinceStartup = 10;
            plugin.SendMessage("Update");
            server.Deliver();
            Assert.Empty(Gui(plugin, EventType.Repaint, KeyCode.None));
            // Reports from the Updates at times 0 and 1 are counted; the Update at time 10 after
            // OnDestroy must not add one.
            Assert.Equal(2, reports.Count);
        }

        /// <summary>
        /// 256 peers with 48-character names make the ranking packet too large on every tick. The
        /// resulting warning must appear once for the ticks at 0, 5 and 10, and again at 15.
        /// </summary>
        [Fact]
        public void FaultsAreLoggedAtMostOnceEveryFifteenSeconds()
        {
            var net = new ZNet { m_isServer = true };
            for (int index = 0; index < 256; index++)
            {
                // Large negative ids, each distinct, keep every peer separate and add to the
                // encoded size.
                net.m_peers.Add(new ZNetPeer(-1000000000000000000 - index, new string('名', 48)));
            }
            Enter(net, 1, new Player("Host", 1f));
            string log;
            CharacterLevelPlugin plugin = Load(out log);
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is swapped so warnings can be counted, and the finally block restores
            // it even when an assertion fails.
            Console.SetOut(output);
            try
            {
                foreach (float now in new[] { 0f, 5f, 10f })
                {
                    Time.realtimeSinceStartup = now;
                    plugin.SendMessage("Update");
                }
                Assert.Single(Warnings(output));
                Time.realtimeSinceStartup = 15f;
                plugin.SendMessage("Update");
                Assert.Equal(2, Warnings(output).Length);
                Assert.Contains("Ranking packet too large.", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private static string[] Warnings(StringWriter output)
        {
            // Only lines starting with "[Warning:" count, so other log lines do not affect the
            // totals.
            return output.ToString().Split('\n').Where(line => line.StartsWith("[Warning:")).ToArray();
        }

        /// <summary>
        /// Makes a game current with a new router of the given id.
        /// </summary>
        private static ZRoutedRpc Enter(ZNet net, long id, Player player)
        {
            // The network, router and local player are set together, because the tests expect the
            // engine to notice a new router as a new session.
            ZNet.instance = net;
            ZRoutedRpc.instance = new ZRoutedRpc(id);
            Player.m_localPlayer = player;
            return ZRoutedRpc.instance;
        }

        /// <summary>
        /// Creates the plug-in on a new settings file and sends it Awake, as the mod loader and
        /// Unity do, and returns what it logged.
        /// </summary>
        private static CharacterLevelPlugin Load(out string log)
        {
            // Deleting the settings file makes every load start from the default values rather
            // than from values saved by an earlier test.
            string settings = Path.Combine("BepInEx", "config", CharacterLevelPlugin.PluginGuid + ".cfg");
            if (File.Exists(settings))
            {
                File.Delete(settings);
            }
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured only around Awake, so the returned log holds just what
            // loading wrote.
            Console.SetOut(output);
            var plugin = new CharacterLevelPlugin();
            plugin.SendMessage("Awake");
            Console.SetOut(console);
            log = output.ToString();
            return plugin;
        }

        private static List<KeyValuePair<string, Rect>> Gui(CharacterLevelPlugin plugin, EventType type, KeyCode key)
        {
            // The shared label list is cleared so that only labels from this OnGUI call are
            // returned.
            GUI.Labels.Clear();
            Event.current = new Event { type = type, keyCode = key };
            plugin.SendMessage("OnGUI");
            return GUI.Labels.ToList();
        }

        /// <summary>
        /// Each call the router delivers, written "sender:payload".
        /// </summary>
        private static List<string> Inbox(ZRoutedRpc router, string method)
        {
            var calls = new List<string>();
            // A handler registered for the method name records each delivered call with its sender
            // id in front.
            router.Register<string>(method, (sender, payload) => calls.Add(sender + ":" + payload));
            return calls;
        }

        private static string Report(params float[] skills)
        {
            return PacketCodec.Encode(new SkillReport { Skills = skills });
        }

        private static string Ranking(params RankRow[] rows)
        {
            return PacketCodec.Encode(new RankingPacket { Rows = rows });
        }

        private static string Text(RankRow row)
        {
            // A missing level prints "-", which matches how unranked players appear on the panel.
            return row.Name + " " + (row.Level.HasValue ? row.Level.Value.ToString() : "-");
        }
    }
}
