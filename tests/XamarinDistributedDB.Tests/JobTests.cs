/*
 * Runs the app end to end against an in-process server on a free loopback port. The constructor
 * deletes the app's local files and writes a fresh server folder at version 1 with three tracks.
 * Each test then starts an App through Platform.Start and drives it by posting button clicks to
 * the main thread. It polls labels, files and recorded statuses until they match or 30 seconds
 * pass. Tests add N.write files to give the app writes to replay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using ConsoleHost;
using DbNodeServer;
using Microsoft.Data.Sqlite;
using Xamarin.Forms;
using Xunit;

namespace XamarinDistributedDB.Tests
{
    // Each test starts the app as the console host does, against a server stand-in with data of its own.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// 140 characters, so the three rows run past the 150-character cut the buttons apply.
        /// </summary>
        private static readonly string LongName = new string('x', 140);
        /// <summary>
        /// The seeded rows in Milliseconds order as the app prints them: 24 and 26 characters plus
        /// two newlines and two spaces leave 96 x's inside the first 150 characters.
        /// </summary>
        private static readonly string AllRows = "  Quick Song        1000\n  Long Song  Someone  2000\n  " + LongName + "        9000";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server folder.
        /// </summary>
        private readonly string serverData = Directory.CreateTempSubdirectory().FullName;
        private readonly string serverUrl;
        private readonly Server server;
        /// <summary>
        /// Filled from the main thread and read from the test thread, so it records a status like
        /// Read even after the label has moved back to Idle.
        /// </summary>
        private readonly ConcurrentQueue<string> statuses = new ConcurrentQueue<string>();

        static JobTests()
        {
            // The server stand-in shares this process's thread pool with the app, and both block threads.
            ThreadPool.SetMinThreads(40, 40);
        }

        public JobTests()
        {
            // Closes pooled connections so the database.db deleted next is not held by one from an
            // earlier test.
            SqliteConnection.ClearAllPools();
            // Without these files each start behaves as a first install and downloads database
            // version 1.
            foreach (string file in new[] { "database.db", "dbVersion.txt", "writeSeqNum.txt" })
                File.Delete(Path.Combine(AppData.Folder, file));
            ServerFile("version.txt", "1");
            ServerFile("database.sql", "CREATE TABLE tracks (Name TEXT, Composer TEXT, Milliseconds INTEGER);"
                + " INSERT INTO tracks VALUES ('Long Song', 'Someone', 2000), ('" + LongName + "', NULL, 9000), ('Quick Song', NULL, 1000);");
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            serverUrl = "http://127.0.0.1:" + port + "/PHPfolder/";
            server = new Server(port, serverData);
            server.Start();
        }

        public void Dispose()
        {
            // The pages of this test die at their next call to the stopped server.
            server.Stop();
            Thread.Sleep(1500);
        }

        [Fact]
        public void StartShowsThePageAndRegistersTheNode()
        {
            App app = StartApp();

            // The first button's text ends in a space.
            Assert.Equal(new[] { "Test ", "Test - 10 sequential queries", "Test - 10 concurrent queries" },
                new[] { "b1", "b2", "b3" }.Select(b => app.MainPage.FindByName<Button>(b).Text));
            WaitFor(() => Text(app, "StatusLabel") == "Status: Idle");
        }

        [Fact]
        public void StartDownloadsOnlyANewDatabaseVersion()
        {
            // With no .write files the server reports 1, so seeded writes start at 2.
            ServerFile("2.write", "INSERT INTO tracks VALUES ('Replicated', NULL, 500)");
            App first = StartApp();
            WaitFor(() => AppData.Read("writeSeqNum.txt") == "2");
            Assert.Contains("New Database download - database version: 1", Text(first, "InputsLabel"));
            // Written locally to show that the second start keeps the existing file: 3 seeded rows
            // + Replicated + Local = 5.
            Database.AddData("INSERT INTO tracks VALUES ('Local', NULL, 3000)");

            App second = StartApp();
            WaitFor(() => Text(second, "StatusLabel") == "Status: Idle");
            // Still version 1, so no download message appears.
            Assert.Equal("", Text(second, "InputsLabel"));
            Assert.Equal(5, Database.GetData("SELECT * FROM tracks").Count);

            // A new version replaces the file: 3 rows of database.sql + Replicated from 2.write =
            // 4, and Local is gone.
            ServerFile("version.txt", "2");
            App third = StartApp();
            WaitFor(() => Text(third, "StatusLabel") == "Status: Idle");
            Assert.Contains("New Database download - database version: 2", Text(third, "InputsLabel"));
            Assert.Equal("2", AppData.Read("dbVersion.txt"));
            Assert.Equal(4, Database.GetData("SELECT * FROM tracks").Count);
        }

        [Fact]
        public void WritesAreAppliedInOrder()
        {
            ServerFile("2.write", "INSERT INTO tracks VALUES ('Draft', NULL, 500)");
            // Only renames a row that 2.write inserted, so a single 'Final' row shows that 2 ran
            // before 3.
            ServerFile("3.write", "UPDATE tracks SET Name = 'Final' WHERE Name = 'Draft'");
            StartApp();

            WaitFor(() => AppData.Read("writeSeqNum.txt") == "3");
            Assert.Equal(new List<string> { "  Final" }, Database.GetData("SELECT Name FROM tracks WHERE Milliseconds = 500"));
        }

        [Fact]
        public void ServedReadRunsOnTheLocalDatabaseAfterItsWritesAndPostsTheRowsBack()
        {
            App app = StartApp();
            WaitFor(() => Text(app, "StatusLabel") == "Status: Idle");
            // Added after the app is idle, so the read below has to catch up on write 2 first.
            ServerFile("2.write", "INSERT INTO tracks VALUES ('Replicated', NULL, 500)");
            string query = "SELECT Name, Composer FROM tracks WHERE Milliseconds < 5000 ORDER BY Milliseconds";

            // Blocks until the app posts its rows back through the server.
            string rows = Connection.HTTPPost(serverUrl + "XamDbRead.php", new Dictionary<string, string> { { "query", query } });

            // Only rows under 5000 ms: Replicated 500, Quick Song 1000, Long Song 2000, with NULL
            // composers blank.
            Assert.Equal("  Replicated      \n  Quick Song      \n  Long Song  Someone", rows);
            // seqNum is 1 because this is the first read on this test's new Server.
            Assert.Contains("READ: seqNum: 1 : " + query + " Res.Count: 3", Text(app, "InputsLabel"));
            Assert.Contains("Status: Read", statuses);
            WaitFor(() => Text(app, "StatusLabel") == "Status: Idle");
        }

        [Fact]
        public void TestButtonShowsOneReadCutTo150CharactersAndItsTime()
        {
            App app = StartApp();
            Press(app, "b1");

            WaitFor(() => Text(app, "InputsLabel").Contains("TIME"));
            // The label starts with the first 150 characters of the rows, then the elapsed time.
            Assert.Matches("^" + Regex.Escape(AllRows.Substring(0, 150)) + @"\nTIME: \(s\)[0-9.]+\n", Text(app, "InputsLabel"));
        }

        [Fact]
        public void SequentialButtonShowsTenReadsThenTheTime()
        {
            AssertTenReadsThenTheTime("b2");
        }

        [Fact]
        public void ConcurrentButtonShowsTenReadsThenTheTime()
        {
            AssertTenReadsThenTheTime("b3");
        }

        /// <summary>
        /// For both buttons the time line comes first, followed by ten reads, each cut to 150
        /// characters.
        /// </summary>
        private void AssertTenReadsThenTheTime(string button)
        {
            App app = StartApp();
            Press(app, button);

            WaitFor(() => Text(app, "InputsLabel").Contains("TIME"));
            string shown = Text(app, "InputsLabel");
            Assert.Matches(@"^TIME: \(s\)[0-9.]+\n", shown);
            Assert.Single(Regex.Matches(shown, "TIME"));
            Assert.Equal(10, Regex.Matches(shown, Regex.Escape(AllRows.Substring(0, 150)) + "\n").Count);
        }

        private App StartApp()
        {
            // The status handler is attached in the shown callback, which runs before any queued
            // UI action, so no change is missed.
            return Platform.Start(serverUrl, app =>
            {
                Label status = app.MainPage.FindByName<Label>("StatusLabel");
                status.PropertyChanged += (sender, e) => statuses.Enqueue(status.Text);
            });
        }

        private void ServerFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(serverData, name), text);
        }

        private static void Press(App app, string button)
        {
            // Queued on the main thread, as the console host does.
            Device.BeginInvokeOnMainThread(((IButtonController)app.MainPage.FindByName<Button>(button)).SendClicked);
        }

        private static string Text(App app, string label)
        {
            // A null Text reads as "" so Contains and Equal work before the label is set.
            return app.MainPage.FindByName<Label>(label).Text ?? "";
        }

        /// <summary>
        /// Polls every 50 ms for up to 30 s, then asserts once more, so a timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!done() && waited.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(50);
            Assert.True(done());
        }
    }
}
