/*
 * Seeds module permissions for two built-in operator types and turns an operator's granted modules
 * into a list of route paths. Module ids come from two enums, GlobalModules and ModulesAccess;
 * GetModules reads their values by reflection, and both share the single idModule field of
 * OperatorTypeModules. OperatorTypesCheck calls Operators.Check, rewrites operator type 1 with
 * every module at four permission levels, and fills operator type 2 with a fixed set only when it
 * has none. GetModules(Operators) loads the type's authorized entries and maps each one with a
 * permission other than None_Permission to routes. Some of those routes are added only when
 * Config.Mode and Config.EnableParkingControl allow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure
{
    /// <summary>
    /// Stateless static helper: each call reads the enums, the DAL or Config afresh, so results
    /// follow the current database and settings.
    /// </summary>
    internal static class ModuleControl
    {
        /// <summary>
        /// Meant to be run repeatedly. Type 1 is forced back to full access on every call, while
        /// type 2 is only seeded once, when it has no modules.
        /// </summary>
        public static void OperatorTypesCheck()
        {
            Operators.Check();

            // A null result means no operator type with id 1 exists; the branch is then skipped
            // and no such type is created.
            OperatorTypes ot = DAL.Load<OperatorTypes>(1);

            //Admin csoport resetek csak database szinten
            if (ot != null)
            {
                // Built from the enums on every call and assigned wholesale, so any change made to
                // type 1's modules elsewhere is overwritten the next time this runs.
                List<OperatorTypeModules> Allmodules = new List<OperatorTypeModules>();
                foreach (Modules item in GetModules())
                {
                    // Each module gets four entries, one per permission, so N modules from
                    // GetModules give 4N rows; for example, 12 modules give 48. None_Permission is
                    // never granted here.
                    Allmodules.Add(new OperatorTypeModules() { idOperatorType = 1, idModule = item.id, idPermission = (int)OperatorPermission.Edit_Self });
                    Allmodules.Add(new OperatorTypeModules() { idOperatorType = 1, idModule = item.id, idPermission = (int)OperatorPermission.AddEdit_Permission });
                    Allmodules.Add(new OperatorTypeModules() { idOperatorType = 1, idModule = item.id, idPermission = (int)OperatorPermission.Read_Only });
                    Allmodules.Add(new OperatorTypeModules() { idOperatorType = 1, idModule = item.id, idPermission = (int)OperatorPermission.Delete_Permission });
                }
                ot.modules = Allmodules.ToArray();
                DAL.Save(ot);
            }

            // ot is reused for type 2; a null load skips this branch just as for type 1.
            ot = DAL.Load<OperatorTypes>(2);
            //Mindenki csoport
            if (ot != null)
            {
                // Seeds only when the type has no modules. Once it holds even one entry, this set
                // is never restored or extended, so later edits to type 2 survive.
                if (ot.modules == null || ot.modules.Length == 0)
                {
                    // Fifteen entries: USERMANAGEMENT, GUESTMANAGEMENT and GROUPGUESTS each get
                    // all four permissions (twelve rows), and MONITORING, HOMEIDACCESS and
                    // FLOOR_PLAN get Read_Only (three rows). Ids from both enums are cast to int
                    // into the same idModule field.
                    List<OperatorTypeModules> onlyreadrule = new List<OperatorTypeModules>() {
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)GlobalModules.USERMANAGEMENT, idPermission = (int)OperatorPermission.Edit_Self },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GUESTMANAGEMENT, idPermission = (int)OperatorPermission.Edit_Self },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GROUPGUESTS, idPermission = (int)OperatorPermission.Edit_Self},
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.MONITORING, idPermission = (int)OperatorPermission.Read_Only },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)GlobalModules.USERMANAGEMENT, idPermission = (int)OperatorPermission.AddEdit_Permission },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GUESTMANAGEMENT, idPermission = (int)OperatorPermission.AddEdit_Permission },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GROUPGUESTS, idPermission = (int)OperatorPermission.AddEdit_Permission },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)GlobalModules.USERMANAGEMENT, idPermission = (int)OperatorPermission.Delete_Permission },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GUESTMANAGEMENT, idPermission = (int)OperatorPermission.Delete_Permission },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GROUPGUESTS, idPermission = (int)OperatorPermission.Delete_Permission },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)GlobalModules.USERMANAGEMENT, idPermission = (int)OperatorPermission.Read_Only },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GUESTMANAGEMENT, idPermission = (int)OperatorPermission.Read_Only },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.GROUPGUESTS, idPermission = (int)OperatorPermission.Read_Only },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.HOMEIDACCESS, idPermission = (int)OperatorPermission.Read_Only },
                                                            new OperatorTypeModules() { idOperatorType = 2, idModule = (int)ModulesAccess.FLOOR_PLAN, idPermission = (int)OperatorPermission.Read_Only }
                                                        };
                    ot.modules = onlyreadrule.ToArray();
                    DAL.Save(ot);
                }
            }
        }

        /// <summary>
        /// GlobalModules values come first, then ModulesAccess. A number defined in both enums
        /// yields two entries with the same id, and type 1 is then granted that id twice per
        /// permission.
        /// </summary>
        internal static Modules[] GetModules()
        {
            List<Modules> moduesEnuns = new List<Modules>();
            moduesEnuns.AddRange(GetModulesFrom(typeof(GlobalModules)));
            moduesEnuns.AddRange(GetModulesFrom(typeof(ModulesAccess)));
            return moduesEnuns.ToArray();
        }

        private static List<Modules> GetModulesFrom(Type tpEnum)
        { 
            List<Modules> moduesEnuns = new List<Modules>();
            // Enum.GetValues returns values ordered by their unsigned magnitude, not by
            // declaration order. Unboxing each value into int only succeeds when the enum's
            // underlying type is int.
            foreach (int item in Enum.GetValues(tpEnum))
            {
                // Enum.GetName supplies the member name stored alongside the id.
                string name = Enum.GetName(tpEnum, item);
                moduesEnuns.Add(new Modules() { id = item, name = name});
            }
            return moduesEnuns;
        } 

        /// <summary>
        /// Any permission other than None_Permission grants the same routes; Read_Only and
        /// Delete_Permission produce identical lists. Results are not deduplicated. For example,
        /// USERMANAGEMENT held with all four permissions adds "/list_users" and "/add_user" four
        /// times each, eight strings in all. op is dereferenced directly, so it must not be null.
        /// </summary>
        internal static string[] GetModules(Operators op)
        {
            OperatorTypeModules[] modulesop = OperatorTypes.GetAutorizedModules(op.idType);
            List<string> retRulesmodulesop = new List<string>();
            foreach (OperatorTypeModules itemMd in modulesop)
            {
                // Entries carrying None_Permission are skipped outright, so such a row grants
                // nothing even if the module has routes.
                if (itemMd.idPermission != (int)OperatorPermission.None_Permission)
                {
                    // GlobalModules is tested first, so an id defined in both enums is handled
                    // only by this switch. Ids defined in neither enum add no route.
                    if (Enum.IsDefined(typeof(GlobalModules), itemMd.idModule))
                    {
                        GlobalModules md = ((GlobalModules)itemMd.idModule);
                        switch (md)
                        {
                            case GlobalModules.MONITORINGCHANGE_LOG:
                                retRulesmodulesop.Add("/change_log_view");
                                break;
                            case GlobalModules.USERMANAGEMENT:
                                retRulesmodulesop.Add("/list_users");
                                retRulesmodulesop.Add("/add_user");
                                break;
                            case GlobalModules.DEPARTMENTMANAGEMENT:
                                retRulesmodulesop.Add("/list_departments");
                                retRulesmodulesop.Add("/add_department");
                                break;
                            case GlobalModules.BUILTINMANAGEMENT:
                                retRulesmodulesop.Add("/list_terminals");
                                retRulesmodulesop.Add("/add_terminal");
                                break;
                            // Three report routes are always added. Actual status needs Online
                            // mode, and vehicles needs Online mode plus EnableParkingControl. For
                            // example, Online with parking off gives four routes, and any other
                            // mode gives three.
                            case GlobalModules.REPORTING:
                                retRulesmodulesop.Add("/list_reports_access");
                                retRulesmodulesop.Add("/list_reports_permissions");
                                retRulesmodulesop.Add("/list_reports_registers");
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online)
                                {
                                    retRulesmodulesop.Add("/list_reports_actual_status");
                                    if (Config.EnableParkingControl)
                                    {
                                        retRulesmodulesop.Add("/list_reports_vehicles");
                                    }
                                }
                                break;
                            case GlobalModules.LICENSE:
                                retRulesmodulesop.Add("/license_pricing");
                                break;
                            case GlobalModules.OPERATORS:
                                retRulesmodulesop.Add("/list_operators");
                                break;
                            case GlobalModules.OPERATORTYPES:
                                retRulesmodulesop.Add("/list_operatortypes");
                                break;
                            case GlobalModules.CONFIG:
                                retRulesmodulesop.Add("/config");
                                break;
                            // Other GlobalModules members are recognised but add no route.
                            default:
                                break;
                        }
                    }
                    else if (Enum.IsDefined(typeof(ModulesAccess), itemMd.idModule))
                    {
                        // This branch is reached only for ids that are not defined in
                        // GlobalModules.
                        ModulesAccess md = (ModulesAccess)itemMd.idModule;
                        switch (md)
                        {
                            // ACCESSRULES, AREAS and COMPANIES are recognised but add no route.
                            case ModulesAccess.ACCESSRULES:
                                break;
                            case ModulesAccess.AREAS:
                                break;
                            case ModulesAccess.COMPANIES:
                                break;
                            case ModulesAccess.MONITORING:
                                retRulesmodulesop.Add("/monitoring");
                                break;
                            case ModulesAccess.GROUPACCESSRULES:
                                retRulesmodulesop.Add("/list_groups");
                                retRulesmodulesop.Add("/add_group");
                                break;
                            // The four parking modules (PARK, PARKINGCONTROL, PARKINGSPOT,
                            // VEHICLERULES) add routes only when the mode is Online and
                            // EnableParkingControl is set; otherwise the grant yields nothing.
                            case ModulesAccess.PARK:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online && Config.EnableParkingControl)
                                {
                                    retRulesmodulesop.Add("/list_vehicles");
                                    retRulesmodulesop.Add("/add_vehicle");
                                }
                                break;
                            case ModulesAccess.PARKINGCONTROL:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online && Config.EnableParkingControl)
                                {
                                    retRulesmodulesop.Add("/list_parkings");
                                    retRulesmodulesop.Add("/add_parking");
                                }
                                break;
                            case ModulesAccess.PARKINGSPOT:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online && Config.EnableParkingControl)
                                {
                                    retRulesmodulesop.Add("/list_parking_spots");
                                    retRulesmodulesop.Add("/add_parking_spot");
                                }
                                break;
                            case ModulesAccess.VEHICLERULES:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online && Config.EnableParkingControl)
                                {
                                    retRulesmodulesop.Add("/list_vehicle_rules");
                                    retRulesmodulesop.Add("/add_vehicle_rule");
                                }                                
                                break;
                            // EMAILRULES, CREDIT_TYPE, CREDIT_TYPE_USERS and OTHER_SOFTWARE depend
                            // only on Online mode, not on the parking setting.
                            case ModulesAccess.EMAILRULES:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online)
                                {
                                    retRulesmodulesop.Add("/list_email_rules");
                                    retRulesmodulesop.Add("/add_email_rule");
                                }
                                break;
                            // ACCESSRULE, AREA, COMPANY, SCHEDULE and the guest modules add their
                            // routes whatever the mode.
                            case ModulesAccess.ACCESSRULE:
                                retRulesmodulesop.Add("/list_access_rules");
                                retRulesmodulesop.Add("/add_access_rule");
                                break;
                            case ModulesAccess.AREA:
                                retRulesmodulesop.Add("/list_areas");
                                retRulesmodulesop.Add("/add_area");
                                break;
                            case ModulesAccess.COMPANY:
                                retRulesmodulesop.Add("/list_companies");
                                retRulesmodulesop.Add("/add_company");
                                break;
                            case ModulesAccess.CREDIT_TYPE:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online)
                                {
                                    retRulesmodulesop.Add("/list_credit_types");
                                    retRulesmodulesop.Add("/add_credit_type");
                                }
                                break;
                            case ModulesAccess.CREDIT_TYPE_USERS:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online)
                                {
                                    retRulesmodulesop.Add("/list_credit_type_users");
                                    retRulesmodulesop.Add("/add_credit_type_user");
                                    retRulesmodulesop.Add("/set_credit_type_user");
                                }                                
                                break;
                            case ModulesAccess.SCHEDULE:
                                retRulesmodulesop.Add("/list_schedules");
                                retRulesmodulesop.Add("/add_schedule");
                                break;
                            case ModulesAccess.GUESTMANAGEMENT:
                                retRulesmodulesop.Add("/list_visitor");
                                retRulesmodulesop.Add("/add_visitor");
                                break;
                            case ModulesAccess.GROUPGUESTS:
                                retRulesmodulesop.Add("/list_groups_visitors");
                                retRulesmodulesop.Add("/add_group_visitors");
                                break;
                            case ModulesAccess.OTHER_SOFTWARE:
                                if (Config.Mode == iDAccess.Device.OnlineMode.Online)
                                {
                                    retRulesmodulesop.Add("/list_integration");
                                    retRulesmodulesop.Add("/edit_integration");
                                    retRulesmodulesop.Add("/add_integration");
                                }
                                break;
                            case ModulesAccess.PRINTERS:
                                retRulesmodulesop.Add("/list_printers");
                                retRulesmodulesop.Add("/edit_printers");
                                retRulesmodulesop.Add("/add_printers");
                                break;
                            // FLOOR_PLAN adds four routes. Type 2 is seeded with only Read_Only on
                            // it, yet it still receives all four, because the permission level is
                            // not checked here.
                            case ModulesAccess.FLOOR_PLAN:
                                retRulesmodulesop.Add("/list_floorplan");
                                retRulesmodulesop.Add("/edit_floorplan");
                                retRulesmodulesop.Add("/add_floorplan");
                                retRulesmodulesop.Add("/show_floorplan");
                                break;
                            // RESET_DEVICE and any unlisted ModulesAccess member add no route.
                            case ModulesAccess.RESET_DEVICE:
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            // Order follows the authorized entries and then the case order within each, with
            // repeats kept. Callers needing a set must deduplicate.
            return retRulesmodulesop.ToArray();
        }
    }
}
