/*
 * Queued sync message that copies a device's users and cards into the database. The hardware is
 * configured first. If its instance is not an iDAccess.Device, the hardware's own ReceiveAllUsers
 * does the import. Otherwise the full user and card lists are read once, each device user is
 * matched by device id or created, and that user's cards are saved unless the number already
 * exists. Progress is reported per user, and every outcome, including exceptions, becomes a
 * DeviceMessageResult.
 */
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Linq;

namespace BrileDex.iDSecure.Access.NewSync
{
    /// <summary>
    /// Importa para o banco os usuários cadastrados no dispositivo (e seus cartões)
    /// </summary>
    public class DeviceMessageImportDeviceData : DeviceMessage
    {
        public DeviceMessageImportDeviceData(Devices deviceDB) : base(deviceDB)
        {
        }

        public override DeviceMessageResult Run()
        {
            try
            {
                LogFile.Info("Início da importação de usuários. idDevice=" + DeviceDB.id + ", nome=" + DeviceDB.name + ", IP=" + DeviceDB.host + ", port=" + DeviceDB.port + ".");
                Logger.AddLog("Início da importação de usuários. idDevice=" + DeviceDB.id + ", nome=" + DeviceDB.name + ", IP=" + DeviceDB.host + ", port=" + DeviceDB.port + ".");

                // A failed Configure returns ERROR at once, so the Instance below is never read on
                // an unconfigured device.
                if (!DeviceDB.Hardware.Configure())
                    return new DeviceMessageResult(DeviceMessageStatus.ERROR, "Erro na configuracao");

                // The 'as' cast yields null for any other hardware type, which selects the
                // delegated import path.
                var dev = DeviceDB.Hardware.Instance as iDAccess.Device;
                if (dev == null)
                {
                    // Relógios (iDClass, iDX): a importação é do próprio hardware
                    DeviceDB.Hardware.ReceiveAllUsers(DeviceDB.name);
                    return new DeviceMessageResult(DeviceMessageStatus.OK, "Importação OK");
                }

                // Both lists are fetched once; cards are then matched to users in memory.
                var usersDevice = dev.List<iDAccess.Users>();
                var cardsDevice = dev.List<iDAccess.Cards>();
                // One card technology from configuration is used for every card created in this
                // run.
                int cardTechnology = ConfigNamesValues.Get<int>(NameValues.CardTechnology);
                int imported = 0;

                for (int i = 0; i < usersDevice.Length; i++)
                {
                    var userDevice = usersDevice[i];
                    // Integer percentage, with the multiply done before the divide: with 4 users
                    // the values are 25, 50, 75 and 100. An empty user list never enters the loop,
                    // so there is no division by zero.
                    UtilNotify.Set(DeviceDB.name, 100 * (i + 1) / usersDevice.Length);

                    // An existing user with this device id is reused as is and not updated. Only
                    // newly created users count toward 'imported'.
                    long idUser = db.Users.GetIdFromIdDevice(userDevice.id);
                    if (idUser == 0)
                    {
                        idUser = DAL.Save(new db.Users
                        {
                            name = userDevice.name,
                            registration = userDevice.registration,
                            idDevice = userDevice.id
                        });
                        imported++;
                    }

                    // Cards are imported for existing users as well as new ones.
                    foreach (var cardDevice in cardsDevice.Where(x => x.user_id == userDevice.id))
                    {
                        // Inverso de Cards.NumberToDevice, com que o sincronismo grava o cartão no dispositivo
                        var card = new Cards { idUser = idUser, idType = 1, type = cardTechnology, NumberByType = cardDevice.value };
                        // The duplicate test uses card.number as filled by the NumberByType
                        // assignment, so a number already stored for anyone is skipped.
                        if (DAL.Count<Cards>("number=@value1", card.number) == 0)
                            DAL.Save(card);
                    }
                }

                LogFile.Info("Fim da importação de usuários. idDevice=" + DeviceDB.id + ", nome=" + DeviceDB.name + ". Usuários importados: " + imported);
                Logger.AddLog("Fim da importação de usuários. idDevice=" + DeviceDB.id + ", nome=" + DeviceDB.name + ". Usuários importados: " + imported);
                return new DeviceMessageResult(DeviceMessageStatus.OK, "Importação OK");
            }
            catch (Exception ex)
            {
                // Users and cards saved before the exception stay saved; the message becomes the
                // ERROR result.
                LogFile.Error(ex, "");
                Logger.AddLog(ex.Message);
                return new DeviceMessageResult(DeviceMessageStatus.ERROR, ex.Message);
            }
        }
    }
}
