/*
 * Declares delegate types so that biometric matching, template merging and extraction, logging,
 * load completion and user deletion can be passed around as callbacks. All except LogEvent are
 * internal.
 */
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using QRCoder;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using BrileDex.Core.Printer;
using BrileDex.Core.Printer.Card;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Returns a long and reports quality, score, a panic flag, counts and timings through out
    /// parameters, so every target must assign all of them before it returns.
    /// </summary>
    internal delegate long MatchImage(byte[] image, int width, int height, out string info, out int quality, out int score, out bool panic, out int timebio, out int countBio, out int innovatricsExtractTime, out int innovatricsFindTime, out int innovatricsGetUserTime);
    internal delegate string MergeTemplates(DigitalImage image, out string status);
    /// <summary>
    /// quality is passed by ref, so the caller supplies a value and can read back whatever the
    /// target stores in it.
    /// </summary>
    internal delegate string ExtractTemplate(byte[] bt, int width, int height, ref int quality);
    public delegate void LogEvent(string cInfo);
    internal delegate void LoadComplete(int nTemplates);
    internal delegate void DeleteUser(long userID);
}
