/*
 * Combines two server implementations behind the IServerUserAndUserLocal and IServerUser
 * interfaces. Each call is forwarded to one of two instances that are created with the wrapper.
 * Every member passes its arguments through unchanged and returns the delegate's result. All
 * members go to ServerEnterprise except UserIdentified, which goes to ServerPro.
 */
using System.IO;
using System.Web;
using BrileDex.iDAccess;


namespace BrileDex.iDSecure.Access
{    
    public class ServerEnterpriseAndPro
    :IServerUserAndUserLocal, IServerUser
    {
        /// <summary>
        /// These are public fields, so callers can replace either delegate. Each wrapper owns its
        /// own pair, created when the wrapper is constructed.
        /// </summary>
        public ServerEnterprise ServerEnterprise = new ServerEnterprise();
        public ServerPro ServerPro = new ServerPro();

        public void CardCreate(NotificationCard item)
        {
                this.ServerEnterprise.CardCreate(item);
        }

        public Stream GetImage(string session, string user_id)
        {
                return this.ServerEnterprise.GetImage(session, user_id);
        }

        public DeviceIsAliveResult IsAlive(string session, string device_id, IsAliveResult item)
        {
            return this.ServerEnterprise.IsAlive(session, device_id, item);
        }

        public void NotifyButtonhole(NotificationButtonHole rex_log)
        {
            this.ServerEnterprise.NotifyButtonhole(rex_log);
        }

        public void NotifyCatra(NotificationCatraEvents item)
        {
            this.ServerEnterprise.NotifyCatra(item);
        }

        public void NotifyDAO(NotificationItem item)
        {
            this.ServerEnterprise.NotifyDAO(item);
        }

        public void NotifyOperationMode(NotificationOperationMode item)
        {
            this.ServerEnterprise.NotifyOperationMode(item);
        }

        public void SetOperator(NotificationOperator op)
        {
            this.ServerEnterprise.SetOperator(op);
        }

        public StatusResult TemplateCreate(NotificationTemplate item)
        {
            return this.ServerEnterprise.TemplateCreate(item);
        }

        public IdentifyResult UserCard(string session, Stream stream)
        {
            return this.ServerEnterprise.UserCard(session, stream);
        }

        public IdentifyResult UserCodePassword(string session, Stream stream)
        {
            return this.ServerEnterprise.UserCodePassword(session, stream);
        }

        /// <summary>
        /// This is the only member routed to ServerPro rather than ServerEnterprise, so a change to
        /// ServerPro affects just this call among the wrapper's members.
        /// </summary>
        public IdentifyResult UserIdentified(string session, Stream stream)
        {
            return this.ServerPro.UserIdentified(session, stream);
        }

        /// <summary>
        /// Width, height, portal and variance arrive as strings and are passed on exactly as
        /// received, without parsing here.
        /// </summary>
        public IdentifyResult UserImage(string session, string device_id, string identifier_id, string width, string height, string portal_id, Stream stream, string variance)
        {
            return this.ServerEnterprise.UserImage(session, device_id, identifier_id, width, height, portal_id, stream, variance);
        }        
    }
}
