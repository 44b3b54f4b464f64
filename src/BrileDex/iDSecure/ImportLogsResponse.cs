/*
 * Result type for log imports; adds nothing to GeneralImportResponse.
 */
namespace BrileDex.iDSecure
{
  public class ImportLogsResponse : GeneralImportResponse
  {
  }
}
