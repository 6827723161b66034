/*
 * Makes the page a node that keeps a local SQLite copy in step with the server and answers queries
 * on its behalf; three buttons time remote read requests. At construction UpdateDatabaseFromServer
 * either downloads a fresh database file or restores the stored write sequence number. A
 * background loop then polls the server with the deviceID and receives a JSON list of status,
 * write sequence number, query sequence number and query. It first catches up on numbered write
 * scripts through GetWriteUpdates, then runs read queries locally and posts their rows back.
 * writeSeqNum is shared state, saved to writeSeqNum.txt after each applied write.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;

namespace XamarinDistributedDB
{
    [DesignTimeVisible(true)]
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            // Ticks modulo int.MaxValue keeps the id in the range 0 to 2147483646.
            deviceID = DateTime.Now.Ticks % int.MaxValue;
            // Runs before the button handlers are attached; its database check blocks the
            // constructor on network calls, while polling continues on a background task.
            RegisterNode();

            b1.Clicked += B1_Clicked;
            b2.Clicked += B2_Clicked;
            b3.Clicked += B3_Clicked;
           
        }

        long deviceID = 0;
        Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Count of finished timed requests; B2 and B3 reset it, and TestHelper increments it
        /// atomically.
        /// </summary>
        int doneTasks = 0;
        /// <summary>
        /// Starts at 1, the same value written to writeSeqNum.txt after a fresh download.
        /// </summary>
        int writeSeqNum = 1;

        private void InputsLabelWrite(string str)
        {

            // Callers run on background tasks, so the label update is marshalled to the UI thread;
            // each new line is placed above the older ones.
            Device.BeginInvokeOnMainThread(()=>InputsLabel.Text = str + "\n" + InputsLabel.Text);

        }

        private void B3_Clicked(object sender, EventArgs e)
        {
            // Ten requests start at once, each on its own task, and TestHelper reports the elapsed
            // time when the tenth one completes.
            doneTasks = 0;
            sw.Reset();
            sw.Start();
            for (int i = 0; i < 10; i++) 
            {
                Task.Run(() =>
                {
                    string read = "SELECT * FROM tracks ORDER BY Milliseconds ASC LIMIT 1000;";
                    Dictionary<String, String> values = new Dictionary<String, String>
                    {
                        { "query", read }
                    };
                    string result = Connection.HTTPPost(Connection.ServerUrl + "XamDbRead.php", values);
                    // Keeps at most the first 150 characters; a reply of exactly 150 is unchanged.
                    if (result.Length > 149)
                        result = result.Substring(0, 150);
                    InputsLabelWrite(result);
                    TestHelper();
                });
            }
        }

        private void B2_Clicked(object sender, EventArgs e)
        {
            doneTasks = 0;
            sw.Reset();
            sw.Start();

            // The same ten requests run one after another inside a single task.
            Task.Run(() =>
            {
                for(int i = 0; i<10; i++)
                {
                    string read = "SELECT * FROM tracks ORDER BY Milliseconds ASC LIMIT 1000;";
                    Dictionary<String, String> values = new Dictionary<String, String>
                    {
                        { "query", read }
                    };
                    string result = Connection.HTTPPost(Connection.ServerUrl + "XamDbRead.php", values);
                    if (result.Length > 149)
                        result = result.Substring(0, 150);
                    InputsLabelWrite(result);
                    TestHelper();
                }
            });
            
        }
        private void TestHelper()
        {

            // Increment returns the new count atomically, so exactly one caller sees 10 and stops
            // the stopwatch, even with B3's concurrent tasks.
            if (Interlocked.Increment(ref doneTasks) == 10)
            {
                sw.Stop();

                InputsLabelWrite("TIME: (s)" + ((decimal)sw.ElapsedMilliseconds / 1000));
            }
        }

        private void B1_Clicked(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                // A local stopwatch shadows the field, so a B1 timing does not disturb a B2 or B3
                // run.
                Stopwatch sw = new Stopwatch();
                sw.Start();
                string read = "SELECT * FROM tracks ORDER BY Milliseconds ASC LIMIT 1000;";
                Dictionary<String, String> values = new Dictionary<String, String>
                {
                    { "query", read }
                };
                string result = Connection.HTTPPost(Connection.ServerUrl + "XamDbRead.php", values);
                sw.Stop();
                if (result.Length > 149)
                    result = result.Substring(0, 150);
                InputsLabelWrite(result + "\nTIME: (s)" + ((decimal)sw.ElapsedMilliseconds / 1000));
            });
            
        }

        private void RegisterNode()
        {

            // Runs on the calling thread before polling begins, so queries see the downloaded file
            // and writeSeqNum is restored first.
            UpdateDatabaseFromServer();

            Task.Run(() =>
            {
                bool active = true;
                while (active)
                {
                    GetRequestEnums myStatus;

                    Dictionary<String, String> values = new Dictionary<String, String>
                {
                    { "deviceID", deviceID.ToString() }
                };

                    string grrsJSON = Connection.HTTPPost(Connection.ServerUrl + "XamDbDeviceConnection.php", values);

                    // Index 0 is the status name and index 1 the server's write sequence number;
                    // indexes 2 and 3, the query sequence number and SQL, are read only in the
                    // Read branch.
                    List<String> tmp = JsonConvert.DeserializeObject<List<string>>(grrsJSON);
                    // The parse result is ignored; if the name does not parse, myStatus becomes
                    // default(GetRequestEnums), which is Idle.
                    Enum.TryParse<GetRequestEnums>(tmp[0], out myStatus);
                    int serverWriteSeqNum = int.Parse(tmp[1]);
                    if (writeSeqNum != serverWriteSeqNum)
                    {
                        GetWriteUpdates(serverWriteSeqNum);
                        // Once caught up, any status other than Read goes straight back to polling
                        // so that a fresh status is fetched; Read continues with the now current
                        // data.
                        if (myStatus != GetRequestEnums.Read)
                            continue;

                    }

                    Device.BeginInvokeOnMainThread(() => this.StatusLabel.Text = "Status: " + myStatus);

                    // Idle does nothing, and the loop polls again at once with no delay.
                    if (myStatus == GetRequestEnums.Idle)
                    {
                    }
                    else if (myStatus == GetRequestEnums.Read)
                    {
                        List<String> result = Database.GetData(tmp[3]);
                        InputsLabelWrite("READ: seqNum: " + tmp[2] + " : " + tmp[3] + "" + " Res.Count: " + result.Count);
                        Task.Delay(500).Wait();

                        String res = String.Join("\n", result);
                        // The query sequence number from tmp[2] is sent back along with the
                        // deviceID and the joined rows.
                        String postResult = Connection.LongResultsPost(Connection.ServerUrl + "XamDbQueryResult.php", deviceID.ToString(), tmp[2], res);
                    }
                    else
                    {
                        // Any other status, such as Write, ends the loop, and this page stops
                        // polling.
                        active = false;
                    }

                }
            });
        }

        private void GetWriteUpdates(int writeSeqNumTmp)
        {
            // Fetches each missing write script in order: if the local number is 3 and the
            // server's is 5, it downloads 4.write and then 5.write.
            while (writeSeqNum != writeSeqNumTmp)
            {
                writeSeqNum += 1;
                string result = Connection.HTTPGet(Connection.ServerUrl + "XamDbFiles/" + writeSeqNum.ToString() + ".write");
                InputsLabelWrite("WRITE: seqNum: " + writeSeqNum + " : " + result);
                Database.AddData(result);
                // Saved after each script, so a restart resumes after the last one applied.
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "writeSeqNum.txt"), writeSeqNum.ToString());
            }

        }

        private void UpdateDatabaseFromServer()
        {
            // -1 stands for no stored version, so the comparison below fails for any server
            // version other than -1.
            int version = -1;

            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dbVersion.txt")))
                version = int.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dbVersion.txt")));

            int freshestVersion = int.Parse(Connection.HTTPGet(Connection.ServerUrl + "XamDbGetDbVer.php"));

            // Any difference, whether higher or lower, replaces the whole file.
            if (freshestVersion != version)
            {
                InputsLabelWrite("New Database download - database version: " + freshestVersion);
                byte[] dbFileBinary = Connection.HTTPGetBytes(Connection.ServerUrl + "XamDbFiles/database.db");
                File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "database.db"), dbFileBinary);
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dbVersion.txt"), freshestVersion.ToString());
                // Only the file is reset; the field keeps its initial 1, since this runs from the
                // constructor.
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "writeSeqNum.txt"), 1.ToString());
            }
            else
                this.writeSeqNum = int.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "writeSeqNum.txt")));


        }

    }

    /// <summary>
    /// Enum.TryParse compares these names with the first element of the server's reply.
    /// </summary>
    public enum GetRequestEnums { Idle, Read, Write }

}
