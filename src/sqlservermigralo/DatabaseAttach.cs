/*
 * Detaches and/or re-attaches a list of databases on a local named SQL Server instance, using a
 * new connection for each operation. databaseDetachAttach walks the list and raises OnUpdateStatus
 * through UpdateStatus before each step. It logs every outcome to an optional writer and returns
 * only the databases whose attach succeeded. The public cancelFlag is reset at the start of each
 * run and checked before each database, so it can stop a run between items.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;


namespace sqlservermigralo
{
    public class DatabaseAttach
    {
        // public delegate
        public delegate void StatusUpdateHandler(object sender, ProgressEventArgs e);
        // public events
        public event StatusUpdateHandler OnUpdateStatus;
        /// <summary>
        /// Checked before each database; setting it to true stops the run once the current item is
        /// done. databaseDetachAttach clears it on entry, so setting it before the call has no
        /// effect.
        /// </summary>
        public bool cancelFlag = false;

        public DatabaseAttach()
        {
        }

        
        /// <summary>
        /// mode picks the steps: "detach", "attach" or "detach_attach"; any other value runs
        /// neither and returns an empty list. dbUser true logs in with dbUserName/dbUserPass as a
        /// SQL login, otherwise Windows authentication is used. A null tw turns logging off.
        /// </summary>
        public List<DatabaseInfo> databaseDetachAttach(List<DatabaseInfo> fileList, bool dbUser, string dbUserName, string dbUserPass, string SQLInstanceName, string mode, bool checkBoxWarningDisplay, TextWriter tw=null)
        {
            List<DatabaseInfo> fileListRet = new List<DatabaseInfo>();

            int i = 0;
            cancelFlag = false;

            foreach (DatabaseInfo file in fileList)
            {
                if (cancelFlag) break;

                // The arithmetic is integer before the double conversion, so with 3 databases the
                // steps report 33, 66 and 100. An empty list never enters the loop, so Count is
                // never a zero divisor.
                double fPercent = ((++i * 100) / fileList.Count);

                if (mode == "detach_attach" || mode == "detach")
                {
                    try
                    {
                        UpdateStatus(file.Name + " (" + file.Path + ")", (int)fPercent);                        

                        using SqlConnection sqlConn = new SqlConnection();
       
                        // Both connection strings point at ".\" plus the instance name, a named
                        // instance on the local machine, and open the master database.
                        if (!dbUser) sqlConn.ConnectionString = string.Format("Data Source={0};Initial Catalog=master;Trusted_Connection=Yes;Connection Timeout=30", @".\" + SQLInstanceName);
                        else if (dbUser) sqlConn.ConnectionString = string.Format("Data Source={0};Initial Catalog=master;Connection Timeout=30;User Id={1};Password={2}", @".\" + SQLInstanceName, dbUserName, dbUserPass);

                        using SqlCommand cmdDetachDatabase = new SqlCommand("", sqlConn);
                        // The database name goes in as a parameter, and the full-text index files
                        // are kept with the detached database.
                        cmdDetachDatabase.CommandText = "EXEC MASTER.dbo.sp_detach_db @dbname = @dbname,@keepfulltextindexfile = N'true'";
                        cmdDetachDatabase.Parameters.AddWithValue("@dbname", file.Name);

                        sqlConn.Open();
                        cmdDetachDatabase.ExecuteNonQuery();
                        cmdDetachDatabase.Dispose();
                        sqlConn.Dispose();
                        if(tw != null) tw.WriteLine("" +
                         DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                         "   Információ: A(z) " + file.Name + " nevű adatbázis leválasztása sikeresen megtörtént az " + SQLInstanceName + " szerverről.");
                    }
                    catch (Exception ex)
                    {
                        if (tw != null) tw.WriteLine("" +
                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                            "   Figyelmeztetés: A(z) " + file.Name + " nevű adatbázis leválasztása problémába ütközött az " + SQLInstanceName + " szerveren. (" + ex.Message + ")");
                    }


                }
                // A failed detach is logged but not shown. In detach_attach mode the attach is
                // still tried.
                if(mode == "detach_attach" || mode == "attach")
                {
                    try
                    {
                        UpdateStatus(file.Name + " (" + file.Path + ")", (int)fPercent);

                        using SqlConnection sqlConn = new SqlConnection();

                        if (!dbUser) sqlConn.ConnectionString = string.Format("Data Source={0};Initial Catalog=master;Trusted_Connection=Yes;Connection Timeout=30", @".\" + SQLInstanceName);
                        else if (dbUser) sqlConn.ConnectionString = string.Format("Data Source={0};Initial Catalog=master;Connection Timeout=30;User Id={1};Password={2}", @".\" + SQLInstanceName, dbUserName, dbUserPass);

                        using SqlCommand cmdCreateDatabase = new SqlCommand("", sqlConn);
                        // CREATE DATABASE takes no parameters here, so the name is bracket-escaped
                        // and the paths are quote-escaped. The log path is the data path minus its
                        // last four characters plus "_log.ldf": C:\Data\Ceg.mdf gives
                        // C:\Data\Ceg_log.ldf. ATTACH_REBUILD_LOG lets SQL Server build a new log
                        // when that file is absent.
                        cmdCreateDatabase.CommandText = string.Format("CREATE DATABASE [{0}] ON (FILENAME = N'{1}') LOG ON (FILENAME = N'{2}') FOR ATTACH_REBUILD_LOG", file.Name.Replace("]", "]]"), file.Path.Replace("'", "''"), (file.Path.Substring(0, file.Path.Length - 4) + "_log.ldf").Replace("'", "''"));
                       
                        sqlConn.Open();
                        cmdCreateDatabase.ExecuteNonQuery();
                        cmdCreateDatabase.Dispose();
                        sqlConn.Dispose();
                        if (tw != null) tw.WriteLine("" +
                         DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                         "   Információ: A(z) " + file.Name + " nevű adatbázis csatolása sikeresen megtörtént az " + SQLInstanceName + " szerverhez.");

                        // Only successful attaches reach the result, so a pure "detach" run
                        // returns an empty list.
                        fileListRet.Add(file);
                    }
                    catch(Exception ex)
                    {
                        if (tw != null) tw.WriteLine("" +
                            DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") +
                            "   Hiba: A(z) " + file.Name + " nevű adatbázis létrehozása problémába ütközött az " + SQLInstanceName + " szerveren. (" + ex.Message + ")");

                        if (checkBoxWarningDisplay)
                        {
                            DialogResult res = MessageBox.Show("A(z) " + file.Name + " nevű adatbázis létrehozása problémába ütközött az " + SQLInstanceName + " szerveren. (" + ex.Message + ")" +
                         "\n\nHa szeretné folytatni a következő állományra ugorva, akkor nyomjon Igen-t, ha leállítja a folyamatot akkor Nem-et.", "Hiba",
                                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Error);

                            // No ends the whole loop and returns what was attached so far; Yes, or
                            // no dialog at all, goes on to the next database.
                            if (res == System.Windows.Forms.DialogResult.No) break;
                        }
                    }
                    
                }
            }


            return fileListRet;
        }

        void UpdateStatus(string status, int percentage)

        {
            // if there is an event registered with this instance, then fire it...
            ProgressEventArgs e = new ProgressEventArgs(status, percentage);
            // The handlers run synchronously on the calling thread before the database work
            // continues.
            if (OnUpdateStatus != null)

                OnUpdateStatus(this, e);
        }
    }
}
