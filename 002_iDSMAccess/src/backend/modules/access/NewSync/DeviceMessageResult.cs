namespace BrileDex.iDSecure.Access.NewSync
{
    public enum DeviceMessageStatus
    {
        ERROR,
        OK
    }
}
