/*
 * Runs a background loop that converts stored templates into device templates. Each time
 * SyncTask.WaitOne returns true, it selects Templates rows that have a templatePC value but a
 * blank templateDevice, converts each one, writes the result back, and queues a pending Users
 * update in Syncs. Templates.Migrate21 chooses the conversion path: either re-encode the stored
 * ID3 template down to one fingerprint, or extract and merge templates from three stored DIGITAL
 * photos. Each pass is wrapped so that errors are logged as warnings, and the loop sleeps 60
 * seconds before waiting again.
 */
using System;
using BrileDex.iDSecure.db;
using System.Collections.Generic;
using BrileDex.iDAccess;
using Templates = BrileDex.iDSecure.db.Templates;
using Innovatrics.IEngine;
using System.Diagnostics;
using System.Threading;


namespace BrileDex.iDSecure
{
    public class Contingencia
    {
        public static void Migrate(Object state)
        {
            // The state is cast with `as`, so a state that is not an EventTask reaches WaitOne as
            // null.
            while (SyncTask.WaitOne(state as EventTask))
            {
                try
                {
                    BrileDex.Core.Tools.LogFile.Info("");
                    // If AllocTerminal fails, `continue` skips the rest of the pass, including the
                    // 60-second sleep, and goes straight back to WaitOne.
                    if (Templates.Migrate21)
                    {
                        IDKit.GetInstance().ICSTemplateVersion = 21;
                    }
                    else if (!BrileDex.Core.ACFW.AllocTerminal())
                        continue;

                    List<Templates> tpls;
                    // A row is selected when templatePC is neither null nor empty and
                    // templateDevice is null or only blanks. The "_before" filter further limits
                    // rows to users with Contingency=1 or PIS>0.
                    string templatePCNull = "(NOT (templatePC IS NULL OR templatePC=''))";
                    string templateNull = templatePCNull +
                                " AND (templateDevice IS NULL OR trim(templateDevice)='')";
                    string templateNull_before = templateNull +
                                " AND idUser IN (SELECT id FROM Users WHERE Contingency=1 OR PIS>0)";

                    if (DAL.IsMsSql)
                    {
                        // On MS SQL the columns are cast to varchar before they are compared, and
                        // trim is written as rtrim(ltrim()).
                        templatePCNull = "(NOT (templatePC IS NULL OR cast(templatePC as varchar(max))=''))";
                        templateNull = templatePCNull +
                                " AND (templateDevice IS NULL OR rtrim(ltrim(cast(templateDevice as varchar(100))))='')";
                        templateNull_before = templateNull +
                                " AND idUser IN (SELECT id FROM Users WHERE Contingency=1 OR PIS>0)";
                    }

                    // In BEFORE_DECISION mode, only templates of contingency or PIS users are
                    // migrated.
                    if (Tools.Config.Mode == BrileDex.iDAccess.Device.OnlineMode.BEFORE_DECISION)
                    {
                        tpls = DAL.List<Templates>(templateNull_before, "id DESC", 0, 0);
                    }
                    else
                    {
                        tpls = DAL.List<Templates>(templateNull, "id DESC", 0, 0);
                    }

                    if (tpls.Count > 0)
                    {
                        Tools.Logger.AddLogDetail("Iniciando migração de templates: " + tpls.Count);
                        for (int i = 0; i < tpls.Count; i++)
                        {
                            // A Users sync entry with idDevice 0 is queued only when the
                            // conversion wrote a templateDevice.
                            if (TemplateConvert(tpls[i]))
                            {
                                Syncs.Save(new Syncs()
                                {
                                    idDevice = 0L,
                                    objTable = "Users",
                                    idTable = tpls[i].idUser,
                                    Status = SyncStatus.PendingUpdate,
                                    dateChange = DateTime.Now
                                });
                            }
                        }

                        Tools.Logger.AddLogDetail("Fim da migração de templates");
                    }
                    else
                    {
                        Tools.Logger.AddLogDetail("Não há template a migrar!");
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass, so the remaining rows are skipped. Those
                    // rows still match the filter and are picked up again on a later pass.
                    Tools.Logger.AddLog(ex, EventLogEntryType.Warning, false);
                }
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Returns true after templateDevice is saved. Returns false when a photo is missing or an
        /// exception is caught and logged.
        /// </summary>
        private static bool TemplateConvert(Templates tpl)
        {
            try
            {
                System.Diagnostics.Stopwatch t1 = new Stopwatch();
                t1.Start();

                if (Templates.Migrate21)
                {
                    IDKit kit = IDKit.GetInstance(); //inicializa o iengine 21
                    User user = new User();

                    var buffer = Convert.FromBase64String(tpl.templatePC);
                    user.ImportTemplate(buffer, TemplateFormat.ID3);

                    // Keeps one fingerprint by repeatedly dropping the lower-quality one of the
                    // first two, and dropping index 1 on a tie. For example, qualities [40,70,55]
                    // become [70,55] and then [70].
                    while (user.Fingerprints.Count > 1)
                    {
                        if (user.Fingerprints[0].Quality < user.Fingerprints[1].Quality)
                        {
                            user.RemoveAt(0);
                        }
                        else
                        {
                            user.RemoveAt(1);
                        }
                    }
                    tpl.templateDevice = Convert.ToBase64String(user.ExportTemplate(TemplateFormat.ID3));
                    // The id is concatenated into the SQL, while the template text is passed as
                    // @value1.
                    DAL.ExecuteNonQuery("UPDATE Templates SET templateDevice=@value1 WHERE id=" + tpl.id, tpl.templateDevice);
                    // Logs the elapsed milliseconds since the start of the method, formatted with
                    // group separators.
                    Tools.Logger.AddLogDetail(string.Format("Template {0} convertido {1}", tpl.id, t1.ElapsedMilliseconds.ToString("N0")));
                    return true;
                }

                using (var foto1 = Tools.Fotos.Load(tpl.id.Value, Tools.Fotos.FotoTipo.DIGITAL, 1))
                using (var foto2 = Tools.Fotos.Load(tpl.id.Value, Tools.Fotos.FotoTipo.DIGITAL, 2))
                using (var foto3 = Tools.Fotos.Load(tpl.id.Value, Tools.Fotos.FotoTipo.DIGITAL, 3))
                {
                    // All three photos are required. If any is null, the method returns false
                    // without writing, so the row is tried again on every pass.
                    if (foto1 != null && foto2 != null && foto3 != null)
                    {
                        var t1_iengine21 = BrileDex.Core.ACFW.Extract(foto1);
                        var t2_iengine21 = BrileDex.Core.ACFW.Extract(foto2);
                        var t3_iengine21 = BrileDex.Core.ACFW.Extract(foto3);

                        // The three extracted templates are merged, and only the merged template
                        // string is stored.
                        tpl.templateDevice = BrileDex.Core.ACFW.MergeTemplate(new DigitalImage()
                        {
                            template1 = t1_iengine21.template,
                            template2 = t2_iengine21.template,
                            template3 = t3_iengine21.template
                        }).template;
                        DAL.ExecuteNonQuery("UPDATE Templates SET templateDevice=@value1 WHERE id=" + tpl.id, tpl.templateDevice);
                        Tools.Logger.AddLogDetail(string.Format("Template {0} convertido {1}", tpl.id, t1.ElapsedMilliseconds.ToString("N0")));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The caught exception is wrapped in a new one whose message carries the template
                // id.
                Tools.Logger.AddLog(new Exception(string.Format("Erro ao converter template {0}", tpl.id), ex), EventLogEntryType.Warning, false);
            }
            return false;
        }
    }
}
