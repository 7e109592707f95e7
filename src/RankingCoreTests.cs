/*
 * Holds the validation and wire format shared by the host and the clients. Skill levels are summed
 * into a bounded whole-number level. Reports and rankings travel as small JSON contracts with
 * one-letter keys, and decoding rejects oversized, malformed or inconsistent payloads instead of
 * throwing. Ranking rows are cleaned and put in one fixed order, so every client shows the same
 * list.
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
        /// Adds the floor of each level. It fails on a null or overlong array, on any NaN,
        /// infinite, negative or above-10000 entry, or when the total would pass MaxTotal. For
        /// example, 12.7 and 3.2 give 12 + 3 = 15, and an empty array succeeds with 0.
        /// </summary>
        internal static bool TrySum(float[] levels, out int total)
        {
            total = 0;
            if (levels == null || levels.Length > MaxSkills)
            {
                return false;
            }
            foreach (float level in levels)
            {
                if (float.IsNaN(level) || float.IsInfinity(level) || level < 0 || level > 10000)
                {
                    return false;
                }
                int integer = (int)Math.Floor(level);
                // Written as a subtraction so the comparison itself cannot overflow int.
                if (total > MaxTotal - integer)
                {
                    return false;
                }
                total += integer;
            }
            return true;
        }
    }

    [DataContract]
    internal sealed class SkillReport
    {
        [DataMember(Name = "v", IsRequired = true)] public int Version = 1;
        [DataMember(Name = "s", IsRequired = true)] public float[] Skills;
    }

    [DataContract]
    internal sealed class RankRow
    {
        [DataMember(Name = "id", IsRequired = true)] public long PeerId;
        [DataMember(Name = "n", IsRequired = true)] public string Name;
        /// <summary>
        /// Null means the peer has not reported a level yet.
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
        private const int MaximumBytes = 48000;
        internal const int MaximumPlayers = 256;

        internal static string Encode<T>(T packet)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, packet);
                // The size is checked after serializing, and the thrown exception propagates to
                // the caller.
                if (stream.Length > MaximumBytes)
                {
                    throw new SerializationException("Ranking packet too large.");
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal static bool TryDecode<T>(string payload, out T packet) where T : class
        {
            packet = null;
            // The character count is checked first as a cheap bound before the UTF-8 bytes are
            // counted.
            if (string.IsNullOrEmpty(payload) || payload.Length > MaximumBytes || Encoding.UTF8.GetByteCount(payload) > MaximumBytes)
            {
                return false;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
                {
                    // The item cap limits how large a decoded object graph may grow; any parse
                    // failure becomes a false result.
                    packet = new DataContractJsonSerializer(
                        typeof(T),
                        new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 5000 }).ReadObject(stream) as T;
                }
                return packet != null;
            }
            catch (Exception) { return false; }
        }

        internal static string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Personnage";
            }
            StringBuilder builder = new StringBuilder();
            foreach (char character in name)
            {
                // Control characters become spaces and the result is trimmed, so a name made only
                // of control characters falls back to the default.
                builder.Append(char.IsControl(character) ? ' ' : character);
            }
            string clean = builder.ToString().Trim();
            if (clean.Length > 48)
            {
                // Cuts to 48 UTF-16 units, or to 47 when the 48th unit is the first half of a
                // surrogate pair, so no half character is kept.
                int count = char.IsHighSurrogate(clean[47]) ? 47 : 48;
                clean = clean.Substring(0, count);
            }
            return clean.Length == 0 ? "Personnage" : clean;
        }

        internal static RankRow[] Sort(IEnumerable<RankRow> rows)
        {
            // Highest level first, with unreported levels counted as -1 so they sink to the
            // bottom, then name ignoring case, then peer id as the final tie-break.
            return rows.OrderByDescending(row => row.Level ?? -1).ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.PeerId).ToArray();
        }

        internal static bool TryReadRanking(string payload, out RankRow[] rows)
        {
            rows = null;
            RankingPacket packet;
            if (!TryDecode(payload, out packet) || packet.Version != 1 || packet.Rows == null || packet.Rows.Length > MaximumPlayers)
            {
                return false;
            }
            HashSet<long> identifiers = new HashSet<long>();
            foreach (RankRow row in packet.Rows)
            {
                // A null row, a zero id, a duplicate id or an out-of-range level rejects the whole
                // packet, so a client never shows a partial list.
                if (row == null || row.PeerId == 0 || !identifiers.Add(row.PeerId) || (row.Level != null && (row.Level.Value < 0 || row.Level.Value > LevelMath.MaxTotal)))
                {
                    return false;
                }
                row.Name = CleanName(row.Name);
            }
            rows = Sort(packet.Rows);
            return true;
        }
    }
}
