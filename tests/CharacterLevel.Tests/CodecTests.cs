/*
 * Checks three parts of the plug-in's data handling against fixed inputs: the sum of floored skill
 * levels and the inputs it rejects, the parsing and sorting of a ranking payload built by Row and
 * Packet, and how player names are cleaned and cut.
 */
using CyvaNia.CharacterLevel;
using Xunit;

// The engine, the plug-in and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CharacterLevel.Tests
{
    public class CodecTests
    {
        [Fact]
        public void LevelIsTheSumOfFlooredSkillsWithinBounds()
        {
            int total;
            Assert.True(LevelMath.TrySum(new[] { 15.9f, 3.2f, 40f, 10000f }, out total));
            // Each level is floored before summing: 15 + 3 + 40 + 10000 gives 10058.
            Assert.Equal(10058, total);
            Assert.True(LevelMath.TrySum(new float[0], out total));
            Assert.Equal(0, total);
            Assert.True(LevelMath.TrySum(new float[512], out total));
            // A null array, NaN, infinity, a negative level, a level above 10000 and 513 levels
            // (one more than the 512 accepted above) must each fail.
            foreach (float[] levels in new[] { null, new[] { float.NaN }, new[] { float.PositiveInfinity }, new[] { 1f, -0.5f }, new[] { 10000.5f }, new float[513] })
            {
                Assert.False(LevelMath.TrySum(levels, out total));
            }
        }

        [Fact]
        public void RankingIsCleanedAndSortedOrRejectedWhole()
        {
            RankRow[] rows;
            Assert.True(PacketCodec.TryReadRanking(Packet(1, Row(3, "b\\u0001ob", "null"), Row(2, "Zed", "5"), Row(4, "Al", "7"), Row(1, "amy", "5")), out rows));
            Assert.Equal(new[] { "Al", "amy", "Zed", "b ob" }, rows.Select(row => row.Name));
            Assert.Equal(new int?[] { 7, 5, 5, null }, rows.Select(row => row.Level));

            foreach (string payload in new[]
            {
                Packet(2, Row(1, "a", "1")),
                Packet(1, Row(1, "a", "1"), "null"),
                Packet(1, Row(0, "a", "1")),
                Packet(1, Row(1, "a", "1"), Row(1, "b", "2")),
                Packet(1, Row(1, "a", "-1")),
                Packet(1, Row(1, "a", "1000001")),
                Packet(1, Row(1, new string('a', 48001), "1")),
            })
            {
                Assert.False(PacketCodec.TryReadRanking(payload, out rows));
            }
        }

        [Fact]
        public void NamesLoseControlCharactersAndAreCutWithoutSplittingACharacter()
        {
            Assert.Equal("a b", PacketCodec.CleanName("\ta\u0007b\n"));
            Assert.Equal("Personnage", PacketCodec.CleanName(" \u0001\u0002 "));
            Assert.Equal("Personnage", PacketCodec.CleanName(null));
            Assert.Equal(new string('x', 48), PacketCodec.CleanName(new string('x', 60)));
            // The emoji is a surrogate pair at positions 47 and 48, so a cut at 48 characters
            // would split it, and the name keeps 47.
            Assert.Equal(new string('x', 47), PacketCodec.CleanName(new string('x', 47) + "\U0001F600yy"));
        }

        /// <summary>
        /// The name and level are inserted unescaped, so a test can pass JSON escapes or a bare
        /// null.
        /// </summary>
        private static string Row(long id, string name, string level)
        {
            return "{\"id\":" + id + ",\"n\":\"" + name + "\",\"l\":" + level + "}";
        }

        private static string Packet(int version, params string[] rows)
        {
            return "{\"v\":" + version + ",\"p\":[" + string.Join(",", rows) + "]}";
        }
    }
}
