/*
 * Holds a scheduled rule that exports access log records to text files, and runs those rules. Work
 * is a timer callback. It picks enabled rules that are ticked for today, whose executionHour
 * (seconds since midnight) has passed and that have not yet run today. For each rule it calls
 * NewMethod once per linked device when the file name holds <e> or <sn>, and otherwise once for
 * all linked devices together. NewMethod reads the Logs rows above idLogLastExported, formats them
 * with lineFormat and writes a file. Work then saves the highest exported id and today's date, so
 * the next run starts after them.
 */
using System;
using System.Runtime.Serialization;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core;
using BrileDex.Core.Tools;
using System.IO;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// A row of the AutoExports table. The Column properties are persisted. The three device arrays
    /// are filled by LoadComplete, and devicesIdList is also read by SaveComplete.
    /// </summary>
    [Table()]
    public class AutoExports : DALobject, IDAL, IListResult<AutoExports>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column()]
        public bool flgEnable { get; set; }

        /// <summary>
        /// Set by Work to today's date with no time part. It is excluded from serialization, and
        /// dtLastExport2 gives it as culture-formatted text.
        /// </summary>
        [Column(), IgnoreDataMember()]
        public DateTime? dtLastExport { get; set; }

        /// <summary>
        /// Highest Logs id already exported. NewMethod only reads logs with a greater id, and null
        /// is treated as 0, so a new rule starts from the first log.
        /// </summary>
        [Column()]
        public long? idLogLastExported { get; set; }
              
        
        [Column()]
        public string directory { get; set; }
        
        [Column()]
        public string filenameFormat { get; set; }
        
        [Column()]
        public string fileExtension { get; set; }
        
        [Column()]
        public string lineFormat { get; set; }
                
        /// <summary>
        /// Written after each placeholder value rather than between fields: with separator ";",
        /// lineFormat "&lt;e&gt;&lt;dd&gt;" gives "Door;05;" followed by the log's full timestamp.
        /// </summary>
        [Column()]
        public string columnSeparator { get; set; }
        
        /// <summary>
        /// Only the value 1 appends to an existing file; any other value makes the StreamWriter
        /// overwrite it.
        /// </summary>
        [Column()]
        public int appendOrRewrite { get; set; }
        
        
        /// <summary>
        /// Seconds since midnight, not hours. Work compares it with the current second of the day,
        /// and executionHourStr shows 30600 as 08:30.
        /// </summary>
        [Column()]
        public int executionHour { get; set; }

        /// <summary>
        /// Day 1 is Sunday through day 7 Saturday, because Work adds 1 to DayOfWeek, which counts
        /// Sunday as 0.
        /// </summary>
        [Column()]
        public bool executionWeekDay1 { get; set; }
        [Column()]
        public bool executionWeekDay2 { get; set; }
        [Column()]
        public bool executionWeekDay3 { get; set; }       
        [Column()]
        public bool executionWeekDay4 { get; set; }
        [Column()]
        public bool executionWeekDay5 { get; set; }
        [Column()]
        public bool executionWeekDay6 { get; set; }
        [Column()]
        public bool executionWeekDay7 { get; set; }

        /// <summary>
        /// The id as text; empty when id is null, since a null long? formats as an empty string.
        /// </summary>
        public override string TAG
        {
            get
            {
                return id.ToString();
            }
        }

        /// <summary>
        /// Reads and writes dtLastExport as a short date in the culture named by Config.Language.
        /// With no export yet it shows today's date, and the setter throws when that culture cannot
        /// parse the text.
        /// </summary>
        public string dtLastExport2
        {
            get
            {
                return (dtLastExport ?? DateTime.Now).ToString("d", new System.Globalization.CultureInfo(Config.Language));
            }
            set
            {
                dtLastExport = DateTime.Parse(value, new System.Globalization.CultureInfo(Config.Language));
            }
        }

        /// <summary>
        /// Formats executionHour as hours and minutes of a TimeSpan; hh holds only the hours part,
        /// so values of a day or more wrap around.
        /// </summary>
        public string executionHourStr
        {
            get
            {
               return TimeSpan.FromSeconds(executionHour).ToString(@"hh\:mm");
            }
            set
            {
                
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public AutoExportDevices[] autoExportDevicesList { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Devices[] devicesList { get; set; }
              

        /// <summary>
        /// Device ids sent on save. SaveComplete passes them to AutoExportDevices.Set, and
        /// LoadComplete reads them back from the link table.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public long[] devicesIdList { get; set; }
        
        /// <summary>
        /// Throws a DALException for the first of the five text settings that is null or empty. The
        /// message joins the translated required-field text with that field's name, so only one
        /// missing field is reported per call.
        /// </summary>
        public void Validate(System.Data.Common.DbConnection db = null)
        {
            if (string.IsNullOrEmpty(this.directory))
            {
                throw new DALException(Localization.Translate("FieldMustBeFilled") + Localization.Translate("Directory"));
            }

            if (string.IsNullOrEmpty(this.filenameFormat))
            {
                throw new DALException(Localization.Translate("FieldMustBeFilled") + Localization.Translate("FilenameFormat"));
            }

            if (string.IsNullOrEmpty(this.fileExtension))
            {
                throw new DALException(Localization.Translate("FieldMustBeFilled") + Localization.Translate("FileExtension"));
            }

            if (string.IsNullOrEmpty(this.lineFormat))
            {
                throw new DALException(Localization.Translate("FieldMustBeFilled") + Localization.Translate("LineFormat"));
            }

            if (string.IsNullOrEmpty(this.columnSeparator))
            {
                throw new DALException(Localization.Translate("FieldMustBeFilled") + Localization.Translate("ColumnSeparator"));
            }
        }

        /// <summary>
        /// Fills the three device arrays with three queries on the AutoExportDevices link table for
        /// this rule's id. A rule without an id keeps its arrays as they were.
        /// </summary>
        public virtual void LoadComplete(int level = 0)
        {
            if (this.id.HasValue)
            {
                this.devicesIdList = DAL.ToArray<long>("SELECT idDevice FROM AutoExportDevices WHERE idAutoExport=" + this.id.ToString());
                this.devicesList = DAL.Array<Devices>("id in (select idDevice from AutoExportDevices where idAutoExport=" + this.id.ToString() + ")");
                this.autoExportDevicesList = DAL.Array<AutoExportDevices>("idAutoExport=" + this.id.ToString());
            }
        }

        /// <summary>
        /// Replaces this rule's device links with devicesIdList through AutoExportDevices.Set. It
        /// uses this.id, so the row must already have its id.
        /// </summary>
        public virtual void SaveComplete(bool isPathUpdate, long idOperator)
        {
            AutoExportDevices.Set(this.id, idOperator, this.devicesIdList);
        }

        /// <summary>
        /// On SQLite, deletes the device links of the given rule id; on other databases this method
        /// does nothing.
        /// </summary>
        public virtual void CanDelete(long id, long idOperator)
        {
            if (DAL.IsSQLite)
            {
                DAL.ExecuteNonQuery("DELETE FROM AutoExportDevices WHERE idAutoExport=" + id.ToString());
            }
        }

        /// <summary>
        /// Fills file-name placeholders from the device and the current clock; a null name or
        /// serial becomes empty. For serial 123 on day 5 of month 3,
        /// "&lt;sn&gt;_&lt;dd&gt;&lt;mm&gt;" gives "123_0503". Here &lt;hh&gt; uses the 12-hour
        /// clock (hh).
        /// </summary>
        private static string FormatFileName(string filenameFormat, string deviceName, string deviceSn)
        {
            return filenameFormat.Replace("<e>", deviceName ?? "")
                .Replace("<sn>", deviceSn ?? "")
                .Replace("<dd>", DateTime.Now.ToString("dd"))
                .Replace("<mm>", DateTime.Now.ToString("MM"))
                .Replace("<yy>", DateTime.Now.ToString("yy"))
                .Replace("<yyyy>", DateTime.Now.ToString("yyyy"))
                .Replace("<hh>", DateTime.Now.ToString("hh"))
                .Replace("<min>", DateTime.Now.ToString("mm"));
        }
        /// <summary>
        /// Any exception stops the remaining rules in this run and is only logged. A rule that
        /// failed was not saved, so it is still due and is retried on the next timer tick.
        /// </summary>
        internal static void Work(Object state)
        {
            try
            {
                LogFile.Info("");
                // DayOfWeek counts Sunday as 0, so adding 1 maps it to the executionWeekDay1..7
                // columns; on a Wednesday (3) the column is executionWeekDay4.
                int dayOfWeek = (int)DateTime.Now.DayOfWeek + 1;

                // Seconds since midnight, the same unit as executionHour; at 08:30:00 it is 30600.
                int currSeconds = (int)DateTime.Now.Subtract(DateTime.Now.Date).TotalSeconds;

                // A rule is due when it is enabled, today is ticked, its start second has passed
                // and its export date is null or before today. Work stamps today's date after a
                // run, which takes the rule out of this query until the next day.
                foreach (AutoExports autoExport in DAL.List<AutoExports>(" flgEnable = 1 " +
                    " and executionWeekDay" + dayOfWeek + " = 1 " +
                    " and executionHour < " + currSeconds +
                    " and (dtLastExport < '" + DateTime.Now.Date.ToString("yyyy-MM-dd") + "' " +
                    " or dtLastExport is null)"))
                {
                    long ultimoIdNaLoteProcessado = 0;
                    
                    // A rule that has never exported starts after id 0.
                    if (!autoExport.idLogLastExported.HasValue)
                    {
                        autoExport.idLogLastExported = 0;
                    }

                    string pasta = autoExport.directory;
                    // Adds the platform separator unless the folder already ends in a back or
                    // forward slash, so the file name can be appended directly.
                    if (!pasta.EndsWith("\\") && !pasta.EndsWith("/"))
                        pasta += Path.DirectorySeparatorChar;

                    string extensao = autoExport.fileExtension;
                    // The extension is accepted with or without its dot; "txt" becomes ".txt".
                    if (!extensao.StartsWith("."))
                        extensao = "." + extensao;

                    bool appendFile = autoExport.appendOrRewrite == 1;

                    // A name containing <e> or <sn> can only be filled for one device, so such
                    // rules write one file per linked device.
                    bool arquivoPorEquipamento = autoExport.filenameFormat.Contains("<e>") || autoExport.filenameFormat.Contains("<sn>");
                    if (arquivoPorEquipamento)
                    {
                        var autoExportDevicesList = DAL.List<AutoExportDevices>(" idAutoExport = " + autoExport.id.ToString());
                        foreach (AutoExportDevices autoExportDevices in autoExportDevicesList)
                        {
                            // Each linked device is loaded for its id, name and serial. Each call
                            // returns the larger of the running value and that file's last log id,
                            // so after the loop ultimoIdNaLoteProcessado holds the highest id
                            // across all devices.
                            Devices device = DAL.Load<Devices>(autoExportDevices.idDevice);
                            ultimoIdNaLoteProcessado = NewMethod(autoExport, ultimoIdNaLoteProcessado, pasta, extensao,
                                appendFile, arquivoPorEquipamento,
                                autoExportDevicesList, 
                                device.id.GetValueOrDefault().ToString(), device.name, device.serial);
                        }
                    }
                    else
                    {
                        // Without device placeholders in the name, one call writes the logs of all
                        // linked devices into a single file.
                        ultimoIdNaLoteProcessado = NewMethod(autoExport, ultimoIdNaLoteProcessado, pasta, extensao,
                            appendFile, arquivoPorEquipamento,
                            DAL.List<AutoExportDevices>(" idAutoExport = " + autoExport.id.ToString()),
                            "", "", "");
                    }
                    
                    // atualiza registros exportados
                    if (ultimoIdNaLoteProcessado > 0)
                    {
                        // The marker only moves forward; a run that wrote nothing keeps the
                        // previous value.
                        if (ultimoIdNaLoteProcessado > autoExport.idLogLastExported.Value)
                        {
                            autoExport.idLogLastExported = ultimoIdNaLoteProcessado;
                        }
                    }
                    // Stamped even when nothing was written, so the rule is not due again until
                    // the next day.
                    autoExport.dtLastExport = DateTime.Now.Date;

                    DAL.Save(autoExport);
                }

            }
            catch (Exception ex)
            {
                Logger.AddLog(ex.Message);
            }
        }

        /// <summary>
        /// Writes one export file and returns the larger of ultimoId and the id of the last log
        /// listed. It selects Logs above idLogLastExported, restricted to deviceId in per-device
        /// mode and otherwise to the linked devices. An empty device list adds no device filter.
        /// When an export date exists, it also requires a time after midnight of that date. No file
        /// is opened when nothing matches.
        /// </summary>
        private static long NewMethod(AutoExports autoExport, long ultimoId, 
            string pasta, string extensao,
            bool appendFile, bool arquivoPorEquipamento, 
            System.Collections.Generic.List<AutoExportDevices> autoExportDevicesList, 
            string deviceId,
            string deviceName,
            string deviceSerial)
        {

            string nomeArq =  "";
            if (arquivoPorEquipamento)
            {
                nomeArq = FormatFileName(autoExport.filenameFormat, deviceName, deviceSerial);
            }
            else
            {
                nomeArq = FormatFileName(autoExport.filenameFormat, "", "");
            }
            // Full path: folder ending in a separator, then the formatted name, then the dotted
            // extension.
            string arq = pasta + nomeArq + extensao;

            string query = "id > " + autoExport.idLogLastExported.GetValueOrDefault();

            if (arquivoPorEquipamento)
            {
                query += " and idDevice = " + deviceId;
            }
            else
            {
                string devices = "";
                foreach (var device in autoExportDevicesList)
                {
                    devices += device.idDevice + ",";
                }
                if (devices.Length > 0)
                {
                    // Drops the trailing comma; with devices 3 and 7 the clause becomes "idDevice
                    // in (3,7)".
                    devices = devices.Remove(devices.Length - 1);
                    query += " and idDevice in (" + devices + ")";
                }
            }
            if (autoExport.dtLastExport.HasValue)
            {
                query += " and time > '" + autoExport.dtLastExport.Value.ToString("yyyy-MM-dd") + "'";
            }

            var logsList = DAL.List<Logs>(query, "id", 0, 0);
            if (logsList.Count > 0)
            {
                // Decided once per file, so formats without user or device placeholders skip those
                // lookups entirely.
                bool addUserInfo = autoExport.lineFormat.Contains("<u>") || autoExport.lineFormat.Contains("<b>") || autoExport.lineFormat.Contains("<t>");
                bool addDeviceInfo = autoExport.lineFormat.Contains("<e>") || autoExport.lineFormat.Contains("<sn>");
                // Opened only when there are logs to write; appendFile true adds to an existing
                // file and false truncates it.
                using (StreamWriter sw = new StreamWriter(arq, appendFile))
                {
                    // Per-file caches, so each device or user that is found is loaded from the
                    // database at most once per file, however many logs name it.
                    var cacheDevices = new System.Collections.Generic.List<ObjDevice>();
                    var cacheUsers = new System.Collections.Generic.List<ObjUser>();
                    foreach (var log in logsList)
                    {
                        string line = autoExport.lineFormat;
                        // When the line names the device, each log's own device overwrites the
                        // deviceName and deviceSerial passed in. A device that cannot be loaded
                        // gives empty values.
                        if (addDeviceInfo)
                        {
                            var cacheDevice = cacheDevices.Find(x => x.id == log.idDevice);
                            if (cacheDevice != null)
                            {
                                deviceName = cacheDevice.name;
                                deviceSerial = cacheDevice.serial;
                            }
                            else
                            {
                                Devices device = DAL.Load<Devices>(log.idDevice);
                                if (device != null)
                                {
                                    cacheDevices.Add(new ObjDevice { id = device.id.Value, name = device.name, serial = device.serial });

                                    deviceName = device.name;
                                    deviceSerial = device.serial;
                                }
                                else
                                {
                                    deviceName = "";
                                    deviceSerial = "";
                                }
                            }
                            
                        }
                        
                        // A placeholder that is absent leaves the line unchanged. Each one present
                        // becomes its value followed by columnSeparator, with date parts taken
                        // from the log's time and <hh> on the 24-hour clock.
                        line = line.Replace("<e>", deviceName + autoExport.columnSeparator);
                        line = line.Replace("<sn>", deviceSerial + autoExport.columnSeparator);
                        line = line.Replace("<dd>", log.time.ToString("dd") + autoExport.columnSeparator);
                        line = line.Replace("<mm>", log.time.ToString("MM") + autoExport.columnSeparator);
                        line = line.Replace("<yy>", log.time.ToString("yy") + autoExport.columnSeparator);
                        line = line.Replace("<yyyy>", log.time.ToString("yyyy") + autoExport.columnSeparator);
                        line = line.Replace("<hh>", log.time.ToString("HH") + autoExport.columnSeparator);
                        line = line.Replace("<min>", log.time.ToString("mm") + autoExport.columnSeparator);
                        // <u> is the raw idUser, <b> the user name and <t> the registration; a
                        // user that cannot be loaded leaves name and registration empty.
                        if (addUserInfo)
                        {
                            string userName = "";
                            string userRegistration = "";

                            var cacheUser = cacheUsers.Find(x => x.id == log.idUser);
                            if (cacheUser != null)
                            {
                                userName = cacheUser.name;
                                userRegistration = cacheUser.matricula;
                            }
                            else
                            {
                                Users user = DAL.Load<Users>(log.idUser);
                                if (user != null)
                                {
                                    cacheUsers.Add(new ObjUser { id = user.id.Value, name = user.name, matricula = user.registration });

                                    userName = user.name;
                                    userRegistration = user.registration;
                                }
                                else
                                {
                                    userName = "";
                                    userRegistration = "";
                                }

                            }

                            line = line.Replace("<u>", log.idUser.ToString() + autoExport.columnSeparator);
                            line = line.Replace("<b>", userName + autoExport.columnSeparator);
                            line = line.Replace("<t>", userRegistration + autoExport.columnSeparator);
                        }
                        // Every line ends with the full log timestamp: with separator ";", format
                        // "<u>" for user 12 writes "12;" followed by the timestamp.
                        line += log.time.ToString("yyyy-MM-dd HH:mm:ss");
                        sw.WriteLine(line);
                    }

                    // The last log in the list supplies the new high-water mark, but only if it is
                    // above ultimoId.
                    var lastLog = logsList[logsList.Count - 1];
                    if (ultimoId < lastLog.id && lastLog.id != null)
                        ultimoId = lastLog.id.Value;
                }
            }

            return ultimoId;
        }
        
        public AutoExports[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            if (!string.IsNullOrEmpty(value))
                where += " id = @value1";

            return DAL.Array<AutoExports>(where, order, limit, offset, value);
        }
    }
}
