/*
 * Holds the request data for giving a credit type and balance to selected people, visitors,
 * departments, companies and groups.
 */
using System.Runtime.Serialization.Json;
using System.Web;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Access
{
	public class SetCreditTypeUserData
	{
		public long[] selectedPeoples;
		public long[] selectedVisitors;
		public long[] selectedDepartaments;
		public long[] selectedCompanies;
		public long[] selectedPeopleGroups;
		public long[] selectedVisitorGroups;
		public long idCreditType;
		public int newBalance;
		public int addBalance;
	}
}
