// Stand-in for the dbnode server, which runs the distributed database and hands read queries to the
// phones: it answers the addresses that the app calls under /PHPfolder/, on 127.0.0.1 only.
// Usage: DbNodeServer PORT [DATA_FOLDER]; the data folder holds version.txt, database.sql and the N.write files.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Data.Sqlite;

namespace DbNodeServer
{
    /// <summary>
    /// Serves the app's HTTP calls on loopback from a data folder: the version text, a SQLite file
    /// built fresh from database.sql on each request, and the numbered .write files. A read posted
    /// to XamDbRead.php is queued and blocks for up to 60 seconds. A device polling
    /// XamDbDeviceConnection.php takes it and posts its rows to XamDbQueryResult.php, where the
    /// sequence number matches them to the waiting read. Each poll also reports the highest .write
    /// number, or 1 when there is none.
    /// </summary>
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly BlockingCollection<string[]> waitingReads = new BlockingCollection<string[]>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> results = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        private int querySeqNum = 0;

        public Server(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/PHPfolder/");
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data")).Start();
            Console.WriteLine("dbnode stand-in listening on http://127.0.0.1:" + args[0] + "/PHPfolder/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath.Substring("/PHPfolder/".Length);
                NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                byte[] body;
                if (path == "XamDbGetDbVer.php")
                    body = Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(dataFolder, "version.txt")).Trim());
                else if (path == "XamDbFiles/database.db")
                    body = MakeDatabase();
                else if (path == "XamDbDeviceConnection.php")
                    body = Encoding.UTF8.GetBytes(DeviceConnection());
                else if (path == "XamDbRead.php")
                    body = Encoding.UTF8.GetBytes(Read(form["query"]));
                else if (path == "XamDbQueryResult.php")
                    body = Encoding.UTF8.GetBytes(QueryResult(form));
                else if (path.StartsWith("XamDbFiles/") && path.EndsWith(".write"))
                    body = File.ReadAllBytes(Path.Combine(dataFolder, Path.GetFileName(path)));
                else
                    throw new FileNotFoundException(path);
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (FileNotFoundException)
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        private byte[] MakeDatabase()
        {
            string file = Path.GetTempFileName();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                connection.Open();
                new SqliteCommand(File.ReadAllText(Path.Combine(dataFolder, "database.sql")), connection).ExecuteNonQuery();
            }
            byte[] database = File.ReadAllBytes(file);
            File.Delete(file);
            return database;
        }

        private string DeviceConnection()
        {
            string[] read;
            bool hasRead = waitingReads.TryTake(out read, 1000);
            string writeSeqNum = Directory.GetFiles(dataFolder, "*.write")
                .Select(f => int.Parse(Path.GetFileNameWithoutExtension(f))).DefaultIfEmpty(1).Max().ToString();
            if (!hasRead)
                return JsonSerializer.Serialize(new[] { "Idle", writeSeqNum, "0", "" });
            Console.WriteLine("read " + read[0] + " handed out: " + read[1]);
            return JsonSerializer.Serialize(new[] { "Read", writeSeqNum, read[0], read[1] });
        }

        private string Read(string query)
        {
            string seqNum = Interlocked.Increment(ref querySeqNum).ToString();
            TaskCompletionSource<string> result = results[seqNum] = new TaskCompletionSource<string>();
            waitingReads.Add(new[] { seqNum, query });
            return result.Task.Wait(60000) ? result.Task.Result : "";
        }

        private string QueryResult(NameValueCollection form)
        {
            Console.WriteLine("result " + form["querySeqNum"] + " received from device " + form["deviceID"]);
            TaskCompletionSource<string> result;
            if (results.TryRemove(form["querySeqNum"], out result))
                result.SetResult(form["result"]);
            return "";
        }
    }
}
