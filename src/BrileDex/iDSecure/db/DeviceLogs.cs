namespace BrileDex.iDSecure.db
{
	/// <summary>
	/// Logs de acesso vindos dos equipamentos (coluna event da tabela Logs)
	/// </summary>
	public static class DeviceLogs
	{
		public enum Events
		{
			/// <summary>
			/// Values must equal the codes that devices write into the event column of Logs.
			/// </summary>
			accessAuthorized = 7
		}
	}
}
