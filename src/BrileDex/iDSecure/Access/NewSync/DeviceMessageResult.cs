/*
 * The outcome of running one device message: an OK or ERROR status plus a text message, both fixed
 * at construction.
 */
namespace BrileDex.iDSecure.Access.NewSync
{
    public enum DeviceMessageStatus
    {
        ERROR,
        OK
    }

    public class DeviceMessageResult
    {
        public DeviceMessageStatus Status { get; private set; }
        public string Message { get; private set; }

        public DeviceMessageResult(DeviceMessageStatus status, string message)
        {
            this.Status = status;
            this.Message = message;
        }
    }
}
