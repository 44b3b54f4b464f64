/*
 * Enums for alarm rule timing and identification kind, the latter numbered from 1.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Access
{
	public enum RuleTypeEnum
	{
		Instantaneous,
		Periodic
	}

	public enum enIdentificationType
	{
		UserImage = 1,
		Card = 2,
		CodePassword = 3
	}
}
