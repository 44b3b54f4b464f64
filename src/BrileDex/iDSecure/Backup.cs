/*
 * Writes one backup file per day of the configured database into the folder prefix held in Path,
 * with one static method for each engine: SQLite, MySQL or SQL Server. Each method builds a file
 * name of the form backup-yyyyMMdd.<engine>.<ext> from the date part of the given time. It does
 * nothing when that file already exists, so repeated calls on the same day are cheap. Errors are
 * logged, not rethrown, and the connections that were opened are closed in finally blocks. For
 * MySQL, mysqldump.exe runs first, and an in-process export with a patched header is tried only if
 * no file exists afterwards.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BrileDex.iDSecure
{
    public class Backup
    {
        /// <summary>
        /// Folder prefix joined to the file name with no separator added, so it should end with a
        /// directory separator. When it is null, string.Format renders it as empty and the file is
        /// written relative to the process working directory.
        /// </summary>
        public static string Path = null;

        public static void MakeSQLiteBackup(DateTime time)
        {
            SQLiteConnection dest = null;
            SQLiteConnection src = null;
            // Only the date part of time picks the name, so two calls on the same day map to the
            // same file, and the existence check skips the second.
            string destPath = string.Format("{0}backup-{1:yyyyMMdd}.sqlite.bkp", Path, time);
            try
            {
                if (!File.Exists(destPath))
                {
                    // The source is the application's own SQLite connection from DAL; it is opened
                    // here and closed again in finally.
                    src = DAL.SQLiteConnection;
                    src.Open();

                    // The destination reuses the configured connection parameters, with Version=3
                    // as the default, so the copy is opened with the same options as the live
                    // database.
                    string connString = string.Format("Data Source={0};{1}", destPath,
                        Config.Values[Parameters.dbParameters, "Version=3"]);
                    Logger.AddLog("Iniciando Backup em : " + destPath);

                    dest = new SQLiteConnection(connString);
                    dest.Open();

                    // Online copy of the source "main" schema into the destination "main" schema.
                    // The -1 copies all pages in one step, no progress callback is given, and 1 ms
                    // is the wait between retries while the source is busy.
                    src.BackupDatabase(dest, "main", "main", -1, null, 1);
                    Logger.AddLog("Backup concluido: " + destPath);
                }
            }
            catch (Exception e)
            {
                // Failures are logged as warnings and not rethrown, so a caller that schedules
                // backups keeps running.
                Logger.AddLog(new Exception("Erro ao criar o backup em " + destPath, e), EventLogEntryType.Warning, false);
            }
            finally
            {
                // Each connection is closed only if it got as far as being created and opened,
                // since the exception may come before either exists.
                if (src != null && src.State == System.Data.ConnectionState.Open)
                {
                    src.Close();
                }
                if (dest != null && dest.State == System.Data.ConnectionState.Open)
                {
                    dest.Close();
                }
            }
        }

        public static void MakeMySQLBackup(DateTime time)
        {
            // Dados de origem usados pelo mysqldump.exe (Minusculo)
            string destPath = string.Format("{0}backup-{1:yyyyMMdd}.mysql.sql", Path, time);
            Logger.AddLog("Iniciando Backup em : " + destPath);
            if (!File.Exists(destPath))
            {
                BrileDex.Core.Tools.Encrypter encrypter = new Core.Tools.Encrypter();
                // The database password is kept encrypted in the configuration; it is decrypted
                // here only to hand it to mysqldump.
                encrypter.Encrypted = Config.Values[Parameters.dbEncryptedPassword, "ENCRYPTED_DB_PASSWORD_PLACEHOLDER"];
                string bUser = Config.Values[Parameters.dbUser, "root"];
                string bPass = encrypter.Decrypted;
                string bServer = Config.Values[Parameters.dbServer, "localhost"];
                string bPort = Config.Values[Parameters.dbPort, "3306"];
                string bSchema = Config.Values[Parameters.dbSchema, "acesso"];
                // An empty configured port also falls back to 3306, not only a missing one.
                bPort = string.IsNullOrEmpty(bPort) ? "3306" : bPort;

                // Every value goes through QuoteArgument so spaces in a path or name do not split
                // arguments. --single-transaction dumps a consistent snapshot of transactional
                // tables without locking them, and --result-file makes mysqldump write destPath
                // itself.
                string strArg = $"--user={QuoteArgument(bUser)} --host={QuoteArgument(bServer)} --port={QuoteArgument(bPort)} --protocol=tcp --default-character-set=utf8 --single-transaction=TRUE --result-file={QuoteArgument(destPath)} {QuoteArgument(bSchema)}";

                try
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.WindowStyle = ProcessWindowStyle.Normal;
                    info.CreateNoWindow = true;
                    // UseShellExecute must be false for the EnvironmentVariables set below to
                    // reach the child process.
                    info.UseShellExecute = false;
                    info.FileName = AppDomain.CurrentDomain.BaseDirectory + "mysqldump.exe";
                    info.Arguments = strArg;
                    // The password is passed through MYSQL_PWD, which mysqldump reads, so it never
                    // appears in the argument list.
                    info.EnvironmentVariables["MYSQL_PWD"] = bPass;
                    var proc = Process.Start(info);
                    // Blocks until the dump process ends, with no timeout.
                    proc.WaitForExit();
                    // A non-zero exit code raises a user notification rather than an exception;
                    // the completion log below is written either way.
                    if (proc.ExitCode != 0)
                    {
                        UtilNotify.Set("backup", "O backup automático falhou em: " + time.ToString(), -1, null);
                    }
                }
                catch (Exception e)
                {
                    BrileDex.Core.Tools.LogFile.Error(e, "Erro ao criar o backup em " + destPath);
                }
                Logger.AddLog("Backup concluido: " + destPath);
            }

            // Corrige o encoding do arquivo de backup
            try
            {
                // This second export runs only when no file exists at destPath after the mysqldump
                // step, for example when the executable could not be started or wrote nothing.
                if (!File.Exists(destPath))
                {
                    // MySqlBackup writes to a temporary file first, so the final file can be
                    // produced with a SET NAMES line spliced in after the header.
                    string uncorrectedPath = destPath + "_TEMP";

                    // Exporta o backup do banco para o arquivo
                    using (MySqlConnection conn = DAL.MySQLConnection)
                    {
                        conn.Open();
                        using (MySqlCommand cmd = new MySqlCommand())
                        {
                            using (MySqlBackup mb = new MySqlBackup(cmd))
                            {
                                cmd.Connection = conn;
                                mb.ExportToFile(uncorrectedPath);
                            }
                        }
                        conn.Close();
                    }

                    // Despite the name, this is a byte offset. It adds the UTF-8 length of each
                    // line plus 2 for a CRLF terminator, so it matches the file only when lines
                    // end in CRLF.
                    int charactersToSkip = 0;        // O número de caracteres a ignorar no início do arquivo

                    int cursor = 0;                     // Posição no arquivo onde estão as linhas
                    int linesToRead = 20;               // O número de linhas a serem lidas do arquivo por vez
                    bool readingVersion = false;        // Variável que determina se está lendo ou não o cabeçalho da versão
                    bool wasSuccessful = false;         // Guarda se a correção foi bem sucedida ou não
                    while (!wasSuccessful)
                    {
                        // Lê as linhas do arquivo
                        List<string> lines = File.ReadLines(uncorrectedPath).Skip(cursor).Take(linesToRead).ToList();
                        if (lines.Count == 0)
                        {
                            break;
                        }

                        // Percorre calculando o número de caracteres até o fim o cabeçalho
                        foreach (string line in lines)
                        {
                            if (!readingVersion && line.StartsWith("/*!"))
                            {
                                readingVersion = true;
                            }

                            // The break leaves only the foreach; the while condition then sees
                            // wasSuccessful and stops the outer loop.
                            if (readingVersion && !line.StartsWith("/*!"))
                            {
                                wasSuccessful = true;
                                break;
                            }

                            charactersToSkip += Encoding.UTF8.GetByteCount(line) + 2;
                        }

                        cursor += linesToRead;
                    }

                    // Se chegou no final da leitura e ainda não conseguiu corrigir é porque falhou
                    if (!wasSuccessful)
                    {
                        // Caught by the outer catch and logged; the temporary file is not deleted
                        // on this path.
                        throw new Exception("Não foi possível corrigir o encoding do backup: " + uncorrectedPath);
                    }

                    // Copia o arquivo com o encoding corrigido
                    byte[] buffer = new byte[1024 * 1024]; // 1MB buffer
                    // FileMode.CreateNew throws if destPath has appeared in the meantime, so an
                    // existing backup is never overwritten.
                    using (FileStream fs = File.Open(uncorrectedPath, FileMode.Open))
                    using (FileStream ws = File.Open(destPath, FileMode.CreateNew))
                    {
                        // Copia o cabeçalho sem correção pois já foi corrigido
                        fs.Read(buffer, 0, charactersToSkip);
                        // The header bytes are copied unchanged through the 1 MB buffer, and the
                        // SET NAMES line is written directly after them.
                        ws.Write(buffer, 0, charactersToSkip);

                        // Escreve o comando para definir o encoding
                        string setNamesStatement = "SET NAMES utf8;\n";
                        byte[] namesData = Encoding.UTF8.GetBytes(setNamesStatement);
                        int namesSize = Encoding.UTF8.GetByteCount(setNamesStatement);
                        ws.Write(namesData, 0, namesSize);

                        // Copia o restante do arquivo
                        long writeableCharacters = fs.Length - charactersToSkip;
                        // Copies the remaining fs.Length - charactersToSkip bytes in chunks of at
                        // most 1 MB, subtracting what each Read actually returned.
                        while (writeableCharacters > 0)
                        {
                            int count = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, writeableCharacters));
                            ws.Write(buffer, 0, count);
                            writeableCharacters -= count;
                        }
                    }

                    // Remove o arquivo temporário
                    File.Delete(uncorrectedPath);

                    Logger.AddLog("Backup concluido: " + destPath);
                }
            }
            catch (Exception e)
            {
                BrileDex.Core.Tools.LogFile.Error(e, "Erro ao criar o backup em " + destPath);
            }
            finally
            {
                // Closes the DAL MySQL connection if it reports itself open; the connection used
                // above was already disposed by its using block.
                if (BrileDex.iDSecure.db.DAL.MySQLConnection != null && DAL.MySQLConnection.State == System.Data.ConnectionState.Open)
                {
                    DAL.MySQLConnection.Close();
                }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes and escapes embedded quotes with a backslash; null
        /// becomes an empty quoted string. Example: ab"c becomes "ab\"c".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        public static void MakeMsSqlBackup(DateTime time)
        {
            string destPath = string.Format("{0}backup-{1:yyyyMMdd}.mssql.bak", Path, time);
            Logger.AddLog("Iniciando Backup em : " + destPath);
            try
            {
                if (!File.Exists(destPath))
                {
                    // Exporta o backup do banco para o arquivo
                    using (var conn = DAL.MsSqlConnection)
                    {
                        conn.Open();
                        // The database name and path are bound as parameters, with @database taken
                        // from the database of the DAL connection. SQL Server writes the file on
                        // its own machine, so destPath must be valid there.
                        using (var cmd = new System.Data.SqlClient.SqlCommand("BACKUP DATABASE @database TO DISK=@disk", conn))
                        {
                            cmd.Parameters.AddWithValue("@database", conn.Database);
                            cmd.Parameters.AddWithValue("@disk", destPath);
                            // 300 seconds leave room for large databases; the SqlCommand default
                            // is 30 seconds.
                            cmd.CommandTimeout = 300; // 5 Minutos
                            cmd.ExecuteNonQuery();
                        }

                        conn.Close();
                    }

                    Logger.AddLog("Backup concluido: " + destPath);
                }
            }
            catch (Exception e)
            {
                BrileDex.Core.Tools.LogFile.Error(e, "Erro ao criar o backup em " + destPath);
            }
            finally
            {
                // Closes the DAL connection if it reports itself open, even after the using block
                // above disposed the one it used.
                if (DAL.MsSqlConnection != null && DAL.MsSqlConnection.State == System.Data.ConnectionState.Open)
                {
                    DAL.MsSqlConnection.Close();
                }
            }
        }
    }
}
