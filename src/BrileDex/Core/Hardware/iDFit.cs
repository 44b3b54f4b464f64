/*
 * Device type that keeps its base class behavior and only passes the database record to the base
 * constructor.
 */
using BrileDex.iDSecure.Tools;

namespace BrileDex.Core.Hardware
{
	public class iDFit : iDAccess
	{
		public iDFit(BrileDex.iDSecure.db.Devices dbDevice) : base(dbDevice) { }
	}
}
