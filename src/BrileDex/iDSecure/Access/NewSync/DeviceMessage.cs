namespace BrileDex.iDSecure.Access.NewSync
{
    /// <summary>
    /// Mensagem da fila de sincronismo de um dispositivo (executada pela thread "DeviceSync_id")
    /// </summary>
    public abstract class DeviceMessage
    {
        /// <summary>
        /// Subclasses reach the device they act on only through this record.
        /// </summary>
        protected Devices DeviceDB { get; private set; }

        public DeviceMessage(Devices deviceDB)
        {
            this.DeviceDB = deviceDB;
        }

        /// <summary>
        /// Each subclass does its whole sync step here and returns the outcome as a
        /// DeviceMessageResult.
        /// </summary>
        public abstract DeviceMessageResult Run();
    }
}
