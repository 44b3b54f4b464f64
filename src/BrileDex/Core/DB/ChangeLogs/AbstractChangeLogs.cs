/*
 * Holds the display settings for one table's change log: a TableSpecifics object plus shared
 * code-to-label dictionaries that subclasses plug into its value translator. Field initializers
 * build the dictionaries and an empty TableSpecifics before the constructor body runs. Each
 * subclass constructor therefore starts with mustShowColumns pointing at basicColumns, and then
 * replaces that list, extends it or leaves it alone.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class AbstractChangeLogs
    {
        /// <summary>
        /// This is the base must-show list. A subclass that calls AddRange on mustShowColumns
        /// appends to this same list, so adding id and idUser gives id, name, id, idUser.
        /// </summary>
        protected List<String> basicColumns = new List<string>() { "id", "name" };
        protected TableSpecifics specifics = new TableSpecifics();

        /// <summary>
        /// Keys are codes in string form, so event 7 must be looked up as "7". Codes with no entry,
        /// such as 9 or 10, get no label. A repeated key in any of these initializers throws when
        /// the object is built.
        /// </summary>
        protected Dictionary<string, string> eventType = new Dictionary<string, string> {
            {"0", Core.Resources.Localization.Translate("none")},
            {"1", Core.Resources.Localization.Translate("DeviceInvalid")},
            {"2", Core.Resources.Localization.Translate("parameter_invalid")},
            {"3", Core.Resources.Localization.Translate("NotIdentified")},
            {"4", Core.Resources.Localization.Translate("IdentifyPending")},
            {"5", Core.Resources.Localization.Translate("identifyTimeOut")},
            {"6", Core.Resources.Localization.Translate("AccessDenied")},
            {"7", Core.Resources.Localization.Translate("AccessAuthorized")},
            {"8", Core.Resources.Localization.Translate("AccessPending")},
            {"13", Core.Resources.Localization.Translate("GiveUp")},
            {"11", Core.Resources.Localization.Translate("Buttonhole")},
            {"12", Core.Resources.Localization.Translate("InterfaceWeb")},
        };

        protected Dictionary<string, string> causeType = new Dictionary<string, string> {
            {"1", Core.Resources.Localization.Translate("zone1")},
            {"2", Core.Resources.Localization.Translate("zone2")},
            {"3", Core.Resources.Localization.Translate("zone3")},
            {"4", Core.Resources.Localization.Translate("zone4")},
            {"5", Core.Resources.Localization.Translate("zone5")},
            {"6", Core.Resources.Localization.Translate("openDoor")},
            {"7", Core.Resources.Localization.Translate("breakIn")},
            {"8", Core.Resources.Localization.Translate("panicFinger")},
            {"9", Core.Resources.Localization.Translate("tamper")},
        };

        protected Dictionary<string, string> userTypeColumn = new Dictionary<string, string> {
            {"0", Core.Resources.Localization.Translate("Pessoa")},
            {"1", Core.Resources.Localization.Translate("Visitante")},
        };

        /// <summary>
        /// Subclasses place this one instance under many column keys, so any change to it shows in
        /// every one of those columns.
        /// </summary>
        protected Dictionary<string, string> boolColumn = new Dictionary<string, string> {
            {"0", Core.Resources.Localization.Translate("No")},
            {"1", Core.Resources.Localization.Translate("Yes")},
        };

        public AbstractChangeLogs()
        {
            // The list itself is assigned, not a copy, which is why AddRange in a subclass grows
            // basicColumns.
            specifics.mustShowColumns = basicColumns;
        }

        public TableSpecifics GetSpecifics()
        {
            // Returns the live instance, so callers see any later changes to it.
            return specifics;
        }
    }
}
