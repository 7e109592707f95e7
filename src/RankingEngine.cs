/*
 * Runs the ranking protocol on both sides of a session, driven by Tick. Every player sums their
 * own skills every 5 seconds; clients send theirs to the server, while the host records its own
 * total directly. The server collects totals per peer, and PublishRanking builds the sorted list,
 * keeps it as Rows and sends it to clients, who replace their own Rows on receipt. All state
 * belongs to one network session, identified by the token object, and is cleared whenever that
 * token changes or disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.CharacterLevel
{
    internal sealed class RankingEngine
    {
        internal const string ReportRpc = "cyvania.characterlevel.v1.skills";
        internal const string RankingRpc = "cyvania.characterlevel.v1.ranking";
        private const double RefreshSeconds = 5;
        /// <summary>
        /// Latest total per peer id; filled only on the server and pruned to the current peers on
        /// each publish.
        /// </summary>
        private readonly Dictionary<long, int> _totals = new Dictionary<long, int>();
        /// <summary>
        /// Time of each peer's last accepted report, used for the 0.5-second throttle.
        /// </summary>
        private readonly Dictionary<long, double> _lastReport = new Dictionary<long, double>();
        private IGameApi _game;
        private object _networkToken;
        private double _now;
        private double _nextReport;
        private double _nextSnapshot;
        private double _lastSnapshot = -1;
        private double _lastBroadcast = -1;
        private bool _dirty;
        private bool _closed;

        internal RankRow[] Rows { get; private set; } = new RankRow[0];
        internal string LocalName { get; private set; } = "";
        internal int LocalLevel { get; private set; }
        internal bool HasLocalLevel { get; private set; }
        /// <summary>
        /// True when a ranking was built or received within the last 20 seconds, that is, four
        /// missed 5-second snapshots.
        /// </summary>
        internal bool Synchronized { get { return _lastSnapshot >= 0 && _now - _lastSnapshot <= 20; } }

        internal void Tick(IGameApi game, double now)
        {
            if (_closed)
            {
                return;
            }
            _now = now;
            object token = game.NetworkToken;
            if (token == null)
            {
                if (_networkToken != null)
                {
                    ResetSession();
                }
                return;
            }
            // The token is compared by reference. Handlers are registered once per session and
            // capture their token, so a handler left from an earlier session ignores later calls.
            if (token != _networkToken)
            {
                ResetSession();
                _game = game;
                _networkToken = token;
                game.Register(ReportRpc, (sender, text) => { if (_networkToken == token && !_closed) ReceiveReport(sender, text); });
                game.Register(RankingRpc, (sender, text) => { if (_networkToken == token && !_closed) ReceiveRanking(sender, text); });
            }

            if (now >= _nextReport && game.HasLocalPlayer)
            {
                // The next attempt is scheduled even when reading or summing fails, so a failing
                // read is retried every 5 seconds rather than every frame.
                _nextReport = now + RefreshSeconds;
                float[] skills;
                string name;
                int total;
                if (game.TryGetLocalSkills(out skills, out name) && LevelMath.TrySum(skills, out total))
                {
                    LocalLevel = total;
                    LocalName = PacketCodec.CleanName(name);
                    HasLocalLevel = true;
                    if (game.IsServer)
                    {
                        _totals[game.LocalPeerId] = total;
                        _dirty = true;
                    }
                    else if (game.ServerPeerId != 0)
                    {
                        game.Send(game.ServerPeerId, ReportRpc, PacketCodec.Encode(new SkillReport { Skills = skills }));
                    }
                }
            }

            // A snapshot goes out every 5 seconds, or sooner after a change, but never within 0.5
            // seconds of the last broadcast.
            if (game.IsServer && (now >= _nextSnapshot || (_dirty && now - _lastBroadcast >= 0.5)))
            {
                PublishRanking();
            }
        }

        private void ReceiveReport(long sender, string payload)
        {
            if (_game == null || !_game.IsServer)
            {
                return;
            }
            if (!_game.GetPeers().Any(player => player.Id == sender))
            {
                return;
            }
            double lastTime;
            // A sender who reports again within 0.5 seconds of their last accepted report is
            // ignored; a rejected payload does not update that time.
            if (_lastReport.TryGetValue(sender, out lastTime) && _now - lastTime < 0.5)
            {
                return;
            }
            SkillReport report;
            int total;
            if (!PacketCodec.TryDecode(payload, out report) || report.Version != 1 || !LevelMath.TrySum(report.Skills, out total))
            {
                return;
            }
            _totals[sender] = total;
            _lastReport[sender] = _now;
            _dirty = true;
        }

        private void PublishRanking()
        {
            // Zero and duplicate ids are dropped both before and after the host's own entry is
            // added, because the host id may already be among the peers; the list is then capped
            // at 256 to fit one packet.
            List<OnlinePeer> peers = _game.GetPeers()
                .Where(peer => peer.Id != 0)
                .GroupBy(peer => peer.Id)
                .Select(group => group.First())
                .ToList();
            string localName;
            float[] localSkills;
            if (!_game.IsDedicated && _game.HasLocalPlayer && _game.TryGetLocalSkills(out localSkills, out localName))
            {
                peers.Add(new OnlinePeer { Id = _game.LocalPeerId, Name = localName });
            }
            peers = peers
                .Where(peer => peer.Id != 0)
                .GroupBy(peer => peer.Id)
                .Select(group => group.First())
                .Take(PacketCodec.MaximumPlayers)
                .ToList();
            HashSet<long> activeIds = new HashSet<long>(peers.Select(peer => peer.Id));
            // Totals and throttle times of departed peers are removed, so an id that returns must
            // report again.
            foreach (long id in _totals.Keys.Where(id => !activeIds.Contains(id)).ToArray())
            {
                _totals.Remove(id);
            }
            foreach (long id in _lastReport.Keys.Where(id => !activeIds.Contains(id)).ToArray())
            {
                _lastReport.Remove(id);
            }

            // A peer with no stored total gets a null level and is shown last.
            Rows = PacketCodec.Sort(peers.Select(peer => new RankRow
            {
                PeerId = peer.Id,
                Name = PacketCodec.CleanName(peer.Name),
                Level = _totals.TryGetValue(peer.Id, out int value) ? value : (int?)null
            }));
            _lastSnapshot = _now;
            _lastBroadcast = _now;
            _nextSnapshot = _now + RefreshSeconds;
            _dirty = false;

            string payload = PacketCodec.Encode(new RankingPacket { Rows = Rows });
            foreach (OnlinePeer peer in peers)
            {
                // Only peers that have already reported receive the list; the host keeps Rows
                // locally.
                if (peer.Id != _game.LocalPeerId && _totals.ContainsKey(peer.Id))
                {
                    _game.Send(peer.Id, RankingRpc, payload);
                }
            }
        }

        private void ReceiveRanking(long sender, string payload)
        {
            // Rankings are accepted only on clients, and only from the current server id.
            if (_game == null || _game.IsServer || sender != _game.ServerPeerId)
            {
                return;
            }
            RankRow[] rows;
            if (!PacketCodec.TryReadRanking(payload, out rows))
            {
                return;
            }
            Rows = rows;
            _lastSnapshot = _now;
        }

        internal RankRow[] DisplayRows()
        {
            // Without a recent ranking, the panel falls back to a single row with the local
            // player's own level, or to nothing.
            if (Synchronized)
            {
                return Rows;
            }
            if (HasLocalLevel && _game != null && _game.HasLocalPlayer)
            {
                return new[] { new RankRow { PeerId = _game.LocalPeerId, Name = LocalName, Level = LocalLevel } };
            }
            return new RankRow[0];
        }

        /// <summary>
        /// Clearing the token and zeroing the schedule means the next Tick with a token registers
        /// the handlers and reports at once.
        /// </summary>
        private void ResetSession()
        {
            _game = null;
            _networkToken = null;
            _totals.Clear();
            _lastReport.Clear();
            Rows = new RankRow[0];
            LocalLevel = 0;
            LocalName = "";
            HasLocalLevel = false;
            _nextReport = 0;
            _nextSnapshot = 0;
            _lastSnapshot = -1;
            _lastBroadcast = -1;
            _dirty = false;
        }

        internal void Close()
        {
            ResetSession();
            // Set after the reset, so later Ticks return at once and already registered handlers
            // stop forwarding.
            _closed = true;
        }
    }
}
