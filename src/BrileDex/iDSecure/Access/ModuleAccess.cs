/*
 * Sets up the access-control module in two steps. CheckDB runs DAL.CheckTable on every table of
 * the module and then, under a configuration flag, runs constraint checks on a subset of them.
 * Start registers REST endpoints on the web server, each path bound to a contract interface and
 * its implementation type. It then schedules six background jobs with SyncTask and finally creates
 * the per-device sync threads. Both methods are static and hold no state of their own.
 */
using BrileDex.iDSecure.Access.Task;
using BrileDex.iDSecure.Access.Task.Email;
using BrileDex.iDSecure.db;
using System;
using System.Data.Common;
using System.Threading;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Gerencia tabelas, serviços e tarefas do controle de acesso
    /// </summary>
    public static class ModuleAccess
    {
        /// <summary>
        /// Realiza as configurações necessárias sempre que inicia a aplicação.
        /// </summary>
        public static void CheckDB(DbConnection db = null)
        {
            // The same db argument goes to every check, unchanged, including its null default.
            DAL.CheckTable<Areas>(db);
            DAL.CheckTable<AccessRules>(db);
            DAL.CheckTable<Scheduls>(db);
            DAL.CheckTable<SchedulAccessRules>(db);
            DAL.CheckTable<AreaAccessRules>(db);
            DAL.CheckTable<GroupAccessRules>(db);
            DAL.CheckTable<UserAccessRules>(db);
            DAL.CheckTable<DeviceAccessRules>(db);
            DAL.CheckTable<TypeAccessRules>(db);
            DAL.CheckTable<CreditTypes>(db);
            DAL.CheckTable<CreditTypeAccessRules>(db);
            DAL.CheckTable<CreditTypeUsers>(db);
            DAL.CheckTable<Credits>(db);
            DAL.CheckTable<CreditAreas>(db);
            DAL.CheckTable<UserCredits>(db);
            DAL.CheckTable<Vehicles>(db);
            DAL.CheckTable<VehicleAccessRules>(db);
            DAL.CheckTable<Parkings>(db);
            DAL.CheckTable<ParkingAccessRules>(db);
            DAL.CheckTable<ParkingSpots>(db);
            DAL.CheckTable<VehicleLocation>(db);
            DAL.CheckTable<VehicleParkingEvs>(db);
            DAL.CheckTable<EmailRules>(db);
            DAL.CheckTable<EmailAccess>(db);
            DAL.CheckTable<EmailAlarm>(db);
            DAL.CheckTable<Floorplans>(db);
            DAL.CheckTable<DeviceRelaysFloorplans>(db);
            DAL.CheckTable<Printers>(db);
            DAL.CheckTable<ImportUsers>(db);
            DAL.CheckTable<db.Integration>(db);
            DAL.CheckTable<db.IntegrationDevices>(db);
            DAL.CheckTable<DeviceLogTypes>(db);
            DAL.CheckTable<LogTypes>(db);

            // Constraints are checked only after every CheckTable call above has run, and only
            // when DAL.CheckAll is set.
            if (DAL.CheckAll)
            {
                // On SQLite without an explicit connection the constraint checks are skipped; any
                // other database, or SQLite with a connection passed in, gets them.
                if (!DAL.IsSQLite || db != null)
                {
                    // Fourteen of the thirty-three tables checked above get a constraint check
                    // here.
                    DAL.CheckConstraint<SchedulAccessRules>(db);
                    DAL.CheckConstraint<AreaAccessRules>(db);
                    DAL.CheckConstraint<GroupAccessRules>(db);
                    DAL.CheckConstraint<UserAccessRules>(db);
                    DAL.CheckConstraint<DeviceAccessRules>(db);
                    DAL.CheckConstraint<TypeAccessRules>(db);
                    DAL.CheckConstraint<CreditTypeAccessRules>(db);
                    DAL.CheckConstraint<CreditTypeUsers>(db);
                    DAL.CheckConstraint<CreditAreas>(db);
                    DAL.CheckConstraint<UserCredits>(db);
                    DAL.CheckConstraint<VehicleAccessRules>(db);
                    DAL.CheckConstraint<ParkingAccessRules>(db);
                    DAL.CheckConstraint<DeviceRelaysFloorplans>(db);
                    DAL.CheckConstraint<db.IntegrationDevices>(db);
                }
            }
        }

        /// <summary>
        /// Inicia as configurações para o WebServer.
        /// </summary>
        public static void Start(BaseWebServer ws)
        {
            // Each call maps a URL path to a contract interface (first type) and the class that
            // implements it (second type).
            ws.StartEndPont("/api/alarm", typeof(IAlarmServices), typeof(AlarmServices));
            ws.StartEndPont("/api/access", typeof(IAccessServices), typeof(AccessServices));
            // Equipamentos em modo online/enterprise chamam Config.BaseURL + "/online" (GenericACFW)
            ws.StartEndPont("/online", typeof(iDAccess.IServerUser), typeof(ServerEnterprise));
            // Users and vehicles use the two-parameter generic API, which also takes a list type;
            // the other entities use the single-parameter IDALWebAPI.
            ws.StartEndPont("/api/users", typeof(IDALWebAPI2<Users, UsersList>), typeof(DALWebAPI2<Users, UsersList>));
            ws.StartEndPont("/api/groups", typeof(IDALWebAPI<Groups>), typeof(DALWebAPI<Groups>));
            ws.StartEndPont("/api/devices", typeof(IDALWebAPI<Devices>), typeof(DALWebAPI<Devices>));
            ws.StartEndPont("/api/areas", typeof(IDALWebAPI<Areas>), typeof(DALWebAPI<Areas>));
            ws.StartEndPont("/api/scheduls", typeof(IDALWebAPI<Scheduls>), typeof(DALWebAPI<Scheduls>));
            ws.StartEndPont("/api/accessrules", typeof(IDALWebAPI<AccessRules>), typeof(DALWebAPI<AccessRules>));
            ws.StartEndPont("/api/credittypes", typeof(IDALWebAPI<CreditTypes>), typeof(DALWebAPI<CreditTypes>));
            ws.StartEndPont("/api/credittypeusers", typeof(IDALWebAPI<CreditTypeUsers>), typeof(DALWebAPI<CreditTypeUsers>));
            ws.StartEndPont("/api/credits", typeof(IDALWebAPI<Credits>), typeof(DALWebAPI<Credits>));
            ws.StartEndPont("/api/vehicles", typeof(IDALWebAPI2<Vehicles, VehiclesList>), typeof(DALWebAPI2<Vehicles, VehiclesList>));
            ws.StartEndPont("/api/parkings", typeof(IDALWebAPI<Parkings>), typeof(DALWebAPI<Parkings>));
            ws.StartEndPont("/api/parkingspots", typeof(IDALWebAPI<ParkingSpots>), typeof(DALWebAPI<ParkingSpots>));
            ws.StartEndPont("/api/emailrules", typeof(IDALWebAPI<EmailRules>), typeof(DALWebAPI<EmailRules>));
            ws.StartEndPont("/api/floorplans", typeof(IDALWebAPI<Floorplans>), typeof(DALWebAPI<Floorplans>));
            ws.StartEndPont("/api/printers", typeof(IDALWebAPI<Printers>), typeof(DALWebAPI<Printers>));
            ws.StartEndPont("/api/integration", typeof(IDALWebAPI<db.Integration>), typeof(DALWebAPI<db.Integration>));

            // The first three jobs get a zero TimeSpan and the last three a one-minute TimeSpan.
            // All six share the same null arguments, and integration is the only one whose final
            // flag is true.
            SyncTask.AddTask("asynclogs", TimeSpan.Zero, new WaitCallback(AsyncLogs.Work), null, null, false, false);
            SyncTask.AddTask("integration", TimeSpan.Zero, new WaitCallback(db.Integration.WorkIntegration), null, null, false, true);
            SyncTask.AddTask("contingency", TimeSpan.Zero, new WaitCallback(Contingencia.Migrate), null, null, false, false);
            // Access and alarm e-mails are processed by separate jobs, both through
            // EmailProcessor.
            SyncTask.AddTask("emails", TimeSpan.FromMinutes(1), new WaitCallback(EmailProcessor.ProcessEmails), null, null, false, false);
            SyncTask.AddTask("alarmEmails", TimeSpan.FromMinutes(1), new WaitCallback(EmailProcessor.ProcessAlarmEmails), null, null, false, false);
            SyncTask.AddTask("notificationAlarms", TimeSpan.FromMinutes(1), new WaitCallback(NotificationAlarms.CheckCurrentState), null, null, false, false);

            // Runs last, after every endpoint and job above is registered, including the /online
            // endpoint that devices in online mode call.
            NewSync.Devices.CreateDeviceThreads();
        }
    }
}
