/*
 * Sends pending sync records to devices. WorkSync waits for the sync signal, takes SyncAlloc.mut,
 * collects every device id that has records with situacao below 10, starts one DeviceSync task per
 * device and joins them all, so the mutex stays held until every device thread has finished.
 * DeviceSync loads one device, tests its connection and sends that device's pending records in
 * ascending id order, letting a pending Devices record go ahead of the rest. A failed send makes
 * it raise the sync signal again so that a later round retries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using BrileDex.iDSecure.db;
using BrileDex.Core.Task;
using SD = System.Data;
using MySql.Data.MySqlClient;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Tools;
using DAL = BrileDex.iDSecure.db.DAL;

namespace BrileDex.iDSecure
{
    public class SyncSend
    {
        /// <summary>
        /// Loops until SyncTask.WaitOne returns false, and each pass is one sync round. An
        /// exception anywhere in the round is logged as a warning, and finally still logs and
        /// releases the mutex.
        /// </summary>
        public static void WorkSync(object state)
        {
            while (SyncTask.WaitOne(state as EventTask))
            {
                try
                {
                    SyncAlloc.mut.WaitOne();
                    LogFile.Info("");
                    // Only rows with a positive device id and situacao below 10 count as pending.
                    // DISTINCT gives one entry per device, so three devices with pending rows give
                    // three ids and three threads.
                    long[] ids = Syncs.ToArray<long>("SELECT DISTINCT idDevice FROM syncs WHERE idDevice>0 AND situacao<10", new object[] { "idDevice" });
                    Logger.AddLog("Sinal de sincronização recebido. Há " + ids.Length + " dispositivos com dados para ser sincronizados");
                    LogFile.Info("Sinal de sincronização recebido. Há " + ids.Length + " dispositivos com dados para ser sincronizados");

                    Syncs.List("");

                    // Tasks que fazem sync nos dispositivos
                    Thread[] threads = new Thread[ids.Length];

                    Logger.AddLog("Serão criadas " + ids.Length + " threads de sincronização para cada dispositivo");
                    LogFile.Info("Serão criadas " + ids.Length + " threads de sincronização para cada dispositivo");
                    for (int i = 0; i < ids.Length; ++i)
                    {
                        // Each device gets its own task named after its id, and the id goes in as
                        // the task data, which DeviceSync casts back to long.
                        SyncThread sThread = SyncTask.AddTask("Sync_Device_ID_" + ids[i].ToString(), TimeSpan.Zero, DeviceSync, "Device_" + i.ToString(), ids[i], true, false);
                        threads[i] = sThread.Thread;
                    }
                    // Joining every thread keeps the mutex held until all devices are done, so one
                    // slow or hanging device delays the release for the whole round.
                    for (int i = 0; i < ids.Length; ++i)
                    {
                        threads[i].Join();
                    }
                    Logger.AddLog("Todas as " + ids.Length + " threads de sincronismo retornaram");
                    LogFile.Info("Todas as " + ids.Length + " threads de sincronismo retornaram");
                }
                catch(Exception ex) { Logger.AddLog(ex, EventLogEntryType.Warning, false); }
                finally
                {
                    Logger.AddLog("Sincronismo foi encerrado. Liberar o mutex");
                    LogFile.Info("Sincronismo foi encerrado. Liberar o mutex");
                    SyncAlloc.mut.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns early, without requesting a retry, when the device is not in the database or is
        /// unreachable. In the unreachable case the test result is written into info on each of
        /// that device's pending rows.
        /// </summary>
        private static void DeviceSync(object state)
        {
            long deviceId = (long)(state as EventTask).data;
            bool setAgain = false;
            Devices device = null;
            try
            {
                using (device = Devices.New())
                {
                    if (!DAL.Load(deviceId, device))
                    {
                        Logger.AddLog("Dispositivo não encontrado no banco de dados: ID = " + deviceId.ToString());
                        return;
                    }
                    string result = device.Hardware.TestConnect(0);
                    if (result != "OK")
                    {
                        Logger.AddLogDetail("DEVICE " + device.host + " " + device.name + " SEM CONEXÃO");
                        LogFile.Info("DEVICE " + device.host + " " + device.name + " SEM CONEXÃO");
                        UtilNotify.Set(device.name, "Equipamento '" + device.name + "' sem conexão", 0, "#/edit_terminal/" + device.id.ToString());
                        Syncs.ExecuteNonQuery("UPDATE syncs SET info=@value1 WHERE idDevice=" + device.id.ToString() + " AND situacao<10", new object[] { result });
                        return;
                    }
                    Logger.AddLogDetail("DEVICE " + device.host + " " + device.name + " CONEXÃO estabelecida");
                    LogFile.Info("DEVICE " + device.host + " " + device.name + " CONEXÃO estabelecida");
                    List<Syncs> cmdsPool = Syncs.List("idDevice=" + device.id.ToString() + " AND situacao<10", "id");

                    Logger.AddLogDetail("DEVICE " + device.host + " " + device.name + ": " + cmdsPool.Count + " registros para sincronizar");
                    LogFile.Info("DEVICE " + device.host + " " + device.name + ": " + cmdsPool.Count + " registros para sincronizar");
                    for (int x = 0; x < cmdsPool.Count; ++x)
                    {
                        try
                        {
                            // Caso seja diferente de Devices, visualiza se existe registro para Devices que pode substituir o conteudo do registro atual
                            if (cmdsPool[x].objTable != "Devices")
                            {
                                // Progress is an integer percentage: with 4 records, x = 0 gives
                                // 25 and x = 3 gives 100. Devices records skip this update and the
                                // check below.
                                UtilNotify.Set(device.name, 100 * (x + 1) / cmdsPool.Count, "");
                                // Runs for every tenth record (x = 0, 10, 20 …) and fetches at
                                // most one pending Devices record. Breaking after sending it does
                                // not set setAgain, so the remaining records only go out on a
                                // later signal.
                                if (x % 10 == 0)
                                {
                                    List<Syncs> cmdsDevices = Syncs.List("idDevice=" + device.id.ToString() + " AND situacao<10 AND objTable='Devices'", "id", 1);
                                    if (cmdsDevices.Count == 1)
                                    {
                                        cmdsDevices[0].Send(device);
                                        // Segundo comentario acima, caso exista registro que pode substituir, o envio e processamento será no próximo RUN
                                        break;
                                    }
                                }
                            }
                            // A false result marks the device for a retry, but the loop still
                            // moves on to the next record.
                            if (!cmdsPool[x].Send(device))
                                setAgain = true;
                        }
                        catch (Exception ex01) { Logger.AddLog(ex01, EventLogEntryType.Warning, false); continue; }
                    }
                    // Progress is forced to 100 even after a break or after records that threw.
                    UtilNotify.Set(device.name, 100, "");
                }
            }
            catch (Exception ex)
            {
                // device is still null only when Devices.New threw, and in that case there is no
                // name to report.
                if (device == null)
                    return;
                UtilNotify.Set(device.name, "Erro ao enviar ao equipamento '" + device.name + "'", 0, device.URL);

                // A full database or disk is detected only by matching the exception message text,
                // and here it is only logged.
                if (ex.Message.Contains("database or disk is full"))
                {
                    Logger.AddLog("SEND ERRO: " + device.name + "\r\nTentando solicitar reinicialização...");
                }
            }
            // Reached after the loop or after a caught exception, but not after the early returns;
            // only then is the sync signal raised again.
            if (setAgain)
                SyncTask.Set("sync");
        }
    }
}
