/*
 * Request listing ids to act on, plus a flag for also removing cards.
 */
namespace BrileDex.iDSecure
{
  public class MultipleRemoveAccess
  {
    public long[] ids;
    public bool removeCards;
  }
}
