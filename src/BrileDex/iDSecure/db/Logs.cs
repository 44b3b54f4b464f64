/*
 * Stores access events in the Logs table and brings them in from the access-control devices. The
 * class's attributed properties are the table's columns. UpdateTable and AlterTable upgrade
 * existing data for a given schema version: they fill name columns from the related tables, set
 * defaults, rebuild indexes and, on SQLite, rebuild the whole table. GetLogs visits every device
 * row. It reads punch files from iDClass and iDX models and calls Receive for the other models,
 * which pulls access logs and alarm logs over JSON commands. The static fields are shared across
 * these calls: wait, lastLog, nLoop and the lWorkingLogs re-entry flag.
 */
using BrileDex.Core;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Row type for the logs table; DAL builds the CREATE TABLE text from these column attributes
    /// (see DAL.CreateTable&lt;Logs&gt; in the SQLite rebuilds), so adding or renaming a property
    /// changes the generated schema.
    /// </summary>
    [TableAttribute]
    public class Logs : DALobject, IDALCheck, IDAL
    {
        /// <summary>
        /// Time limit passed to ExecuteNonQuery2 in the upgrade steps; upgrades 76, 78 and 82 raise
        /// it to 300 and it stays raised for later calls on the same instance.
        /// </summary>
        private int commandTimeout = 30;

        /// <summary>
        /// Fills the denormalised name columns of existing rows for databases older than the given
        /// version. Each block checks Versao independently, so a very old database runs both blocks
        /// in order. The SQL is written separately for MySQL, SQLite and the remaining provider,
        /// because each uses a different UPDATE-with-join syntax.
        /// </summary>
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            // Copies areas.name, devices.name and operators.name into area, deviceName and
            // authOperator, touching only rows where the target is still NULL, so a rerun does not
            // overwrite values already set.
            if (Versao < 108)
            {
                if (DAL.IsMySql)
                {
                    Logger.AddLog("Atualizando a coluna area da tabela Logs, isso pode levar alguns minutos aguarde...");
                    // MySQL form: UPDATE with an INNER JOIN, so rows whose idArea has no matching
                    // area keep area NULL.
                    DAL.ExecuteNonQuery(1200, "update logs as l inner join areas as a on l.idArea = a.id SET l.area = a.name where l.area is null");
                    Logger.AddLog("Atualizando a coluna deviceName da tabela Logs, isso pode levar alguns minutos aguarde...");
                    DAL.ExecuteNonQuery(1200, "update logs as l inner join devices as d on l.idDevice = d.id SET l.deviceName = d.name where l.deviceName is null");
                    Logger.AddLog("Atualizando a coluna authOperator da tabela Logs, isso pode levar alguns minutos aguarde...");
                    DAL.ExecuteNonQuery(1200, "update logs as l inner join operators as o on l.idOperator = o.id SET l.authOperator = o.name where l.authOperator is null");
                }
                else if (DAL.IsSQLite)
                {
                    Logger.AddLog("Atualizando a coluna area da tabela Logs, isso pode levar alguns minutos aguarde...");
                    // SQLite form: a correlated subquery per row; a row with no matching area gets
                    // NULL from the subquery, which leaves it as it was.
                    DAL.ExecuteNonQuery(1200, "update Logs SET area = ( SELECT a.name from  areas a where a.id = Logs.idArea) where Logs.area is null");
                    Logger.AddLog("Atualizando a coluna deviceName da tabela Logs, isso pode levar alguns minutos aguarde...");
                    DAL.ExecuteNonQuery(1200, "update Logs SET deviceName = ( SELECT d.name from  devices d where d.id = Logs.idDevice) where Logs.deviceName is null");
                    Logger.AddLog("Atualizando a coluna authOperator da tabela Logs, isso pode levar alguns minutos aguarde...");
                    DAL.ExecuteNonQuery(1200, "update Logs SET authOperator = ( SELECT o.name from  operators o where o.id = Logs.idOperator) where Logs.authOperator is null");
                }
                else
                {
                    // The remaining branch uses SQL Server syntax (sys.objects, UPDATE ... FROM).
                    // It drops the logs_AFTER_UPDATE trigger when it exists, so the three bulk
                    // updates below do not fire it, and nothing here creates it again.
                    DAL.ExecuteNonQuery(1200, @"IF EXISTS (SELECT * FROM sys.objects WHERE [name] = N'logs_AFTER_UPDATE' AND [type] = 'TR')
                    BEGIN
                          DROP TRIGGER logs_AFTER_UPDATE;
                    END;");
                    Logger.AddLog("Atualizando a coluna area da tabela Logs, isso pode levar alguns minutos aguarde... 1/3");
                    DAL.ExecuteNonQuery(1200, "update logs SET logs.area = areas.name FROM logs inner join areas on logs.idArea = areas.id where logs.area is null");
                    Logger.AddLog("Atualizando a coluna deviceName da tabela Logs, isso pode levar alguns minutos aguarde...2/3");
                    DAL.ExecuteNonQuery(1200, "update logs SET logs.deviceName = devices.name FROM logs inner join devices on logs.idDevice = devices.id where logs.deviceName is null");
                    Logger.AddLog("Atualizando a coluna authOperator da tabela Logs, isso pode levar alguns minutos aguarde...3/3");
                    DAL.ExecuteNonQuery(1200, "update logs SET logs.authOperator = operators.name FROM logs inner join operators on logs.idOperator = operators.id where logs.authOperator is null");
                }
            }

            // Fills visitedUserName from Users.name for rows that have visitedIdUser, working
            // through id ranges of 100000 instead of one statement over the whole table.
            if (Versao < 156)
            {
                int amount = 100000;
                // Batch count is MAX(id) / amount + 1. Example: MAX(id) = 250000 gives
                // 250000/100000 + 1 = 3 batches covering ids (0,100000], (100000,200000] and
                // (200000,300000]. A result of 0 still runs one batch.
                var totalCount = (Util.GetLong(DAL.ExecuteScalar(db, "SELECT MAX(id) FROM Logs"), 0) / amount) + 1;
                var offset = 0;

                if (DAL.IsMySql)
                {
                    // On MySQL the batches run between DAL.DropTriggerUpdate and
                    // DAL.createLastLogsTriggers, and the same db connection is used throughout.
                    // The other branch calls neither.
                    DAL.DropTriggerUpdate(db);
                    for (var i = 1; i <= totalCount; i++)
                    {
                        Logger.AddLog("Atualizando tabela logs... (" + i + "/" + totalCount + ")");
                        LogFile.Info("Atualizando tabela logs... (" + i + "/" + totalCount + ")");
                        // Each batch uses a half-open id range (offset, offset+amount], so
                        // consecutive batches neither overlap nor skip an id.
                        DAL.ExecuteNonQuery2(db, "UPDATE Logs l INNER JOIN Users u ON l.visitedIdUser = u.id " +
                        "SET l.visitedUserName = u.name " +
                        "WHERE l.visitedUserName IS NULL AND l.id > " + offset + " AND l.id <= " + (offset + amount));
                        offset += amount;
                    }
					
					DAL.createLastLogsTriggers(db);
                }
                else
                {
                    for (var i = 1; i <= totalCount; i++)
                    {
                        Logger.AddLog("Atualizando tabela logs... (" + i + "/" + totalCount + ")");
                        LogFile.Info("Atualizando tabela logs... (" + i + "/" + totalCount + ")");
                        // Non-MySQL form uses UPDATE ... FROM a derived Users table, with the same
                        // NULL filter and id range as the MySQL loop.
                        DAL.ExecuteNonQuery2(db, "UPDATE Logs SET visitedUserName = u2.oName " +
                            "FROM (SELECT name AS oName, id AS respId FROM Users) AS u2 WHERE visitedIdUser = u2.respId AND visitedUserName IS NULL " +
                            "AND id > " + offset + " AND id <= " + (offset + amount));
                        offset += amount;
                    }
                }
            }
        }

                /// <summary>
                /// Applies per-version data fixes and index changes for databases older than
                /// Versao. Blocks are checked in ascending version order and each one is
                /// independent, so an old database runs every matching step in sequence.
                /// </summary>
                public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            // Replaces NULLs with fixed defaults: 0 for Event, idCause and reader, and -1 for
            // Quality, TotalTime and Score. Quality values of 0 are also turned into -1.
            if (Versao < 4)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET Event=0 WHERE Event IS NULL");
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET idCause=0 WHERE idCause IS NULL");
            }
            if (Versao < 15)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET reader=0 WHERE reader IS NULL");
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET Quality=-1 WHERE Quality IS NULL OR Quality=0");
            }
            if (Versao < 16)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET TotalTime=-1 WHERE TotalTime IS NULL");
            }
            if (Versao < 17)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET Score=-1 WHERE Score IS NULL");
            }
            // Rows with event 0 become event 3 only for versions 12 to 16. Because the ResetCount
            // fill below is the else branch of this check, it runs only for Versao 11 or lower or
            // exactly 17.
            if (Versao > 11 && Versao < 17)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET event=3 WHERE event=0");
            }
            else
                if (Versao < 18)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Logs SET ResetCount=0 WHERE ResetCount IS NULL");
            }

            // AddIndex takes the table, a comma-separated column list and false as the third
            // argument; upgrade 67 adds two more indexes in the same way.
            if (Versao < 42)
            {
                DAL.AddIndex("logs", "idUser, idArea, event, time",false,db);
                DAL.AddIndex("logs", "idDevice, event", false, db);
            }

            if (Versao < 67)
            {
                DAL.AddIndex("logs", "time", false, db);
                DAL.AddIndex("logs", "idUser, idDevice, idArea, time", false, db);
            }


            // Upgrade 76 widens visitedGroupName to 200 and visitedUserName to 100 characters. SQL
            // Server does it with ALTER COLUMN; SQLite rebuilds the table instead.
            if (Versao < 76)
            {
                LogFile.Info("Starting upgrade 76");
                commandTimeout = 300;
                string sql = "";
                // MsSql is tested here, not the else branch, so MySQL runs neither path in this
                // upgrade.
                if (DAL.IsMsSql)
                {
                    sql = "alter table logs alter column visitedGroupName varchar(200)";
                    DAL.ExecuteNonQuery2(db, commandTimeout, sql);

                    sql = "alter table logs alter column visitedUserName varchar(100)";
                    DAL.ExecuteNonQuery2(db, commandTimeout, sql);
                }
                
                // SQLite rebuild: rename the old table, create a new one from the class
                // attributes, copy rows across in pages, drop the old table and recreate the
                // indexes. step records how far it got, and the catch writes step and the
                // generated DDL to the log file.
                if (DAL.IsSQLite)
                {
                    string createtable = "";
                    int step = 0;
                    try
                    {
                        // These fills run before the copy so that the copied rows carry values for
                        // timeInicioAutorizacao, idCause and Score2. Score2 takes the row's own
                        // Score.
                        DAL.ExecuteNonQuery2(db, commandTimeout, "UPDATE Logs SET timeInicioAutorizacao='2007-01-01 10:00:00' WHERE timeInicioAutorizacao is NULL");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "UPDATE Logs SET idCause=0 WHERE idCause is NULL");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "UPDATE Logs SET Score2=Score WHERE Score2 is NULL");

                        // After the rename, the name Logs is free, so the CREATE TABLE produced
                        // next does not collide with the existing table.
                        DAL.ExecuteNonQuery2(db, commandTimeout, "ALTER TABLE logs RENAME TO logs_TEMP");
                        step = 1;

                        // CreateTable<Logs> returns the SQL text, which is kept in createtable for
                        // the error log and executed on the next line.
                        createtable = DAL.CreateTable<Logs>(null);
                        step = 2;

                        DAL.ExecuteNonQuery2(db, createtable);
                        step = 3;
                        
                        int amount = 100000;
                        int offset = 0;
                        // Paging follows the row count of logs_TEMP. Example: 250000 rows gives
                        // offsets 0, 100000 and 200000, so three INSERT ... SELECT statements run.
                        int total_count = Util.GetInt(DAL.ExecuteScalar(db, "SELECT COUNT(*) FROM logs_TEMP"));
                        while (offset < total_count)
                        {
                            // The explicit column list copies the old ids unchanged. Columns of
                            // the new table that are missing from this list are left to whatever
                            // the generated DDL gives them.
                            DAL.ExecuteNonQuery2(db, commandTimeout, "INSERT INTO Logs (id,timeInicioAutorizacao,Score2,idDevice,idLogDevice,ResetCount,time,event,idArea,idAccessRule,idCause,idAttEvent,reader,Quality,Score,CPU,TotalTime,identificationTime,identificationCount,idUser,info,accessInfo,loadByDeviceIdTime,deleteCardsTime,loadUserTime,verifyPasswordTime,selectLogTime,canAccessTime,canAccess2Time,loadAreasTime,adeDisableTime,loadPhotoTime,matchByImageTime,selectGroupAccessRulesTime,selectTypeAccessRulesTime,selectUserAccessRulesTime,identificationName,idLogTypeAtDevice,idCreditType,creditSubtractTime,creditAnalysisTime,creditLogsTime,creditBalanceTime,idOperator,DtLockedByRandomInspect,DtRandomInspectDone,functionDetail,isVehicle,idParking,idVehicle,visitedIdGroup,visitedGroupName,visitedIdUser,visitedUserName) SELECT id,timeInicioAutorizacao,Score2,idDevice,idLogDevice,ResetCount,time,event,idArea,idAccessRule,idCause,idAttEvent,reader,Quality,Score,CPU,TotalTime,identificationTime,identificationCount,idUser,info,accessInfo,loadByDeviceIdTime,deleteCardsTime,loadUserTime,verifyPasswordTime,selectLogTime,canAccessTime,canAccess2Time,loadAreasTime,adeDisableTime,loadPhotoTime,matchByImageTime,selectGroupAccessRulesTime,selectTypeAccessRulesTime,selectUserAccessRulesTime,identificationName,idLogTypeAtDevice,idCreditType,creditSubtractTime,creditAnalysisTime,creditLogsTime,creditBalanceTime,idOperator,DtLockedByRandomInspect,DtRandomInspectDone,functionDetail,isVehicle,idParking,idVehicle,visitedIdGroup,visitedGroupName,visitedIdUser,visitedUserName FROM logs_TEMP LIMIT " + amount + " OFFSET " + offset);
                            offset += amount;
                        }
                        step = 4;
                        // The old table is dropped only after every page has been copied. If
                        // anything earlier throws, the catch is reached, logs_TEMP stays in place
                        // and later steps are skipped.
                        DAL.ExecuteNonQuery2(db, "DROP TABLE logs_TEMP");

                        step = 5;
                        // Indexes are created again here for the new table, using the same column
                        // lists as CreateIndexes.
                        CreateIndexes(db);

                        step = 6;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and not rethrown, so AlterTable continues with the
                        // later version checks whatever the outcome here.
                        LogFile.Error(ex, "Alter table LOGS versao 76|"+step+"|"+ createtable);
                    }
                }
                LogFile.Info("Stopping upgrade 76");
            }
            // Upgrade 78 repeats the rebuild to widen info to 500 characters, using the table name
            // logs_TEMP78 and the same column list, paging and step logging as upgrade 76.
            if (Versao < 78)
            {
                LogFile.Info("Starting upgrade 78");
                commandTimeout = 300;
                string sql = "";
                if (DAL.IsMsSql)
                {
                    sql = "alter table logs alter column info varchar(500)";
                    DAL.ExecuteNonQuery2(db, commandTimeout, sql);
                }

                if (DAL.IsSQLite)
                {
                    string createtable = "";
                    int step = 0;
                    try
                    {
                        DAL.ExecuteNonQuery2(db, commandTimeout, "ALTER TABLE logs RENAME TO logs_TEMP78");
                        step = 1;

                        createtable = DAL.CreateTable<Logs>(null);
                        step = 2;

                        DAL.ExecuteNonQuery2(db, commandTimeout, createtable);
                        step = 3;

                        int amount = 100000;
                        int offset = 0;
                        // Same paging as upgrade 76: the loop ends once offset reaches the row
                        // count of logs_TEMP78. A count of 0 copies nothing.
                        int total_count = Util.GetInt(DAL.ExecuteScalar(db, "SELECT COUNT(*) FROM logs_TEMP78"));
                        while (offset < total_count)
                        {
                            DAL.ExecuteNonQuery2(db, commandTimeout, "INSERT INTO Logs (id,timeInicioAutorizacao,Score2,idDevice,idLogDevice,ResetCount,time,event,idArea,idAccessRule,idCause,idAttEvent,reader,Quality,Score,CPU,TotalTime,identificationTime,identificationCount,idUser,info,accessInfo,loadByDeviceIdTime,deleteCardsTime,loadUserTime,verifyPasswordTime,selectLogTime,canAccessTime,canAccess2Time,loadAreasTime,adeDisableTime,loadPhotoTime,matchByImageTime,selectGroupAccessRulesTime,selectTypeAccessRulesTime,selectUserAccessRulesTime,identificationName,idLogTypeAtDevice,idCreditType,creditSubtractTime,creditAnalysisTime,creditLogsTime,creditBalanceTime,idOperator,DtLockedByRandomInspect,DtRandomInspectDone,functionDetail,isVehicle,idParking,idVehicle,visitedIdGroup,visitedGroupName,visitedIdUser,visitedUserName) SELECT id,timeInicioAutorizacao,Score2,idDevice,idLogDevice,ResetCount,time,event,idArea,idAccessRule,idCause,idAttEvent,reader,Quality,Score,CPU,TotalTime,identificationTime,identificationCount,idUser,info,accessInfo,loadByDeviceIdTime,deleteCardsTime,loadUserTime,verifyPasswordTime,selectLogTime,canAccessTime,canAccess2Time,loadAreasTime,adeDisableTime,loadPhotoTime,matchByImageTime,selectGroupAccessRulesTime,selectTypeAccessRulesTime,selectUserAccessRulesTime,identificationName,idLogTypeAtDevice,idCreditType,creditSubtractTime,creditAnalysisTime,creditLogsTime,creditBalanceTime,idOperator,DtLockedByRandomInspect,DtRandomInspectDone,functionDetail,isVehicle,idParking,idVehicle,visitedIdGroup,visitedGroupName,visitedIdUser,visitedUserName FROM logs_TEMP78  LIMIT " + amount + " OFFSET " + offset);
                            offset += amount;
                        }
                        step = 4;
                        DAL.ExecuteNonQuery2(db, commandTimeout, "DROP TABLE logs_TEMP78");

                        step = 5;
                        CreateIndexes(db);

                        step = 6;
                    }
                    catch (Exception ex)
                    {
                        LogFile.Error(ex, "Alter table LOGS versao 78|" + step + "|" + createtable);
                    }
                }
                LogFile.Info("Stopping upgrade 78");
            }
            // MySQL only: changes the length of visitedGroupName, visitedUserName and info by
            // moving their data through temporary columns.
            if (Versao < 82)
            {
                commandTimeout = 300;
                try
                {
                    if (DAL.IsMySql)
                    {
                        // Unique and foreign key checks are turned off for the session during the
                        // column swap and turned back on at the end. If an exception occurs in
                        // between, the catch skips the SET ...=1 statements.
                        DAL.ExecuteNonQuery2(db, commandTimeout, "SET unique_checks=0");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "SET foreign_key_checks=0");

                        // The four indexes made by upgrades 42 and 67 are dropped by name before
                        // the columns change and added again afterwards.
                        DAL.DropIndex("logs", "idx_logs_idUser_idArea_event_time",db);
                        DAL.DropIndex("logs", "idx_logs_idDevice_event",db);
                        DAL.DropIndex("logs", "idx_logs_time",db);
                        DAL.DropIndex("logs", "idx_logs_iduser_iddevice_idarea_time",db);

                        // The swap runs in order: add coluna3, coluna4 and coluna5 with the new
                        // lengths, copy the values into them, drop the old columns, then rename
                        // the new ones back. Each step depends on the one before it.
                        DAL.ExecuteNonQuery2(db, commandTimeout, "alter table logs add column coluna3 varchar(200), add column coluna4 varchar(100), add column coluna5 varchar(500)");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "update logs set coluna3 = visitedGroupName, coluna4 = visitedUserName, coluna5 = info");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "alter table logs drop column visitedGroupName, drop column visitedUserName, drop column info");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "alter table logs change column coluna3 visitedGroupName varchar(200), change column coluna4 visitedUserName varchar(100), change column coluna5 info varchar(500)");

                        DAL.AddIndex("logs", "idUser, idArea, event, time",false,db);
                        DAL.AddIndex("logs", "idDevice, event",false,db);
                        DAL.AddIndex("logs", "time", false, db);
                        DAL.AddIndex("logs", "idUser, idDevice, idArea, time", false, db);

                        DAL.ExecuteNonQuery2(db, commandTimeout, "SET foreign_key_checks=1");
                        DAL.ExecuteNonQuery2(db, commandTimeout, "SET unique_checks=1");
                    }
                }
                catch (Exception e)
                {
                    LogFile.Error(e, "Alter table LOGS versao 82");
                }
            }

            // Adds a composite index on time, idCause, idArea and event, separate from the indexes
            // above.
            if (Versao < 90)
            {
                DAL.AddIndex("logs", "time, idCause, idArea, event",false,db);
            }
        }

        /// <summary>
        /// Empty here; the table is created from the class attributes through
        /// DAL.CreateTable&lt;Logs&gt;, as in the SQLite rebuilds.
        /// </summary>
        public void CreateTable(string language, DbConnection db = null)
        {
        }

        /// <summary>
        /// Adds the four standard indexes, passing 300 as the last argument to each AddIndex call.
        /// The SQLite rebuilds call it after copying the rows.
        /// </summary>
        public void CreateIndexes(DbConnection db = null)
        {
            DAL.AddIndex("logs", "idUser, idArea, event, time", false, db, 300);
            DAL.AddIndex("logs", "idDevice, event", false, db, 300);
            DAL.AddIndex("logs", "time", false, db, 300);
            DAL.AddIndex("logs", "idUser, idDevice, idArea, time", false, db, 300);
        }

        /// <summary>
        /// Nullable identity key. Receive sets it from the value DAL.Save returns, and lastLog then
        /// takes it.
        /// </summary>
        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [ColumnAttribute]
        public long idDevice { get; set; }
        [ColumnAttribute]
        public string deviceName { get; set; }
        [ColumnAttribute]
        public long idLogDevice { get; set; }
        [ColumnAttribute]
        public long ResetCount { get; set; }
        /// <summary>
        /// Receive and the punch-file import set this to DateTime.Now when the row is created,
        /// while time holds the event time reported by the device.
        /// </summary>
        [ColumnAttribute]
        public DateTime timeInicioAutorizacao { get; set; }
        [ColumnAttribute]
        public DateTime time { get; set; }
        /// <summary>
        /// Raw event code; EventType casts it to EventTypes. Receive stores Denied here for device
        /// codes above 1000.
        /// </summary>
        [ColumnAttribute]
        public int @event { get; set; }
        [ColumnAttribute]
        public long idArea { get; set; }
        [ColumnAttribute]
        public string area { get; set; }
        [ColumnAttribute(IsNull = true)]
        public bool isVehicle { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long idParking { get; set; }
        [ColumnAttribute]
        public long idAccessRule { get; set; }
        [ColumnAttribute]
        public int idCause { get; set; }
        /// <summary>
        /// In Receive, holds the device's raw code when it is above 1000; otherwise it holds
        /// GrantedByUser.
        /// </summary>
        [ColumnAttribute(IsNull = true)]
        public int idAttEvent { get; set; }
        [ColumnAttribute]
        public int reader { get; set; }
        [ColumnAttribute]
        public int Quality { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int CalcVar { get; set; }
        [ColumnAttribute]
        public int Score { get; set; }
        /// <summary>
        /// Upgrade 76 on SQLite copies Score into this column wherever it is NULL.
        /// </summary>
        [ColumnAttribute]
        public int Score2 { get; set; }
        [ColumnAttribute]
        public int? confidence { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int CPU { get; set; }
        [ColumnAttribute]
        public int TotalTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int identificationTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int identificationCount { get; set; }


        public EventTypes EventType { get { return (EventTypes)@event; } }

        [ColumnAttribute]
        public long idUser { get; set; }

        [ColumnAttribute(200)]
        public string userName { get; set; }
        [ColumnAttribute(200)]
        public string visitedCompany { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long idVehicle { get; set; }
        [ColumnAttribute]
        public string vehicPlate { get; set; }
        /// <summary>
        /// The length of 500 matches the widening done in upgrades 78 and 82.
        /// </summary>
        [ColumnAttribute(500)]
        public string info { get; set; }
        [ColumnAttribute(4000)]
        public string accessInfo { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int loadByDeviceIdTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int deleteCardsTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int loadUserTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int verifyPasswordTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int selectLogTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int canAccessTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int canAccess2Time { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int loadAreasTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int adeDisableTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int loadPhotoTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int matchByImageTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int selectGroupAccessRulesTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int selectTypeAccessRulesTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int selectUserAccessRulesTime { get; set; }
        [ColumnAttribute]
        public string identificationName { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? idLogTypeAtDevice { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? idCreditType { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int creditSubtractTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int creditAnalysisTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int creditLogsTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int creditBalanceTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? idOperator { get; set; }
        [ColumnAttribute(IsNull = true)]
        public string authOperator { get; set; }
        [ColumnAttribute(IsNull = true)]
        public DateTime? DtLockedByRandomInspect { get; set; }
        [ColumnAttribute(IsNull = true)]
        public DateTime? DtRandomInspectDone { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int? functionDetail { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? visitedIdGroup { get; set; }
        /// <summary>
        /// The lengths 200 and 100 on visitedGroupName and visitedUserName match upgrade 76 on SQL
        /// Server and upgrade 82 on MySQL.
        /// </summary>
        [ColumnAttribute(200, IsNull = true)]
        public string visitedGroupName { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? visitedIdUser { get; set; }
        [ColumnAttribute(100, IsNull = true)]
        public string visitedUserName { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int coluna1 { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int coluna2 { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int innovatricsExtractTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int innovatricsFindTime { get; set; }
        [ColumnAttribute(IsNull = true)]
        public int? relay { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? idUserEscort { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? receivedCardNumber { get; set; }
        [ColumnAttribute(IsNull = true)]
        public long? CardNumberConvertedByConfig { get; set; }

        /// <summary>
        /// Auto-reset signal set at the end of a successful Receive and in SaveComplete. Each Set
        /// releases one waiting thread and then resets itself.
        /// </summary>
        public static EventWaitHandle wait = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Database id of the most recent row saved by Receive.
        /// </summary>
        public static long lastLog = 0;
        /// <summary>
        /// Counts passes through the non-punch-file device branch in GetLogs across the whole
        /// process. The "disconnected" notice is sent only while it is still 1.
        /// </summary>
        private static int nLoop = 1;

        /// <summary>
        /// Label in the form "EventType: idUser", built from the cast event code and the user id.
        /// </summary>
        public override string TAG
        {
            get
            {
                return string.Format("{0}: {1}", EventType, idUser);
            }
        }
        /// <summary>
        /// Polls every device row in turn. iDClass and iDX devices have their punch records read
        /// and saved as Logs rows; the other models are tested and, when they answer "OK", handed
        /// to Receive. Each device row is saved with its new status and lastDate. state is expected
        /// to be an EventTask or null, which decides how progress is reported.
        /// </summary>
        public static void GetLogs(object state)
        {
            EventTask task = state as EventTask;
            try
            {
                LogFile.Info("logfilesbegin");
                // With no devices, the progress calls are skipped and only the begin and end
                // markers are logged.
                var devices = DAL.List<Devices>();
                if (devices.Count > 0)
                { 
                try
                    {
                        UtilNotify.Set("id", 0);
                        for (int i = 0; i < devices.Count; i++)
                        {
                            // Progress goes to "id" only when there is no task: 1 + i*99/Count.
                            // Example with 4 devices: 1, 25, 50, 75. The finally block then sets
                            // 100.
                            if (task == null)
                                UtilNotify.Set("id", 1 + (i * 99) / devices.Count);

                            // These two models deliver a text punch file starting after the stored
                            // lastNsr, instead of the JSON log objects that Receive uses.
                            if (devices[i].Modelo == DeviceModels.iDClass || devices[i].Modelo == DeviceModels.iDX)
                            {
                                bool gravou = false;
                                try
                                {
                                    devices[i].lastDate = DateTime.Now;
                                    devices[i].status = devices[i].Hardware.TestConnect();

                                    // lastn starts from the stored sequence number, or 0 when
                                    // there is none, and ends as the sequence number of the last
                                    // record read.
                                    int lastn = devices[i].lastNsr ?? 0;
                                    if (devices[i].status == "OK")
                                    {
                                        Stream afdStream = devices[i].Hardware.GetAFD(lastn);
                                        if (afdStream != null)
                                        {
                                            List<string> list_line = new List<string>();

                                            // All lines are read into memory before parsing,
                                            // decoded as ASCII.
                                            using (StreamReader reader = new StreamReader(afdStream, Encoding.ASCII))
                                            {
                                                string line;
                                                while ((line = reader.ReadLine()) != null)
                                                {
                                                    list_line.Add(line);
                                                }
                                            }

                                            for (int i_afd = 0; i_afd <= list_line.Count - 1; i_afd++)
                                            {
                                                string row = list_line[i_afd];
                                                // Fixed-width record: characters 0–8 are the
                                                // sequence number, 9 is the record type, 10–17 the
                                                // date as ddMMyyyy, 18–21 the time as HHmm and 22–33
                                                // the user's pis. A line shorter than the offset
                                                // being read throws, and the catch at the end of
                                                // this device block handles it.
                                                string nsr = row.Substring(0, 9);

                                                //Último registro afd
                                                if (nsr == "999999999")
                                                    break;

                                                // The sequence number is parsed after the end-marker
                                                // check, so on that marker lastn keeps the previous
                                                // row's number. A value that fails to parse makes
                                                // lastn 0.
                                                int.TryParse(nsr, out lastn);

                                                string tipo = row.Substring(9, 1);
                                                // Only type 3 records numbered above the stored
                                                // lastNsr become logs; other types still move lastn
                                                // forward.
                                                if (tipo == "3" && lastn > (devices[i].lastNsr ?? 0))
                                                {
                                                    string data = row.Substring(10, 8);
                                                    string hora = row.Substring(18, 4);
                                                    string pis = row.Substring(22, 12);

                                                    // The user is matched by pis. A record with no
                                                    // matching user is skipped, but its sequence number
                                                    // still counts as read.
                                                    var user = DAL.LoadWhere<Users>("pis = @value1", pis);
                                                    if (user != null)
                                                    {
                                                        Logs newlog = new db.Logs();
                                                        newlog.functionDetail = 0;
                                                        newlog.timeInicioAutorizacao = DateTime.Now;
                                                        newlog.idUser = user.id.Value;
                                                        newlog.idLogDevice = Int32.Parse(nsr);

                                                        newlog.idDevice = devices[i].id.Value;
                                                        // Loads the device row again by id just to copy its
                                                        // name into deviceName.
                                                        newlog.deviceName = DAL.Load<Devices>(Util.GetLong(newlog.idDevice, 0), true).name;

                                                        // Punch-file records are saved with event code 7 and
                                                        // idArea 0; the device model is recorded in info.
                                                        newlog.@event = 7;
                                                        
                                                        // Parsing is culture-independent; for example data
                                                        // "31012020" with hora "0815" gives 08:15 on the
                                                        // 31st of the first month.
                                                        DateTime aDate = DateTime.ParseExact(data + " " + hora, "ddMMyyyy HHmm", CultureInfo.InvariantCulture);
                                                        
                                                        newlog.time = aDate;
                                                        newlog.idArea = 0;

                                                        if (devices[i].Modelo == DeviceModels.iDClass)
                                                        {
                                                            newlog.info = "from iDClass";
                                                        }
                                                        if (devices[i].Modelo == DeviceModels.iDX)
                                                        {
                                                            newlog.info = "from iDX";
                                                        }

                                                        newlog.visitedUserName = user.responsavelNome;
                                                        newlog.visitedIdUser = user.idResponsavel;
                                                        newlog.visitedGroupName = user.selectedVisitedCompany?.name;
                                                        newlog.visitedIdGroup = user.selectedVisitedCompany?.id;

                                                        DAL.Save(newlog, 0);
                                                        gravou = true;
                                                    }
                                                }
                                            }
                                            // Stores the last sequence number reached, whether or
                                            // not any log was saved, so the next GetAFD call
                                            // starts from there.
                                            devices[i].lastNsr = lastn;
                                        }
                                    }
                                    // An exception anywhere in this try is swallowed, and this
                                    // save is then skipped, so the device keeps its previous
                                    // lastNsr and status in the database.
                                    DAL.Save(devices[i], 0);
                                }
                                catch (Exception)
                                {
                                }
                                if (gravou)
                                    SyncTask.Set("timelogs"); // um sinal para as marcações lidas do AFD
                                // Only devices on the punch-file path are disposed here.
                                devices[i].Dispose();
                            }
                            else {
                                try
                                {
                                    try
                                    {
                                        devices[i].lastDate = DateTime.Now;
                                        devices[i].status = devices[i].Hardware.TestConnect();
                                        Logger.AddLogDetail("GetLogs " + devices[i].name + " " + devices[i].host + " " + devices[i].status);

                                        if (devices[i].status == "OK")
                                        {
                                            // Only a device that answers "OK" is read. Receive
                                            // gets the iDAccess.Device wrapped by Hardware and
                                            // reaches the Devices row through its Tag.
                                            Receive(devices[i].Hardware.Instance as BrileDex.iDAccess.Device);
                                        }
                                        else if (nLoop == 1)
                                        {
                                            // Because nLoop is static and grows after each device
                                            // handled in this branch, this notice can only fire on
                                            // the first pass.
                                            UtilNotify.Set(devices[i].name,$"Equipamento '{devices[i].name}' desconectado: {devices[i].status}");
                                        }
                                        nLoop++;
                                    }
                                    catch (Exception ex)
                                    {
                                        devices[i].status = ex.Message;
                                        // This exact error message triggers a device reboot and a
                                        // notice; any other message is only reported. Either way,
                                        // the message becomes the device's status.
                                        if(ex.Message=="Failed to get Default Gateway")
                                        {
                                            devices[i].Hardware.Reboot();
                                            UtilNotify.Set(devices[i].name, "Reiniciando equipamento por falta de memória '" + devices[i].name + "' se o equipamento não reiniciar, faça manualmente");
                                        }
                                        else {
                                            UtilNotify.Set(devices[i].name, "Equipamento '" + devices[i].name + "' erro: " + ex.Message);
                                        }
                                    }

                                    // Saved after the inner catch, so a connection failure still
                                    // stores the error text as status.
                                    DAL.Save(devices[i], 0);
                                }
                                catch (Exception ex)
                                {
                                    Logger.AddLog(ex, EventLogEntryType.Error, false);
                                }
                            }
                        }
                        // With a task, progress jumps straight to 100; the finally block sets 100
                        // again in every case.
                        if (devices.Count > 0 && task != null)
                            UtilNotify.Set("id", 100);
                    }
                    finally
                    {
                        UtilNotify.Set("id", 100);
                    }
                }
                LogFile.Info("logfilesend");
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Error, false);
            }
        }

        /// <summary>
        /// Re-entry flag for Receive. A call made while another is running returns at once without
        /// doing any work.
        /// </summary>
        private static volatile bool lWorkingLogs = false;
        /// <summary>
        /// Imports new access logs and alarm logs from one device. It asks for alarm logs newer
        /// than the last stored alarm time and access logs from the last imported id onward. It
        /// saves each access log with its area, access rule, cause and visitor details, then stores
        /// non-user alarms and posts notices. The device row's idLastLogContingency is advanced so
        /// that the next call resumes from there.
        /// </summary>
        public static void Receive(BrileDex.iDAccess.Device device)
        {
            Stopwatch swReceive = Stopwatch.StartNew();
            var gDevice = device.Tag as Devices;
            // The flag is read and then set in two separate steps. It is cleared at the early
            // return and after the catch, so an exception does not leave it set.
            if (lWorkingLogs)
                return;
            lWorkingLogs = true;
            try
            {
                // Alarm resume point is the newest AlarmLogs.time for this device. With none
                // stored, it starts one hour back, converted to a Unix timestamp.
                long lastid = Util.GetLong(DAL.ExecuteScalar("SELECT MAX(time) FROM AlarmLogs WHERE idDevice=" + gDevice.id), 0);
                if (lastid == 0)
                {
                    DateTime dt = DateTime.Now;
                    lastid = Util.ConvertToUnixTimestamp(dt.AddHours(-1));
                }
                // Only alarm logs with time greater than the resume point are requested.
                var alarmLogs = device.Command<ObjectResult>("load_objects", "{\"object\":\"alarm_logs\",\"where\":{\"alarm_logs\":{\"time\":{\">\":" + lastid.ToString() + "}}}}").alarm_logs;

                // Access logs are fetched with three times the default WebJson timeout.
                device.TimeOut = WebJson.TimeOut * 3;
                long lastIdLog = gDevice.idLastLogContingency;
                // A stored value of 0 becomes -1, so the >= filter that follows asks for every log
                // on the device.
                if (lastIdLog == 0)
                    lastIdLog = -1;

                // Uses >= so that the last imported log is returned again; the loop below skips it
                // when it comes first.
                var newlogs = device.Command<ObjectResult>("load_objects", "{\"object\":\"access_logs\",\"where\":{\"access_logs\":{\"id\":{\">=\":" + lastIdLog.ToString() + "}}}}").access_logs;

                // When nothing comes back, not even the last imported id, the device's log ids are
                // treated as restarted. ResetCount is increased, the resume id is cleared in the
                // database and the full list is loaded. The new ResetCount is written onto each
                // saved row.
                if (newlogs.Length == 0)
                {
                    gDevice.ResetCount++;
                    lastIdLog = -1;
                    DAL.ExecuteNonQuery("UPDATE Devices SET ResetCount=" + gDevice.ResetCount + ", idLastLogContingency = 0 WHERE id=" + gDevice.id);
                    Logger.AddLogDetail("LastLog " + gDevice.name + ": Reset Log!");
                    newlogs = device.List<Access_Logs>();
                }
                else if ((newlogs.Length == 1) && (newlogs[0].id == lastIdLog))
                {
                    // Only the already-imported log came back, so there are no new accesses. The
                    // method stops early unless there are alarm logs to process.
                    Logger.AddLogDetail("LastLog " + gDevice.name + ": Sem novos acessos desde id " + lastIdLog + " já no sistema");
                    if (alarmLogs.Length == 0)
                    {
                        lWorkingLogs = false;
                        return;
                    }
                }

                // Access-rule links use the same >= lastIdLog filter, so each new log can find its
                // rule below.
                var accessRules = device.Command<ObjectResult>("load_objects", "{\"object\":\"access_log_access_rules\",\"where\":{\"access_log_access_rules\":{\"access_log_id\":{\">=\":" + lastIdLog.ToString() + "}}}}").access_log_access_rules;

                Logger.AddLogDetail("LastLog " + gDevice.name + ": " + lastIdLog + " newlogs: " + newlogs.Length);
                // Level 0 load of the device row, done before its readers are used for area
                // lookup.
                gDevice.LoadComplete(0);

                int i = 0;
                if (newlogs.Length > 0)
                {
                    long localLastLog = 0;
                    // Skips the first entry when it is the log already imported last time.
                    if (newlogs[0].id == lastIdLog)
                        i++;
                    for (; i < newlogs.Length; i++)
                    {
                        // A log with no matching rule link is saved with idAccessRule 0.
                        var accessRule = accessRules.FirstOrDefault(x => x.access_log_id == newlogs[i].id);
                        long idArea = 0;
                        var eventDetail = "from device portal " + newlogs[i].portal_id;
                        // On an iDBlock device, portal 1 means entry into the first reader's
                        // idAreaTo and portal 2 means exit into its idAreaFrom. Any other portal
                        // keeps area 0 and the "from device portal" text.
                        if (gDevice.IsiDBlock())
                        {
                            if (newlogs[i].portal_id == 1)
                            {
                                idArea = gDevice.readers[0].idAreaTo;
                                eventDetail = Localization.Translate("In", gDevice.language);
                            }
                            else if (newlogs[i].portal_id == 2)
                            {
                                idArea = gDevice.readers[0].idAreaFrom;
                                eventDetail = Localization.Translate("Out", gDevice.language);
                            }
                        }
                        else
                        {
                            // Other devices use the reader whose number equals portal_id. With no
                            // match, the area stays 0.
                            var devReader = gDevice.readers.FirstOrDefault(x => x.reader == newlogs[i].portal_id);
                            idArea = devReader == null ? 0 : devReader.idAreaTo;
                        }

                        // The user is loaded only to fill the visitor fields; a null user leaves
                        // them null through the ?. operators.
                        var selectedUser = DAL.LoadWhere<Users>("id=@value1", newlogs[i].user_id);

                        // Device codes above 1000 are saved as event Denied, with the raw code
                        // kept in idAttEvent. Example: 1005 gives event Denied and idAttEvent
                        // 1005; 7 gives event 7 and idAttEvent GrantedByUser. A log_type_id of -1
                        // is stored as null.
                        var log = new Logs
                        {
                            functionDetail = 0,
                            timeInicioAutorizacao = DateTime.Now,
                            idLogDevice = newlogs[i].id,
                            ResetCount = gDevice.ResetCount,
                            idDevice = gDevice.id.Value,
                            @event = (newlogs[i].Event > 1000) ? (int)EventTypes.Denied : newlogs[i].Event,
                            idAttEvent = (newlogs[i].Event > 1000) ? newlogs[i].Event : (int)EventTypes.GrantedByUser,
                            time = newlogs[i].Date,
                            idUser = newlogs[i].user_id,
                            idAccessRule = accessRule == null ? 0 : accessRule.access_rule_id,
                            idArea = idArea,
                            info = eventDetail,
                            idLogTypeAtDevice = newlogs[i].log_type_id == -1 ? null : newlogs[i].log_type_id,
                            visitedUserName = selectedUser?.responsavelNome,
                            visitedIdUser = selectedUser?.selectedIdResponsible,
                            visitedGroupName = selectedUser?.selectedVisitedCompany?.name,
                            visitedIdGroup = selectedUser?.selectedVisitedCompany?.id
                        };

                        // Pacing by index: every 1000th entry logs progress and sleeps one second,
                        // and every other entry after the first sleeps 10 ms. Example: 2500 new
                        // logs give two long pauses, at 1000 and 2000.
                        if (i > 0 && i % 1000 == 0)
                        {
                            Logger.AddLogDetail("Importando logs " + gDevice.name + ": " + i + "/" + newlogs.Length);
                            Thread.Sleep(1000);
                        }
                        else if (i > 0)
                            Thread.Sleep(10);

                        // Users listed in Users.arrBlackListIdDevice get cause Blacklist. For
                        // anyone else, an alarm log for the same non-zero user whose time differs
                        // by less than 1000 sets the cause. Example: access time 5000 with alarm
                        // time 5400 matches, because the difference is 400.
                        if (Array.IndexOf(Users.arrBlackListIdDevice, newlogs[i].user_id) == -1)
                        {
                            var alarmLog = alarmLogs.FirstOrDefault(x => x.user_id > 0 && Math.Abs(x.time - newlogs[i].time) < 1000 && x.user_id == newlogs[i].user_id);
                            if (alarmLog != null)
                            {
                                log.idCause = alarmLog.cause;
                                Logger.AddLogDetail("PANICO no log: " + log.id + " idUser: " + log.idUser);
                            }
                        }
                        else
                        {
                            // Logged before Save, so log.id is still null in this message, as it
                            // is in the alarm message above.
                            log.idCause = (int)iDAccess.AlarmCauses.Blacklist;
                            Logger.AddLogDetail("BLACKLIST no log: " + log.id + " idUser: " + log.idUser);
                        }

                        // DAL.Save returns the new row id, which is stored on the log and
                        // published in lastLog.
                        log.id = DAL.Save(log, 0);
                        lastLog = log.id.Value;

                        // The resume id is the largest device log id seen so far, so entries
                        // arriving out of order cannot move it backwards. It is set on the device
                        // object every time but saved only after the loop.
                        if (log.idLogDevice > localLastLog)
                            localLastLog = log.idLogDevice;

                        gDevice.idLastLogContingency = localLastLog;
                    }
                    DAL.Save(gDevice, 0);
                }

                // Only alarm logs with user_id 0 are processed here; alarms tied to a user were
                // handled as causes on access logs above.
                if (alarmLogs.Length > 0)
                {
                    for (int alcount = 0; alcount < alarmLogs.Length; alcount++)
                    {
                        var alarmLog = alarmLogs[alcount];
                        if (alarmLog.user_id == 0)
                        {
                            AlarmLogs data = new AlarmLogs
                            {
                                idDevice = gDevice.id.Value,
                                idAtDevice = alarmLog.id,
                                idEvent = alarmLog.Event,
                                idCause = alarmLog.cause,
                                time = alarmLog.time,
                                time2 = Util.ConvertFromUnix(alarmLog.time),
                                idUser = alarmLog.user_id
                            };
                            DAL.Save(data, 0);

                            //Cria log de alarme
                            string texto = "";
                            // The cause selects the notice text. Cause 6 with Event 1 also adds an
                            // access log of type AccessByExitButton. Causes other than 6 to 9 are
                            // reported as an alarm zone together with the cause number.
                            switch (alarmLog.cause)
                            {
                                case 6: //alarm_button
                                            texto = "porta aberta";
                                            if (alarmLog.Event == 1)
                                            {
                                                Logs log = new Logs
                                                {
                                                    deviceName = gDevice.TAG,
                                                    functionDetail = 0,
                                                    idDevice = gDevice.id.Value,
                                                    idLogDevice = alarmLog.id,
                                                    ResetCount = gDevice.ResetCount,
                                                    @event = (int)EventTypes.AccessByExitButton,
                                                    idCause = (int)AlarmCauses.ExitButton,/*6*/
                                                    time = alarmLog.Date,
                                                    idUser = alarmLog.user_id,
                                                    info = Localization.Translate("openDoor", gDevice.language)
                                                };
                                                DAL.Save(log, 0);
                                            }
                                            break;
                                case 7:
                                    texto = "arrombamento";
                                    break;
                                case 8:
                                    texto = "dedo de pânico";
                                    break;
                                case 9:
                                    texto = "tamper";
                                    break;

                                default:
                                    texto = "zona de alarme " + alarmLog.cause;
                                    break;
                            }

                            // Posts the alarm text under the "alarm_logs" key, with 0 as the third
                            // argument.
                            UtilNotify.Set("alarm_logs", "Alarme no equipamento " + gDevice.name + ": " + texto, 0);
                        }
                    }
                }

                Logger.AddLogDetail("Importando logs " + gDevice.name + ": Concluido");
                // Signals waiters only after a successful import; if an exception occurs, the
                // catch is reached and this is skipped.
                wait.Set();
            }
            catch (Exception e)
            {
                Logger.AddLog(e, EventLogEntryType.Warning, false);
            }
            // The flag is cleared and the timing is logged whether or not an exception occurred.
            lWorkingLogs = false;
            swReceive.Stop();
            Logger.AddLog("swDeviceReceive[ms]|" + swReceive.ElapsedMilliseconds);
        }

        /// <summary>
        /// Rewrites an existing log row with a new area, area name, event, info and the current
        /// time. It returns the reloaded row when at least one row changed, otherwise null.
        /// </summary>
        public static Logs UpdateLogsAfterSpin(long idArea, int eventType, string info, long idLastLog)
        {
            // SQLite gets "yyyy-MM-dd HH:mm:ss"; other providers get the sortable "s" format,
            // which puts a T between date and time.
            string time_ = DAL.IsSQLite ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Now.ToString("s").Replace('Z', ' ');
            string name = Util.GetString(DAL.ExecuteScalar("SELECT name FROM Areas WHERE id = " + idArea), null);
            // The area name and info are passed as the @value1 and @value2 parameters. An unknown
            // idArea gives a null name.
            if (DAL.ExecuteNonQuery("UPDATE Logs SET \r\n                                idArea=" + idArea + ", area=@value1, Event=" + eventType + ", info=@value2, time =  '" + time_ + "' WHERE id = " + idLastLog, name, info) > 0)
                return DAL.Load<Logs>(idLastLog);
            return null;
        }

        public void CanDelete(long id, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }

        /// <summary>
        /// Every save of a Logs row goes through here and releases one thread waiting on wait.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            wait.Set();
        }

        public void Validate(DbConnection db = null)
        {
        }

        /// <summary>
        /// Returns the log's time and event together with the settings of each integration linked
        /// to its device. Because of the left joins, a log whose device has no integration still
        /// returns one row, with the integration columns empty.
        /// </summary>
        public static System.Data.DataTable getIntegrationFromLog(long id)
        {
            return DAL.Select(@"
                SELECT i.port port, i.host host, i.server server, i.camera camera, i.user, i.password, l.time time, l.event event
                FROM logs l
                LEFT JOIN Devices dev ON l.idDevice = dev.id
                LEFT JOIN IntegrationDevices idev ON idev.idDevice = dev.id
                LEFT JOIN Integration i ON i.id = idev.idIntegration
                WHERE l.id = " + id);
        }
    }
}
