/*
 * Stores a vehicle with its plate, brand, model, colour and owner, which is a user or a company
 * group, plus one external tag kept as a row in the Cards table. Validate checks the required
 * fields and that the plate and tag are unique. SaveComplete writes or clears that tag card and
 * copies the owner ids onto any VehicleLocation row. LoadComplete reads the tag, user and company
 * back, and CanDelete removes the cards. CanAccess and CanLeave decide entry and exit at a parking
 * device from VehicleLocation rows and time-bound access rules, and Search builds the paged list
 * joined with cards.
 */
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class Vehicles : DALobject, IDAL, IListResult<Vehicles>
    {
        
        /// <summary>
        /// Not columns: LoadComplete fills these from idUser and idGroup, and each stays null when
        /// no matching row exists.
        /// </summary>
        public Users user { get; set; }
        public Groups company { get; set; }



        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        
        [Column]
        public long? idUser { get; set; }
        
        [Column]
        public long? idGroup { get; set; }
        
        [Column]
        public string plate { get; set; }
        
        [Column]
        public string brand { get; set; }
        
        [Column]
        public string model { get; set; }
        
        [Column]
        public string color { get; set; }

        /// <summary>
        /// Not columns: they mirror number and numberStr of the vehicle's card, with tag holding
        /// the numeric value as text, and SaveComplete writes them back to that card.
        /// </summary>
        public string tag { get; set; }
        public string tagStr { get; set; }

        public override string TAG { get { return "Vehicles"; } }

        /// <summary>
        /// Deletes the cards linked to the vehicle before it is removed.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            // idOperator is not used here; each card with an id is deleted one by one, and cards
            // with a null id are skipped.
            iDSecure.db.Cards[] card = iDSecure.db.Cards.GetVehicle(id);
            if (card != null && card.Length > 0)
            {
                for (int i = 0; i < card.Length; i++)
                {
                    if (card[i].id != null)
                        DAL.Delete<Cards>(Convert.ToInt64(card[i].id));
                }
            }
        }

        /// <summary>
        /// Completes vehicle information using a look up
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            // Only the first card returned is read; when its number is 0 or numberStr is null, tag
            // is cleared while tagStr keeps whatever it held before.
            iDSecure.db.Cards[] card = iDSecure.db.Cards.GetVehicle(id);
            if (card != null && card.Length > 0)
            {
                if (card[0].number == 0 || card[0].numberStr == null)
                {
                    this.tag = string.Empty;
                }
                else
                {
                    tag = card[0].number.ToString();
                    tagStr = card[0].numberStr.ToString();
                }
            }

            // A null id or one below zero skips the lookup; SingleOrDefault leaves the property
            // null when no row matches and throws when more than one does.
            if (this.idUser != null && this.idUser > -1)
                this.user = DAL.List<Users>("id = " + this.idUser).SingleOrDefault();
            
            if (this.idGroup != null && this.idGroup > -1)
                this.company = DAL.List<Groups>("id = " + this.idGroup).SingleOrDefault();
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            // An existing card is reused so its id is kept and the save updates it;
            // SingleOrDefault throws if the vehicle already has more than one card.
            var card = DAL.List<Cards>("idVehicle = " + this.id).SingleOrDefault();
            if (card == null)
                card = new Cards();

            // The card is bound to the vehicle alone and typed as an external tag, so it never
            // counts as a user's card.
            card.idUser = null;
            card.idVehicle = this.id;
            card.idType = (int)Cards.Type.ExternalTag;

            // An empty tag leaves number at 0, which later sends control to the branch that
            // deletes the vehicle's cards.
            if (string.IsNullOrEmpty(tag))
            {
                card.number = 0;
            }
            else
            {
                try
                {
                    // For example, tag "12345" becomes number 12345, while "12A" makes
                    // Convert.ToInt64 throw, and that is rethrown as a DALException with the
                    // translated message.
                    card.numberStr = this.tagStr;  // Extended or large tag will be saved as string should be long
                    card.number = Convert.ToInt64(this.tag);  // can be long too 
                }
                catch (Exception ex)
                {
                    throw new DALException(Localization.Translate("ErrorTagMustBeAnIntenger"));
                }
            }

            var cards = new [] { card };
            //Save card
            cards[0] = card;
            // A non-zero number is saved through SetForVehicle as a one-card array; a zero number,
            // from an empty tag or the text "0", deletes every card of the vehicle.
            if (card.number != 0)
                Cards.SetForVehicle(this.id, idOperator, cards);
            // if tag = 0 better to clear all cards from vehicle
            else
                iDSecure.db.DAL.ExecuteNonQuery("DELETE FROM Cards where idVehicle =" + this.id); 

                //Verify if already have a position, and update position
                var vl = DAL.LoadWhere<VehicleLocation>("idVehicle = " + id);
            // Only an existing location row is changed, so it carries the vehicle's current user
            // and group.
            if (vl != null)
            {
                vl.idUser = idUser;
                vl.idGroup = idGroup;
                DAL.Save(vl, idOperator);
            }
        }

        /// <summary>
        /// Verify if vehicle data is valid.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            // The checks run in order colour, plate, model, brand, so the first empty field
            // decides the message.
            if (string.IsNullOrEmpty(this.color))
                throw new Exception(Localization.Translate("ColorCannotBeNull"));

            if (string.IsNullOrEmpty(plate))
                throw new Exception(Localization.Translate("PlateCannotBeNull"));

            if (string.IsNullOrEmpty(model))
                throw new Exception(Localization.Translate("ModelCannotBeNull"));

            if (string.IsNullOrEmpty(brand))
                throw new Exception(Localization.Translate("BrandCannotBeNull"));

            // At least one owner is required: a group alone, a user alone or both pass.
            if (idGroup == null)
                if (idUser == null)
                    throw new Exception(Localization.Translate("SelectUserOrCompany"));

            //Verify if already have this plate.
            List<Vehicles> vehiclesOrCompaniesCheck = DAL.List<Vehicles>((id != null ? string.Format("id<>'{0}' and plate=@value1", id) : "plate=@value1"), null, 0, 0, plate);
            // When editing, the vehicle's own id is excluded, so any other row with the same plate
            // rejects the save.
            if (vehiclesOrCompaniesCheck.Count > 0)
                throw new Exception(Localization.Translate("VehicleSamePlate"));

            // Only the literal "0" skips the tag check; a null or empty tag still runs the queries
            // below.
            if (tag != "0") // Ignore if no tag
            {
                //Verify if already have this tag.
                List<Cards> cardsOrCompaniesCheck;
                // When editing, cards of this vehicle are excluded so its own tag does not count
                // as a clash; the match is on the number column.
                if (id != null)
                    cardsOrCompaniesCheck = DAL.List<Cards>("idvehicle<>@value1 and number=@value2", null, 0, 0, id, tag);
                else
                    cardsOrCompaniesCheck = DAL.List<Cards>("number=@value1", null, 0, 0, tag);

                if (cardsOrCompaniesCheck.Count > 0)
                {
                    var msg = "";
                    // The clashing cards are split into those owned by vehicles and those owned by
                    // users, with the ids deduplicated before the lookups.
                    var idsVeiculosCard = cardsOrCompaniesCheck.FindAll(x => x.idVehicle != null).Select(x => x.idVehicle.Value).Distinct().ToList();
                    var idsUserCard = cardsOrCompaniesCheck.FindAll(x => x.idUser != null).Select(x => x.idUser.Value).Distinct().ToList();
                    if (idsVeiculosCard.Count > 0)
                    {
                        var vehicles = DAL.List<Vehicles>("id in (" + string.Join(",", idsVeiculosCard) + ")");
                        // Fewer rows than ids means a card points to a vehicle id that has no row;
                        // this is only logged and validation still fails below.
                        if (idsVeiculosCard.Count != vehicles.Count)
                            LogFile.Error(new Exception("Parece que existe cartões que estão associados a veículos que não estão no banco: tag: " + tag), "");
                        if (vehicles.Count > 0)
                            msg = "Carro com o mesmo TAG: " + string.Join(" | ", vehicles.Select(x => x.plate + " - " + x.brand + " - " + x.model + " - " + x.color)) + " ";
                    }
                    if (idsUserCard.Count > 0)
                    {
                        var users = DAL.List<Users>("id in (" + string.Join(",", idsUserCard) + ")");
                        if (idsUserCard.Count != users.Count)
                            LogFile.Error(new Exception("Parece que existe cartões que estão associados a pessoas que não estão no banco: cartão: " + tag), "");
                        // This assignment replaces any vehicle text, so when both kinds clash only
                        // the people are listed.
                        if (users.Count > 0)
                            msg = "Pessoa com o mesmo TAG: " + string.Join(" | ", users.Select(x => x.name)) + ". ";
                    }
                    // Thrown whenever any clashing card was found, even when the message lists no
                    // owner.
                    throw new DALException("Já existe essa tag no sistema. " + msg);
                }
            }
        }

        /// <summary>
        /// Returns true when the vehicle, or its company group, has a rule valid now for this
        /// parking and device; nRegra receives that rule's id, info the reason for a refusal, and
        /// the out value the milliseconds taken by the last rule query.
        /// </summary>
        internal bool CanAccess(long deviceID, long parkingTo, ref long nRegra, ref string info, out int selectVehicleAccessRulesTime)
        {
            selectVehicleAccessRulesTime = 0;
            var vehicle = this;
            var parking = DAL.Load<Parkings>(parkingTo);
            // For a parking with isAde set, a vehicle that already has a location row there is
            // refused before any rule is read.
            if (parking.isAde)
            {
                var earlyIn = DAL.Exist<VehicleLocation>("SELECT vl.id FROM vehiclelocation vl WHERE vl.idParking = " + parkingTo + " AND vl.idVehicle = " + vehicle.id);
                if (earlyIn)
                {
                    Logger.AddLog($"DEVID {deviceID} VEHICLE PLATE {plate} já está no estacionamento " + parkingTo);
                    info = "Veículo já está no estacionamento.";
                    return false;
                }
            }

            // Shared by both rule queries: limits rules to the target parking and to schedules
            // that Scheduls.WhereNow accepts at this moment.
            var timeCondition = " AND p.idParking=" + parkingTo + " AND " + Scheduls.WhereNow;

            // Selects rules of type 2 that are linked directly to this vehicle.
            var selectVehicleAccessRulesSql = "SELECT distinct p.idAccessRule \r\n" +
            "FROM VehicleAccessRules var\r\n" +
            "INNER JOIN Vehicles v ON v.id = var.idVehicle\r\n" +
            "INNER JOIN ParkingAccessRules p ON p.idAccessRule = var.idAccessRule\r\n" +
            "INNER JOIN SchedulAccessRules ha ON ha.idAccessRule = var.idAccessRule\r\n" +
            "INNER JOIN Scheduls h ON h.id=ha.idSchedul\r\n" +
            "INNER JOIN AccessRules ar ON ar.id = var.idAccessRule\r\n" +
            $"WHERE ar.idType = 2 AND v.id=" + vehicle.id + timeCondition;

            // Only the rule query is timed, not the device checks that follow.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var ids = DAL.ToList<long>(selectVehicleAccessRulesSql);
            sw.Stop();
            selectVehicleAccessRulesTime = (int)sw.ElapsedMilliseconds;

            // The first rule wins if it has no devices, which means it applies to every device, or
            // if it lists deviceID; for example, with rule 5 on devices 3 and 4 and rule 7 on
            // none, device 9 gets nRegra 7.
            foreach (var idAccessRule in ids)
            {
                var accessDevices = DAL.ToList<long>("select idDevice from DeviceAccessRules where idAccessRule = " + idAccessRule);
                if (accessDevices.Count == 0)
                {
                    nRegra = idAccessRule;
                    break;
                }
                else if (accessDevices.Contains(deviceID))
                {
                    nRegra = idAccessRule;
                    break;
                }
            }

            // nRegra is only written on a match, so the caller must pass zero or less for the
            // result to reflect this call.
            if (nRegra > 0)
            {
                Logger.AddLog($"DEVID {deviceID} VEHICLE PLATE {plate} liberado para estacionamento " + parkingTo + " por grupo pela regra " + nRegra);
                return true;
            }

            // With no direct rule, rules of the vehicle's group are tried, but only when the group
            // is of the Empresas type; the timing value is overwritten by this query.
            if (vehicle.idGroup != null)
            {
                selectVehicleAccessRulesSql = "SELECT distinct p.idAccessRule \r\n" +
                "FROM GroupAccessRules g\r\n" +
                "INNER JOIN ParkingAccessRules p ON p.idAccessRule = g.idAccessRule\r\n" +
                "INNER JOIN SchedulAccessRules ha ON ha.idAccessRule = g.idAccessRule\r\n" +
                "INNER JOIN Scheduls h ON h.id=ha.idSchedul\r\n" +
                "INNER JOIN AccessRules ar ON ar.id = g.idAccessRule\r\n" +
                "INNER JOIN Groups gr ON gr.id = g.idGroup\r\n" +
                $"WHERE ar.idType = 2 AND gr.idType = {(int)GroupType.Empresas} AND g.idGroup=" + vehicle.idGroup + timeCondition;

                sw = System.Diagnostics.Stopwatch.StartNew();
                ids =  DAL.ToList<long>(selectVehicleAccessRulesSql);
                sw.Stop();
                selectVehicleAccessRulesTime = (int)sw.ElapsedMilliseconds;

                foreach (var idAccessRule in ids)
                {
                    var accessDevices = DAL.ToList<long>("select idDevice from DeviceAccessRules where idAccessRule = " + idAccessRule);
                    if (accessDevices.Count == 0)
                    {
                        nRegra = idAccessRule;
                        break;
                    }
                    else if (accessDevices.Contains(deviceID))
                    {
                        nRegra = idAccessRule;
                        break;
                    }
                }
            }

            if (nRegra > 0)
            {
                Logger.AddLog($"DEVID {deviceID} VEHICLE PLATE {plate} liberado para estacionamento " + parkingTo + " por grupo pela regra " + nRegra);
                return true;
            }

            // Reached when neither the vehicle nor its group matched a rule.
            Logger.AddLog($"DEVID {deviceID} VEHICLE PLATE {plate} NÃO AUTORIZADO");
            info = "Veículo não autorizado";

            return false;
        }

        /// <summary>
        /// For a parking with isAds set, exit is allowed only if the vehicle has a location row
        /// there; any other parking always returns true and leaves info unchanged.
        /// </summary>
        internal bool CanLeave(long deviceID, long parkingTo, ref string info)
        {
            var vehicle = this;
            var parking = DAL.Load<Parkings>(parkingTo);
            if (parking.isAds)
            {
                bool ok = DAL.Exist<VehicleLocation>("SELECT vl.id FROM vehiclelocation vl WHERE vl.idParking = " + parkingTo + " AND vl.idVehicle = " + vehicle.id);
                if (ok)
                {
                    Logger.AddLog($"DEVID {deviceID} VEHICLE PLATE {plate} CAN LEAVE");
                    info = "Veículo liberado para saída.";
                }
                else
                {
                    Logger.AddLog($"DEVID {deviceID} VEHICLE PLATE {plate} IS ALREADY OUT OF THE PARKING SPOT");
                    info = "Veículo não estava no estacionamento.";
                }
                return ok;
            }

            return true;
        }

        /// <summary>
        /// The inner join lists only vehicles that have a card, and the outer select lets the
        /// filter and order use the tag and tagStr columns.
        /// </summary>
        Vehicles[] IListResult<Vehicles>.Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator)
        {
            string paramSearch = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["paramSearch"];

            var sql = "SELECT * FROM (Select v.id id, v.idUser idUser, v.idGroup idGroup, v.plate plate,v.brand brand,v.model model,v.color color, c.number, c.numberStr, c.number tag, c.numberStr tagStr from Vehicles v inner join Cards c on v.id=c.idVehicle) v";
            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + where;

            // value goes to DAL.Select along with the paging limits; where is then rewritten into
            // a count of the filtered rows, while searchTotal counts all vehicle and card pairs.
            var dt = DAL.Select(limit, offset, sql + (string.IsNullOrEmpty(order) ? "" : " ORDER BY " + order), value);
            where = "SELECT COUNT(*) FROM (" + sql + ") e";
            searchTotal = "SELECT COUNT(*) FROM Vehicles v inner join Cards c on v.id=c.idVehicle";

            var vehicleList = new List<Vehicles>();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var vehicle = new Vehicles();
                vehicle.id = (Util.GetLong(dt.Rows[i]["id"], 0));

                vehicle.idUser = (Util.GetLong(dt.Rows[i]["idUser"], 0));
                vehicle.idGroup = (Util.GetLong(dt.Rows[i]["idGroup"], 0));

                vehicle.plate = Util.GetString(dt.Rows[i]["plate"], null);
                vehicle.brand = Util.GetString(dt.Rows[i]["brand"], null);

                vehicle.model = Util.GetString(dt.Rows[i]["model"], null);
                vehicle.color = Util.GetString(dt.Rows[i]["color"], null);

                // tag and tagStr come from the card's number and numberStr, in the same form
                // LoadComplete uses.
                vehicle.tag = Util.GetString(dt.Rows[i]["number"], null);
                vehicle.tagStr = Util.GetString(dt.Rows[i]["numberStr"], null);

                vehicleList.Add(vehicle);
            }

            return vehicleList.ToArray();
        }

    }
}
