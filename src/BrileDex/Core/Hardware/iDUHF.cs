/*
 * Device type that only hands its database record to GenericACFW.
 */
namespace BrileDex.Core.Hardware
{
	public class iDUHF : GenericACFW
	{
		public iDUHF(BrileDex.iDSecure.db.Devices dbDevice) : base(dbDevice) { }
	}
}
