/*
 * Extends the shared GenericACFW configuration for iDBlock by attaching the stored device's catra
 * configuration after the base has filled everything else.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;

namespace BrileDex.Core.Hardware
{
    public class iDBlock : GenericACFW
    {
        public iDBlock(Devices dbDevice) : base(dbDevice)
        {
        }
        protected override ConfigValues GetConfig()
        {
            var config = base.GetConfig();

            config.catra = Device.catraConfig;

            return config;
        }
    }
}
