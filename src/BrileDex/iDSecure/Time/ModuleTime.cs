/*
 * Prepares the module's tables and services at startup. CheckDB makes sure each table exists and,
 * when DAL.CheckAll is on, checks its constraints. Start registers the web API routes and
 * background tasks, then calls PayCodes.Check. The auto export run is queued every minute. The
 * employer and log sync tasks are queued only when Config.UseREP is set.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Data.Common;
using System.Threading;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Gerencia tabelas e configurações de ponto eletrônico
    /// </summary>
    public static class ModuleTime
    {
        /// <summary>
        /// Realiza as configurações necessárias sempre que inicia a aplicação.
        /// </summary>
        public static void CheckDB(DbConnection db = null)
        {
            // Runs on every start; tables are checked one by one in this order, all before any
            // constraint.
            DAL.CheckTable<Shifts>(db);
            DAL.CheckTable<TimeTables>(db);
            DAL.CheckTable<AttLogs>(db);
            DAL.CheckTable<UserShifts>(db);
            DAL.CheckTable<TimeShifts>(db);
            DAL.CheckTable<AttShifts>(db);
            DAL.CheckTable<Holidays>(db);
            DAL.CheckTable<Exceptions>(db);
            DAL.CheckTable<LogChanges>(db);
            DAL.CheckTable<ExceptionsType>(db);
            DAL.CheckTable<PayCodes>(db);
            DAL.CheckTable<AttDays>(db);
            DAL.CheckTable<AttDaysExceptions>(db);
            DAL.CheckTable<AutoExports>(db);
            DAL.CheckTable<AutoExportDevices>(db);

            if (DAL.CheckAll)
            {
                // Constraint checks run only when DAL.CheckAll is on, and on SQLite only when an
                // explicit connection is passed.
                if (!DAL.IsSQLite || db != null)
                {
                    DAL.CheckConstraint<Shifts>(db);
                    DAL.CheckConstraint<TimeTables>(db);
                    DAL.CheckConstraint<AttLogs>(db);
                    DAL.CheckConstraint<UserShifts>(db);
                    DAL.CheckConstraint<AttShifts>(db);
                    DAL.CheckConstraint<Holidays>(db);
                    DAL.CheckConstraint<Exceptions>(db);
                    DAL.CheckConstraint<LogChanges>(db);
                    DAL.CheckConstraint<ExceptionsType>(db);
                    DAL.CheckConstraint<AttDays>(db);
                    DAL.CheckConstraint<AttDaysExceptions>(db);
                    DAL.CheckConstraint<AutoExports>(db);
                    DAL.CheckConstraint<AutoExportDevices>(db);
                }
            }
        }

        /// <summary>
        /// Inicia as configurações para o WebServer.
        /// </summary>
        public static void Start(BaseWebServer ws)
        {
            // Each call binds a route to a service contract and its implementation. The
            // two-parameter variants pair an entity with the list type whose Search builds the
            // rows, such as UserShifts with UserShiftsList.
            ws.StartEndPont("/api/shifts", typeof(IDALWebAPI<Shifts>), typeof(DALWebAPI<Shifts>));
            ws.StartEndPont("/api/attlogs", typeof(IDALWebAPI2<AttLogs, AttLogsList>), typeof(DALWebAPI2<AttLogs, AttLogsList>));
            ws.StartEndPont("/api/timetables", typeof(IDALWebAPI<TimeTables>), typeof(DALWebAPI<TimeTables>));
            ws.StartEndPont("/api/attshifts", typeof(IDALWebAPI<AttShifts>), typeof(DALWebAPI<AttShifts>));
            ws.StartEndPont("/api/attdays", typeof(IDALWebAPI<AttDays>), typeof(DALWebAPI<AttDays>));
            ws.StartEndPont("/api/attdaysexceptions", typeof(IDALWebAPI<AttDaysExceptions>), typeof(DALWebAPI<AttDaysExceptions>));
            ws.StartEndPont("/api/holidays", typeof(IDALWebAPI<Holidays>), typeof(DALWebAPI<Holidays>));
            ws.StartEndPont("/api/paycodes", typeof(IDALWebAPI<PayCodes>), typeof(DALWebAPI<PayCodes>));
            ws.StartEndPont("/api/usershifts", typeof(IDALWebAPI2<UserShifts, UserShiftsList>), typeof(DALWebAPI2<UserShifts, UserShiftsList>));
            ws.StartEndPont("/api/exceptions", typeof(IDALWebAPI2<Exceptions, ExceptionsList>), typeof(DALWebAPI2<Exceptions, ExceptionsList>));
            ws.StartEndPont("/api/logchanges", typeof(IDALWebAPI2<LogChanges, LogChangesList>), typeof(DALWebAPI2<LogChanges, LogChangesList>));
            ws.StartEndPont("/api/exceptionsType", typeof(IDALWebAPI<ExceptionsType>), typeof(DALWebAPI<ExceptionsType>));
            ws.StartEndPont("/api/time", typeof(ITimeServices), typeof(TimeServices));
            ws.StartEndPont("/api/logslogchanges", typeof(IDALWebAPI<LogsLogChangesList>), typeof(DALWebAPI<LogsLogChangesList>));
            ws.StartEndPont("/api/autoexports", typeof(IDALWebAPI<AutoExports>), typeof(DALWebAPI<AutoExports>));
            ws.StartEndPont("/api/logtypes", typeof(IDALWebAPI<LogTypes>), typeof(DALWebAPI<LogTypes>));
            ws.StartEndPont("/api/logs", typeof(IDALWebAPI<Logs>), typeof(DALWebAPI<Logs>));

            // Polls every minute. Work itself decides which rules are due, so this interval only
            // bounds how late a rule starts after its executionHour.
            SyncTask.AddTask("autoexport", TimeSpan.FromMinutes(1), new WaitCallback(AutoExports.Work), null);
            if (Config.UseREP)
            {
                // REPs: empregador a cada 6 h ou ao cadastrar/alterar um REP (sinal "employer"); marcações (AFD) a cada minuto
                SyncTask.AddTask("employer", TimeSpan.FromHours(6.0), new WaitCallback(SyncAlloc.SyncEmployer), null);
                SyncTask.AddTask("replogs", TimeSpan.FromMinutes(1), new WaitCallback(Logs.GetLogs), null);
            }
            SyncTask.AddTask("timelogs", TimeSpan.Zero, new WaitCallback(AttLogs.Work), null, null, false, true);

            PayCodes.Check();
        }
    }
}
