/*
 * Checks Database in the shared folder; the DELETE first drops rows left by other tests, and the
 * expected strings show each value after two spaces and NULL as blanks.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace XamarinDistributedDB.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void CreatesTableAddsRowsAndReadsThemBackWithNullsBlank()
        {
            Database.InitializeDatabase();
            Database.AddData("DELETE FROM MyTable; INSERT INTO MyTable VALUES (1, 'first'), (2, NULL)");

            Assert.Equal(new List<string> { "  1  first", "  2      " }, Database.GetData("SELECT * FROM MyTable ORDER BY Primary_Key"));
            Assert.True(File.Exists(Path.Combine(AppData.Folder, "database.db")));
        }
    }
}
