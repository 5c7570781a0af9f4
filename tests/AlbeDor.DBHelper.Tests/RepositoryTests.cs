using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.DBHelper;
using Xunit;

public class RepositoryTests
{
    public class Row
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public int Kind { get; set; }
        public DateTime RecentUseTime { get; set; }
    }

    [Fact]
    public void RowsWrittenToTheFileAreReadBackAndUpdatedWhereTheClauseMatches()
    {
        string dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ComLib.db");
        var used = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local);
        using (var helper = new SQLiteHelper(dbPath))
        using (var repos = new SQLiteRepository<Row>(helper, "Com Category"))
        {
            Assert.False(helper.TableExists("Com Category"));
            repos.CreateTable();
            Assert.Equal(2, repos.BatchInsert(new List<Row>
            {
                new Row { Id = "a", FileName = "wall.lcpt", Kind = 1, RecentUseTime = used },
                new Row { Id = "b", FileName = "it's.lcpt" },
            }));
            Assert.Equal(1, repos.Update(new Row { Id = "c", FileName = "door.lcpt", Kind = 2 },
                "FileName = @fileName", new Dictionary<string, object> { { "@fileName", "it's.lcpt" } }));
        }
        using (var helper = new SQLiteHelper(dbPath))
        {
            var rows = new SQLiteRepository<Row>(helper, "Com Category").GetAll().OrderBy(r => r.Id).ToList();
            Assert.Equal(new[] { "a", "c" }, rows.Select(r => r.Id));
            Assert.Equal(used, rows[0].RecentUseTime);
            Assert.Equal("door.lcpt", rows[1].FileName);
            Assert.Equal(2, rows[1].Kind);
            helper.DropTable("Com Category");
            Assert.False(helper.TableExists("Com Category"));
        }
        Directory.Delete(Path.GetDirectoryName(dbPath), true);
    }
}
