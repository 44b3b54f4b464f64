/*
 * Abstract base for a device reader that pairs a database device record with model-specific
 * behaviour. From builds the right subclass from the record's model, and the subclass supplies
 * connection, disposal, identity properties and the sync operations for users, employers, log
 * types and AFD data. TestConnect wraps the subclass's Connect and reports the outcome as a
 * string. Reboot acts only when the subclass's Instance is a Device.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;
using Users = BrileDex.iDSecure.db.Users;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace BrileDex.Core.Hardware
{
    public abstract class GenericHardware : IDisposable
    {
        #region abstract Methods

        public abstract void Dispose();
        /// <summary>
        /// The shown caller is TestConnect, which catches whatever this throws, so implementations
        /// can signal failure by throwing.
        /// </summary>
        protected abstract void Connect(int timeout = 0);

        #endregion abstract Methods;

        #region abstract Properties

        abstract public string Serial { get; }
        abstract public DeviceModels Model { get; }
        abstract public string Version { get; }
        /// <summary>
        /// Reboot checks this value's runtime type, so the shown reboot only runs when an
        /// implementation returns a Device here.
        /// </summary>
        abstract public object Instance { get; }

        #endregion abstract Properties;

        /// <summary>
        /// Set once by the constructor and private to set, so each hardware object stays tied to
        /// the record it was built from.
        /// </summary>
        public Devices Device { get; private set; }

        protected GenericHardware(Devices dbDevice)
        {
            this.Device = dbDevice;
        }

        internal static GenericHardware From(Devices device)
        {
            // Both logs are written before the model switch, so a record with an unsupported model
            // is still logged before the exception is thrown.
            Logger.AddLogDetail($"{device.Modelo} {device.id} {device.name} {device.host} {device.serial}");

            LogFile.Info(
                "GenericHardware.From|" +
                device.Modelo.ToString() +
                "|" +
                device.id.ToString() +
                "|" + 
                device.name +
                "|" +
                device.host +
                "|" +
                device.serial
                );

            // Several models share a class: the four iDFlexAndroid variants and iDBlockNet become
            // iDBlock, while iDAccessNC and iDAccessNI become iDFlex.
            switch (device.Modelo)
            {
                case DeviceModels.iDX:
                    return new iDX(device);
                case DeviceModels.iDClass:
                    return new iDClass(device);
                case DeviceModels.iDFlex:
                    return new iDFlex(device);
                case DeviceModels.iDFlexAndroid:
                    return new iDBlock(device);
                case DeviceModels.iDFlexAndroidCam:
                    return new iDBlock(device);
                case DeviceModels.iDFlexAndroidProx:
                    return new iDBlock(device);
                case DeviceModels.iDFlexAndroidProxExt:
                    return new iDBlock(device);
                case DeviceModels.iDBox:
                    return new iDBox(device);
                case DeviceModels.iDAccess:
                    return new iDAccess(device);
                case DeviceModels.iDAccessNC:
                    return new iDFlex(device);
                case DeviceModels.iDAccessNI:
                    return new iDFlex(device);
                case DeviceModels.iDFit:
                    return new iDFit(device);
                case DeviceModels.iDAccessProx:
                    return new iDAccessProx(device);
                case DeviceModels.iDUHF:
                    return new iDUHF(device);
                case DeviceModels.iDFace:
                    return new iDFace(device);
                case DeviceModels.iDBlockNet:
                    return new iDBlock(device);
                case DeviceModels.iDFaceMax:
                    // iDFaceMax depends on the record: an idfaceCount of 0 gives iDBlock, and any
                    // other count, for example 2, gives iDFace.
                    if (device.idfaceCount == 0)
                        return new iDBlock(device);
                    return new iDFace(device);
                case DeviceModels.iDFaceMax2W:
                    return new iDFace(device);
                default:
                    // Any model not listed above, including iDFaceMax2W's neighbours added later
                    // to the enum, falls here and throws a plain Exception.
                    throw new Exception("Tipo inválido");
            }
        }

        /// <summary>
        /// Verifica se é possível se conectar a um leitor
        /// </summary>
        /// <param name="timeOut">Timeout para os leitores</param>
        public string TestConnect(int timeOut = 0)
        {
            // Success returns "OK" and failure returns the exception text, so callers must compare
            // the string rather than catch exceptions.
            try
            {
                this.Connect(timeOut);
                return "OK";
            }
            catch (cidException ex)
            {
                // The cidException branch also logs the device's JSON result and tags the returned
                // message with " | cidException", telling it apart from other errors.
                LogFile.Error(ex, "CidException. Error TestConnect. JSON result=" + ex.jsonResult);
                return ex.Message + " | cidException";
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "");
                return ex.Message;
            }
        }

        public virtual void Reboot()
        {
            // This is virtual, so subclasses can replace it, and here any Instance that is not a
            // Device leaves it doing nothing.
            if (Instance is Device instance)
                instance.Reboot();
        }

        abstract public bool Configure();
        abstract public Stream GetAFD(int lastNsr);
        abstract public bool SendUser(Users users, long id, SyncStatus st, long? pis, out string info);
        abstract public bool SendEmployer(string name, int documentType, long documentNumber, string address, long responsibleCpf, out string info);
        abstract public bool DeleteUser(int pis);
        /// <summary>
        /// Both rule lists are optional and default to null when a caller leaves them out.
        /// </summary>
        abstract public void SendAllUser(DataSet dsUsers, List<long> deviceRules = null, List<long> groupRules = null);
        abstract public bool SendLogType(LogTypes logType, long id, long? idAtDevice, SyncStatus st, out string info);
        abstract public void SendAllLogTypes(DataSet dsLogTypes);
        abstract public void ReceiveAllUsers(string deviceName);
    }
}
