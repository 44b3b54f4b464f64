/*
 * Holds template strings, user and device ids, a Base64 image and a status as public fields.
 */
namespace BrileDex.iDSecure.Access
{
    public class NotifyTemplateItem
    {
        public string templatePC;
        public string templateDevice;
        public long user_id;
        public long device_id;
        public string imageBase64;
        public string status;
    }
}
