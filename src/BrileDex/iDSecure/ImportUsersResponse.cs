/*
 * Import-users result adding counts of users, templates, cards and groups to the base response.
 */
namespace BrileDex.iDSecure
{
  public class ImportUsersResponse : GeneralImportResponse
  {
    public int nUsers;
    public int nTemplates;
    public int nCards;
    public int nGroups;
  }
}
