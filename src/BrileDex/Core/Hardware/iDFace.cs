/*
 * Device type that only hands its database record to GenericACFW.
 */
namespace BrileDex.Core.Hardware
{
	public class iDFace : GenericACFW
	{
		public iDFace(BrileDex.iDSecure.db.Devices dbDevice) : base(dbDevice) { }
	}
}
