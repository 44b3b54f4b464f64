/*
 * Name and type pair describing one custom field.
 */
namespace BrileDex.iDSecure.db
{
	public class CustomField
	{
		public string name { get; set; }
		public string type { get; set; }
	}
}
