/*
 * Delegate shape for matching a fingerprint image against one user, with match details returned
 * through out parameters.
 */
namespace BrileDex.iDSecure.db
{
    internal delegate long MatchIdUserImage(long idUser,
                        byte[] image, int width, int height,
                        out string info, out int quality, out int score, out bool panic,
                        out int timebio, out int countBio);

}
