/*
 * Turns buffered access logs into outgoing e-mails and sends scheduled alarm digests. Both entry
 * points take an object state argument, matching a timer callback. ProcessEmails drains
 * LogsStorage, creates one EmailAccess record per matching ruleType 0 rule, claims pending records
 * by moving integrated from 0 to 1, sends them through EmailSender, marks them 2 or 3, and then
 * purges old records. ProcessAlarmEmails walks the ruleType 1 rules and sends each rule the alarms
 * newer than the last one it recorded, once per day at the rule's hour and minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System.Net.Mail;
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using System.Data;
using BrileDex.Core.Resources;
using static BrileDex.iDSecure.db.Templates;

namespace BrileDex.iDSecure.Access.Task.Email
{
    public class EmailProcessor
    {
        /// <summary>
        /// Held only around the loop that claims pending EmailAccess rows.
        /// </summary>
        public static object lockObject = new object();

        public static void ProcessEmails(object state)
        {
            try
            {
                if (string.IsNullOrEmpty(Config.SmtpServer))
                {
                    Logger.AddLog("O server SMTP não está configurado. Não é possível enviar emails.");
                    LogsStorage.Instance.GetLogs();   // descarta os acessos guardados: sem SMTP nenhum e-mail sai
                    return;
                }

                List<EmailRules> emailRules = DAL.List<EmailRules>("ruleType = 0");
                // GetLogs empties the shared buffer, so each buffered log is matched against the
                // rules in exactly one run.
                List<Logs> logs = LogsStorage.Instance.GetLogs();

                List<EmailAccess> emailAccess = new List<EmailAccess>();
                foreach (Logs log in logs)
                {
                    // SingleOrDefault yields null when the log has no matching user. The blacklist
                    // branch below checks for that.
                    Users user = DAL.List<Users>("id = " + log.idUser).SingleOrDefault();

                    List<EmailRules> currentEmailRules = new List<EmailRules>();

                    // One log can match several categories. For example, a denied log with cause 8
                    // picks up both the sendDenied rules and the sendAlarm rules. Causes 6 and 7
                    // are tested independently, while 8, 10 and the user-blacklist test form an
                    // else-if chain in which the first match wins.
                    if (log.EventType == EventTypes.NotIdentify)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendNotIdentified).ToList());
                    if (log.EventType == EventTypes.Access_Denied)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendDenied));
                    if (log.EventType == EventTypes.Access_Granted)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendAllowed));

                    if (log.idCause == 6 /* abertura de porta */)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendAlarm));
                    if (log.idCause == 7 /* arrombamento */)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendAlarm));
                    if (log.idCause == 8 /* pânico */
                        && (log.EventType == EventTypes.Access_Granted || log.EventType == EventTypes.Access_Denied))
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendAlarm));
                    else if (log.idCause == 10 /* lista negra */
                        && log.EventType == EventTypes.Access_Denied)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendAlarm));

                    else if (user != null && user.blackList
                        && log.EventType == EventTypes.Access_Denied)
                        currentEmailRules.AddRange(emailRules.Where(e => e.sendAlarm));

                    // Every entry comes from the same emailRules list, so a rule matched twice is
                    // the same instance, and Distinct drops it even under reference equality.
                    // Without this step the same rule would produce two e-mails for one log.
                    currentEmailRules = currentEmailRules.Distinct().ToList();
                    foreach (var emailAccces in currentEmailRules.Select(
                            emailRule => new EmailAccess(log, Convert.ToInt64(emailRule.id))).ToList())
                    {
                        DAL.Save(emailAccces);
                    }
                }

                // The pending query also picks up rows left at 0 by earlier runs, not only the
                // ones just saved.
                List<EmailAccess> emailAccessToSend = DAL.List<EmailAccess>("integrated = 0");

                lock (lockObject)
                {
                    foreach (var email in emailAccessToSend)
                    {
                        if (email.integrated != 0)
                            continue;

                        // The claim is saved as state 1 before any sending starts, so the send
                        // loop below works only on rows marked here.
                        email.integrated = 1;
                        email.dtIntegration = DateTime.Now;

                        DAL.Save(email);
                    }
                }

                if (emailAccessToSend.Count > 0)
                {
                    var config = SystemConfig.Load();

                    foreach (var email in emailAccessToSend)
                    {
                        // Send reads the rule, user, log, area, departments and device from the
                        // record, so the record is loaded fully before the state check and the
                        // send.
                        email.LoadComplete(0);

                        if (email.integrated != 1)
                            continue;

                        EmailSender emailSend = new EmailSender(config);
                        try
                        {
                            emailSend.Send(email);
                            // State 2 means sent. State 3 means the send threw, and the exception
                            // message is kept in errDescription. Either way the record is saved
                            // with a new dtIntegration.
                            email.integrated = 2;
                        }
                        catch (Exception ex)
                        {
                            email.integrated = 3;
                            email.errDescription = ex.Message;
                        }

                        email.dtIntegration = DateTime.Now;
                        DAL.Save(email);
                    }


                    // The purge filter is built in each engine's own SQL dialect. With
                    // emailAccessBackupLifeTime = 30, records whose creation date is more than 30
                    // days before today are selected. The purge runs only in runs that had
                    // something to send.
                    string where = string.Empty;
                    if (DAL.IsSQLite)
                    {
                        where = string.Format(
                            "date(dtCreation) < date('now', 'localtime', '-{0} day') ",
                            config.emailAccessBackupLifeTime);
                    }
                    else if (DAL.IsMySql)
                    {
                        where = string.Format(
                            "date(dtCreation) < DATE_ADD(CURDATE(), INTERVAL -{0} DAY) ",
                            config.emailAccessBackupLifeTime);
                    }
                    else if (DAL.IsMsSql)
                    {
                        where = string.Format(
                            "CAST(dtCreation AS DATE) < CAST((GETDATE()-{0}) AS DATE) ",
                            config.emailAccessBackupLifeTime);
                    }

                    List<EmailAccess> emailAccessToDelete = DAL.List<EmailAccess>(where);
                    foreach (EmailAccess access in emailAccessToDelete)
                    {
                        if (access.id.HasValue)
                            DAL.Delete<EmailAccess>(Convert.ToInt64(access.id));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddLogDetail("Erro processando e-mails: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the scheduled alarm digests. A rule fires at most once per calendar day, and only
        /// during the minute that matches its sendTime. An exception in any rule ends the run for
        /// the remaining rules, because the catch sits outside the loop.
        /// </summary>
        public static void ProcessAlarmEmails(object state)
        {
            try
            {
                if (string.IsNullOrEmpty(Config.SmtpServer))
                {
                    Logger.AddLog("O server SMTP não está configurado. Não é possível enviar emails.");
                    return;
                }

                EmailSender emailSend = new EmailSender(SystemConfig.Load());
                DateTime now = DateTime.Now;

                List<EmailRules> emailRules = DAL.List<EmailRules>("ruleType = 1");
                foreach (EmailRules emailRule in emailRules)
                {
                    if (emailRule.lastProcessed.HasValue)
                        if (now.Date == emailRule.lastProcessed.Value.Date)
                            continue;
                    
                    // sendTime holds seconds since the Unix epoch, read with a zero offset, and
                    // only its hour and minute are compared with the local clock. For example,
                    // 30600 gives 08:30, so the rule fires when the local time reads 08:30. A null
                    // sendTime becomes 0, which is 00:00.
                    DateTimeOffset scheduleDate = DateTimeOffset.FromUnixTimeSeconds(emailRule.sendTime ?? 0);
                    if ((now.Hour == scheduleDate.Hour) 
                        && (now.Minute == scheduleDate.Minute))
                    {
                        EmailAlarm lastEmailAlarm = DAL.List<EmailAlarm>($"idEmailRule = {emailRule.id.Value}", "id DESC", 1).FirstOrDefault();

                        // The last recorded idAlarm acts as a watermark. With no earlier
                        // EmailAlarm it is 0, so every alarm qualifies.
                        long lastIdAlarm = lastEmailAlarm?.idAlarm ?? 0;

                        string sqlAlarms = QueryAlarmsEngine.GetBaseSelect()
                            + $" WHERE al.id > {lastIdAlarm}";

                        List<AlarmMonitorItens> alarms = new List<AlarmMonitorItens>();
                        DataTable dataTbAlarms = DAL.Select(sqlAlarms);
                        for (int iR = 0; iR < dataTbAlarms.Rows.Count; iR++)
                        {
                            alarms.Add(AlarmMonitorItens.FromRow(dataTbAlarms.Rows[iR]));
                        }
                        dataTbAlarms.Dispose();

                        if (alarms.Count > 0)
                        {
                            emailSend.SendAlarms(emailRule, alarms);

                            // The last row's idAlarm is stored as the new watermark for this rule,
                            // so the next digest starts after it.
                            DAL.Save(new EmailAlarm
                            {
                                idAlarm = alarms.Last().idAlarm,
                                idEmailRule = emailRule.id.Value
                            });
                        }

                        // lastProcessed is set even when there were no alarms, so the rule is
                        // skipped for the rest of the day either way.
                        emailRule.lastProcessed = now;
                        DAL.Save(emailRule);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.AddLogDetail("Erro processando e-mails de alarme: " + ex.Message);
            }
        }
    }
}
