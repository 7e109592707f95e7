/*
 * Holds the ranking data, its JSON wire format and the engine that shares skill levels between
 * players. A character's level is the sum of its floored skill levels. On each Tick a client sends
 * its raw skill array to the server, while the host stores its own total directly. The host keeps
 * totals per peer id, builds a sorted row list and sends it to every remote peer with a known
 * total. Clients validate that list and adopt it. Whenever no list has been built or received in
 * the last 20 seconds, only the local row is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CyvaNia.CharacterLevel
{
    internal sealed class OnlinePeer
    {
        internal long Id;
        internal string Name;
    }

    internal static class LevelMath
    {
        internal const int MaxSkills = 512;
        internal const int MaxTotal = 1000000;

        /// <summary>
        /// Rejects the whole array on null, more than 512 entries, NaN, infinity, a negative value
        /// or a value above 10000, or a running sum past MaxTotal. Example: {12.7, 30.2, 0.9} gives
        /// 12 + 30 + 0 = 42.
        /// </summary>
        internal static bool TrySum(float[] levels, out int total)
        {
            total = 0;
            if (levels == null || levels.Length > MaxSkills) return false;
            foreach (float raw in levels)
            {
                if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0f || raw > 10000f) return false;
                int value = (int)Math.Floor(raw);
                // Written as a subtraction so the check cannot overflow int; value is at most
                // 10000 here.
                if (total > MaxTotal - value) return false;
                total += value;
            }
            return true;
        }
    }

    [DataContract]
    internal sealed class SkillReport
    {
        /// <summary>
        /// The short JSON names keep packets small. IsRequired makes decoding throw when a member
        /// is missing, and TryDecode turns that into false.
        /// </summary>
        [DataMember(Name = "v", IsRequired = true)] public int Version = 1;
        [DataMember(Name = "s", IsRequired = true)] public float[] Skills;
    }

    [DataContract]
    internal sealed class RankRow
    {
        [DataMember(Name = "id", IsRequired = true)] public long PeerId;
        [DataMember(Name = "n", IsRequired = true)] public string Name;
        /// <summary>
        /// Null marks a peer that is online but has no reported total. Sort ranks it as -1, below
        /// every real level.
        /// </summary>
        [DataMember(Name = "l", IsRequired = true)] public int? Level;
    }

    [DataContract]
    internal sealed class RankingPacket
    {
        [DataMember(Name = "v", IsRequired = true)] public int Version = 1;
        [DataMember(Name = "p", IsRequired = true)] public RankRow[] Rows;
    }

    internal static class PacketCodec
    {
        const int MaximumBytes = 48000;
        internal const int MaximumPlayers = 256;

        internal static string Encode<T>(T packet)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, packet);
                // Encode throws rather than send an oversized packet. In the engine the exception
                // leaves Tick.
                if (stream.Length > MaximumBytes) throw new SerializationException("Ranking packet too large.");
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal static bool TryDecode<T>(string payload, out T packet) where T : class
        {
            packet = null;
            // The character count is a cheap first bound. The UTF-8 byte count then catches
            // multi-byte text that is under the limit in chars but not in bytes.
            if (string.IsNullOrEmpty(payload) || payload.Length > MaximumBytes || Encoding.UTF8.GetByteCount(payload) > MaximumBytes)
                return false;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                {
                    // Caps the number of objects one payload may make the serializer build.
                    packet = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
                    {
                        MaxItemsInObjectGraph = 5000
                    }).ReadObject(stream) as T;
                }
                // A payload that decodes to another type gives null through the cast and so
                // returns false. Any serializer exception also returns false.
                return packet != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Replaces control characters with spaces, trims, and cuts to 48 chars. It cuts at 47 when
        /// char 48 would start a surrogate pair, so no half pair is kept. Blank results become the
        /// default name.
        /// </summary>
        internal static string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Personnage";
            var builder = new StringBuilder();
            foreach (char value in name) builder.Append(char.IsControl(value) ? ' ' : value);
            string clean = builder.ToString().Trim();
            if (clean.Length > 48)
            {
                int length = char.IsHighSurrogate(clean[47]) ? 47 : 48;
                clean = clean.Substring(0, length);
            }
            return clean.Length == 0 ? "Personnage" : clean;
        }

        /// <summary>
        /// Sorts by level descending, then name ignoring case, then id, so equal entries always get
        /// the same order. Example: (A, 50), (c, null), (b, 50) become A, b, c.
        /// </summary>
        internal static RankRow[] Sort(IEnumerable<RankRow> rows)
        {
            return rows
                .OrderByDescending(row => row.Level ?? -1)
                .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.PeerId)
                .ToArray();
        }

        internal static bool TryReadRanking(string payload, out RankRow[] rows)
        {
            rows = null;
            RankingPacket packet;
            if (!TryDecode(payload, out packet) || packet.Version != 1 || packet.Rows == null || packet.Rows.Length > MaximumPlayers)
                return false;
            var ids = new HashSet<long>();
            foreach (RankRow row in packet.Rows)
            {
                // One zero id, a repeated id or a level outside 0..1000000 rejects the whole
                // packet rather than just the row.
                if (row == null || row.PeerId == 0 || !ids.Add(row.PeerId) ||
                    (row.Level.HasValue && (row.Level.Value < 0 || row.Level.Value > 1000000)))
                    return false;
                row.Name = CleanName(row.Name);
            }
            // Names are cleaned and rows re-sorted here, so what is shown does not depend on how
            // the sender ordered or cleaned them.
            rows = Sort(packet.Rows);
            return true;
        }
    }

    internal sealed class RankingEngine
    {
        internal const string ReportRpc = "cyvania.characterlevel.v1.skills";
        internal const string RankingRpc = "cyvania.characterlevel.v1.ranking";
        const double RefreshSeconds = 5;
        /// <summary>
        /// Host side only: _totals holds each peer's last level, and _lastReport holds when that
        /// peer's report was last accepted, used for the 0.5 s limit.
        /// </summary>
        readonly Dictionary<long, int> _totals = new Dictionary<long, int>();
        readonly Dictionary<long, double> _lastReport = new Dictionary<long, double>();

        internal RankRow[] Rows { get; private set; } = new RankRow[0];
        internal int LocalLevel { get; private set; }
        internal string LocalName { get; private set; } = "";
        internal bool HasLocalLevel { get; private set; }
        /// <summary>
        /// True only while a list was built or received within the last 20 seconds.
        /// </summary>
        internal bool Synchronized { get { return _lastSnapshot >= 0 && _now - _lastSnapshot <= 20; } }

        IGameApi _game;
        object _networkToken;
        double _now;
        double _nextReport;
        double _nextSnapshot;
        double _lastSnapshot = -1;
        double _lastBroadcast = -1;
        bool _dirty;
        bool _closed;

        internal void Tick(IGameApi game, double now)
        {
            if (_closed) return;
            _now = now;
            object token = game.NetworkToken;
            // A null token ends any current session. A new token, compared by reference, starts a
            // fresh one and registers both handlers for it.
            if (token == null)
            {
                if (_networkToken != null) ResetSession();
                return;
            }
            if (token != _networkToken)
            {
                ResetSession();
                _game = game;
                _networkToken = token;
                // Each handler captures its token and drops calls once the engine has moved to
                // another session or been closed.
                game.Register(ReportRpc, (sender, text) => { if (_networkToken == token && !_closed) ReceiveReport(sender, text); });
                game.Register(RankingRpc, (sender, text) => { if (_networkToken == token && !_closed) ReceiveRanking(sender, text); });
            }

            if (now >= _nextReport && game.HasLocalPlayer)
            {
                // The next read is scheduled before reading, so a failed read also waits 5 seconds
                // before the next try.
                _nextReport = now + RefreshSeconds;
                float[] skills;
                string name;
                int total;
                if (game.TryGetLocalSkills(out skills, out name) && LevelMath.TrySum(skills, out total))
                {
                    LocalLevel = total;
                    LocalName = PacketCodec.CleanName(name);
                    HasLocalLevel = true;
                    // The host stores its total directly. A client sends the raw array, and the
                    // server sums it again with the same limits.
                    if (game.IsServer) { _totals[game.LocalPeerId] = total; _dirty = true; }
                    else if (game.ServerPeerId != 0)
                        game.Send(game.ServerPeerId, ReportRpc, PacketCodec.Encode(new SkillReport { Skills = skills }));
                }
            }
            // The host publishes every 5 seconds, and sooner when a total changed, but then no
            // more than once per 0.5 s.
            if (game.IsServer && (now >= _nextSnapshot || (_dirty && now - _lastBroadcast >= 0.5)))
                PublishRanking();
        }

        void ReceiveReport(long sender, string payload)
        {
            // Reports count only from peers the host currently lists. A second report within 0.5 s
            // of the last accepted one is ignored.
            if (_game == null || !_game.IsServer || !_game.GetPeers().Any(player => player.Id == sender)) return;
            double lastReport;
            if (_lastReport.TryGetValue(sender, out lastReport) && _now - lastReport < 0.5) return;
            SkillReport report;
            int total;
            if (!PacketCodec.TryDecode(payload, out report) || report.Version != 1 ||
                !LevelMath.TrySum(report.Skills, out total))
                return;
            _totals[sender] = total;
            _lastReport[sender] = _now;
            _dirty = true;
        }

        void PublishRanking()
        {
            var peers = _game.GetPeers().Where(peer => peer.Id != 0).GroupBy(peer => peer.Id).Select(group => group.First()).ToList();
            float[] skills;
            string name;
            // Adds the host's own character unless it is a dedicated server. The skills read here
            // only serves to get the name and confirm the player exists.
            if (!_game.IsDedicated && _game.HasLocalPlayer && _game.TryGetLocalSkills(out skills, out name))
                peers.Add(new OnlinePeer { Id = _game.LocalPeerId, Name = name });
            // Deduplicated again because the host's id may already be in the list, then capped at
            // 256 so the packet passes the receiver's check.
            peers = peers.Where(peer => peer.Id != 0).GroupBy(peer => peer.Id).Select(group => group.First()).Take(PacketCodec.MaximumPlayers).ToList();
            var activeIds = new HashSet<long>(peers.Select(peer => peer.Id));
            // Totals and report times of peers no longer listed are dropped. ToArray copies the
            // keys first so the dictionary is not changed while being enumerated.
            foreach (long id in _totals.Keys.Where(id => !activeIds.Contains(id)).ToArray()) _totals.Remove(id);
            foreach (long id in _lastReport.Keys.Where(id => !activeIds.Contains(id)).ToArray()) _lastReport.Remove(id);
            Rows = PacketCodec.Sort(peers.Select(peer => new RankRow
            {
                PeerId = peer.Id,
                Name = PacketCodec.CleanName(peer.Name),
                Level = _totals.ContainsKey(peer.Id) ? (int?)_totals[peer.Id] : null
            }));
            _lastSnapshot = _now;
            _lastBroadcast = _now;
            _nextSnapshot = _now + RefreshSeconds;
            _dirty = false;
            // The packet is encoded once. It goes only to remote peers with a known total, so
            // peers that never reported receive nothing.
            var packet = PacketCodec.Encode(new RankingPacket { Rows = Rows });
            foreach (OnlinePeer peer in peers)
                if (peer.Id != _game.LocalPeerId && _totals.ContainsKey(peer.Id))
                    _game.Send(peer.Id, RankingRpc, packet);
        }

        void ReceiveRanking(long sender, string payload)
        {
            // Rankings are accepted only on a client and only from the current server peer.
            if (_game == null || _game.IsServer || sender != _game.ServerPeerId) return;
            RankRow[] rows;
            if (!PacketCodec.TryReadRanking(payload, out rows)) return;
            Rows = rows;
            _lastSnapshot = _now;
        }

        internal RankRow[] DisplayRows()
        {
            // Without a recent list, only the local row is shown, and only once a local level has
            // been read.
            if (Synchronized) return Rows;
            return HasLocalLevel && _game != null && _game.HasLocalPlayer
                ? new[] { new RankRow { PeerId = _game.LocalPeerId, Name = LocalName, Level = LocalLevel } }
                : new RankRow[0];
        }

        /// <summary>
        /// The schedules go back to 0, so the next Tick in a new session reports and publishes at
        /// once. _closed is left as it is.
        /// </summary>
        void ResetSession()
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
            _closed = true;
        }
    }
}
