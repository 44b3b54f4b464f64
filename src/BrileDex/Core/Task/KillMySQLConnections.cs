/*
 * Task that ends idle MySQL sessions opened with this program's own credentials. It reads the
 * server's process list, collects sessions in Sleep for at least SleepTime seconds whose user and
 * database match the configured connection string, and issues KILL for each id. It returns at once
 * on other databases, and failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using BrileDex.iDSecure.db;
using BrileDex.Core.Tools;

namespace BrileDex.Core.Task
{
    /// <summary>
    /// Encerra no MySQL as conexões ociosas (Sleep) deste sistema: mesmo usuário e mesmo banco
    /// </summary>
    public static class KillMySQLConnections
    {
        // segundos em Sleep para considerar a conexão abandonada
        const int SleepTime = 300;

        public static void KillConnections(object state)
        {
            try
            {
                if (!DAL.IsMySql)
                    return;

                MySqlConnectionStringBuilder csb;
                // Only the connection string is taken from DAL. With pooling off, disposing this
                // separate connection closes it on the server instead of keeping it in a pool.
                using (MySqlConnection c = DAL.MySQLConnection)
                    csb = new MySqlConnectionStringBuilder(c.ConnectionString) { Pooling = false };

                using (MySqlConnection con = new MySqlConnection(csb.ConnectionString))
                {
                    con.Open();
                    List<string> ids = new List<string>();
                    using (MySqlCommand cmd = new MySqlCommand("SHOW PROCESSLIST", con))
                    using (MySqlDataReader rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Example: a row with Command Sleep, the same user and database
                            // (compared case-insensitively) and Time 420 is collected. Time 120 is
                            // not, since the threshold is 300 seconds.
                            if (Convert.ToString(rd["Command"]) == "Sleep" &&
                                string.Equals(Convert.ToString(rd["User"]), csb.UserID, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(Convert.ToString(rd["db"]), csb.Database, StringComparison.OrdinalIgnoreCase) &&
                                BrileDex.Util.GetLong(rd["Time"], 0) >= SleepTime)
                            {
                                // The id passes through GetLong, so the KILL text built later
                                // holds only a number, or 0 if the column is unreadable.
                                ids.Add(BrileDex.Util.GetLong(rd["Id"], 0).ToString());
                            }
                        }
                    }

                    // Ids are gathered first and killed after the reader is disposed, because the
                    // connection cannot run another command while a reader is open. The logged
                    // count includes ids whose KILL failed.
                    foreach (string id in ids)
                    {
                        try
                        {
                            using (MySqlCommand cmd = new MySqlCommand("KILL " + id, con))
                                cmd.ExecuteNonQuery();
                        }
                        catch (Exception) { } // a conexão pode ter sido encerrada nesse meio tempo
                    }
                    LogFile.Info("Conexões MySQL ociosas encerradas: " + ids.Count);
                }
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Erro ao encerrar conexões MySQL ociosas");
            }
        }
    }
}
