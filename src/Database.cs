/*
 * Runs SQL against a local SQLite file in the app's local data folder, opening a new connection
 * for each call. InitializeDatabase creates a table if it is absent, AddData executes whatever
 * statement text it is given, and GetData runs a query and flattens each row into a single string.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace XamarinDistributedDB
{
    public static class Database
    {
        /// <summary>
        /// MainPage writes the downloaded database to this same path, so replacing that file
        /// changes what every method here reads and writes.
        /// </summary>
        private static string pathToDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "database.db");


        public static void InitializeDatabase()
        {
            using (SqliteConnection sqlConnect = new SqliteConnection("Filename=" + pathToDb))
            {
                    sqlConnect.Open();

                    // IF NOT EXISTS lets this run again on an existing file without error.
                    string cmdStr = "CREATE TABLE IF NOT EXISTS MyTable (Primary_Key INTEGER PRIMARY KEY, Text_Entry NVARCHAR(2048) NULL)";

                    SqliteCommand sqlCmd = new SqliteCommand(cmdStr, sqlConnect);
                    sqlCmd.ExecuteReader();
            }
        }


        public static void AddData(string inputText)
        {
            using (SqliteConnection sqlConnect = new SqliteConnection("Filename=" + pathToDb))
            {
                sqlConnect.Open();

                SqliteCommand sqlCmd = new SqliteCommand();
                sqlCmd.Connection = sqlConnect;
                // The text is run exactly as received; ExecuteReader also executes statements that
                // return no rows, such as INSERT or UPDATE.
                sqlCmd.CommandText = inputText;

                sqlCmd.ExecuteReader();

                sqlConnect.Close();
            }
        }

        public static List<String> GetData(string queryString)
        {
            List<string> lTmp = new List<string>();
            using (SqliteConnection sqlConnect = new SqliteConnection("Filename=" + pathToDb))
            {
                    sqlConnect.Open();
                    SqliteCommand sqlCmd = new SqliteCommand(queryString, sqlConnect);
                    SqliteDataReader reader = sqlCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each non-null column is prefixed by two spaces and each null becomes six
                        // spaces, so the row ("a", "b", NULL) becomes "  a  b      ".
                        string rowOut = "";
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (!reader.IsDBNull(i))
                            {rowOut += "  " + reader.GetString(i);}
                            else
                            {rowOut += "      ";}
                            
                        }

                    // One string per row; a query that returns no rows yields an empty list.
                    lTmp.Add(rowOut);

                }
                sqlConnect.Close();

            }

            return lTmp;

        }
        


    }
}
