/*
 * Saves a stats file, appends a line with no count, one with a non-numeric count, one with an
 * unknown category and one good line, then checks that loading keeps the saved counts and flag,
 * drops the three bad lines and keeps the good one.
 */
using System.IO;
using Xunit;

namespace BuildStats.Tests
{
    public class StatsStoreTests
    {
        [Fact]
        public void TheStatsFileIsReadBackWithItsFlagsAndWithoutADamagedLine()
        {
            // A random folder keeps runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "world.tsv");
            var store = new StatsStore();
            store.Add("Astrid", Category.Built, "$wall", 3);
            store.Add("Astrid", Category.Crafted, "Weapons", 2);
            store.SetFlag(CraftBackfill.WorldFlag);
            store.Save(path);
            File.AppendAllLines(path, new[] { "Bjorn\tBuilt\t$wall", "Bjorn\tBuilt\t$wall\tmany", "Bjorn\tNoSuchCategory\t$wall\t1", "Bjorn\tBuilt\t$floor\t2" });

            StatsStore loaded = StatsStore.Load(path);

            Assert.Equal(3, loaded.Get("Astrid", Category.Built, "$wall"));
            Assert.Equal(2, loaded.Get("Astrid", Category.Crafted, "Weapons"));
            Assert.True(loaded.HasFlag(CraftBackfill.WorldFlag));
            // All three bad Bjorn lines for $wall count as nothing.
            Assert.Equal(0, loaded.Get("Bjorn", Category.Built, "$wall"));
            Assert.Equal(2, loaded.Get("Bjorn", Category.Built, "$floor"));
        }
    }
}
