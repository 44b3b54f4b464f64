/*
 * Stores fingerprint templates per user and keeps the in-memory matcher `cidIdentification` in
 * step with the database. Each row holds up to two encodings: a PC template and a device template,
 * told apart by the prefix "SUNSUzIx". `Set` and `AddTemplates` diff incoming "device|pc" strings
 * against stored rows and enforce the matcher's license user limit. `LoadTemplates` bulk-loads
 * every active user's templates into the matcher on each sync signal. `Send` and `DeleteAll` add
 * or remove a single user. `ConvertTemplates` rebuilds missing PC templates from three saved
 * fingerprint photos and then re-sends that user to the matcher.
 */
using Innovatrics.IEngine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Text;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Tools;
using static BrileDex.Core.Innovatrics;
using CidIdentification;
using System.Runtime.Serialization;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Rows reference users through a foreign key with cascade, so deleting or renumbering a user
    /// removes or updates that user's templates in MySQL without code here.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkTemplates` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE")]
    public class Templates : DALobject, IDALCheck, IConvertDevice<BrileDex.iDAccess.Templates>
    {
        public static string LogCapture = null;
        public static bool Migrate21 = false;
        #region IDALCheck

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        /// <summary>
        /// Schema migration for databases below version 26. A legacy `Template` value that starts
        /// with the prefix "SUNSUzIx" is copied into `TemplateDevice`, and any other value into
        /// `TemplatePC`. Only NULL targets are filled, so running this again never overwrites data
        /// already split.
        /// </summary>
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 26)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Templates SET TemplateDevice=Template WHERE TemplateDevice IS NULL AND Template LIKE 'SUNSUzIx%'");
                DAL.ExecuteNonQuery2(db, "UPDATE Templates SET TemplatePC=Template WHERE TemplatePC IS NULL AND NOT Template LIKE 'SUNSUzIx%'");
            }
        }

        public void CreateTable(string language, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        #endregion IDALCheck
        #region Campos

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idUser { get; set; }

        [Column]
        public bool panic { get; set; }

        [Column]
        [Obsolete]
        public int idType { get; set; }

        /// <summary>
        /// PC-side template as base64 text, read by the matcher; `IgnoreDataMember` keeps it out of
        /// data-contract serialization.
        /// </summary>
        [Column(ColumnTypes.text, 50)]
        [IgnoreDataMember]
        public string templatePC { get; set; }

        /// <summary>
        /// Device-side template as base64 text, recognised by the "SUNSUzIx" prefix; it is the only
        /// encoding passed on by `ConvertDevice`.
        /// </summary>
        [Column(ColumnTypes.text, 50)]
        [IgnoreDataMember]
        public string templateDevice { get; set; }

        public Users User => null;

        public static bool LocalExtract { get; internal set; }

        #endregion
        #region Cache

        /// <summary>
        /// Cache tag keyed by the owning user, so user 42 gives "T U42" and every template of a
        /// user shares one tag.
        /// </summary>
        public override string TAG
        {
            get
            {
                return "T U" + idUser;
            }
        }

        /// <summary>
        /// Builds a Bitmap from an 8-bit grayscale buffer in row-major order, writing each byte
        /// into R, G and B with full alpha. A 6-byte buffer with width 3 fills rows 0 and 1.
        /// </summary>
        public static Bitmap MakeArrayBitmap(byte[] image, int width, int height)
        {
            Bitmap imgTemp = new Bitmap(width, height);

            int x = 0, y = 0;
            for (int i = 0; i < image.Length; i++)
            {
                imgTemp.SetPixel(x++, y, Color.FromArgb(255, image[i], image[i], image[i]));
                // Wraps to the next row once a full row of `width` pixels is written; the buffer
                // length decides how many rows are filled.
                if (x == width)
                {
                    x = 0;
                    y++;
                }
            }

            return imgTemp;
        }

        /// <summary>
        /// Inverse of `MakeArrayBitmap`: flattens the bitmap row by row into one byte per pixel,
        /// with width × height bytes in total, and logs how long the pixel walk took.
        /// </summary>
        public static byte[] MakeBitmapArray(Bitmap bmp)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            List<byte> l = new List<byte>();
            for (int j = 0; j < bmp.Height; j++)
                for (int i = 0; i < bmp.Width; i++)
                {
                    // Only the red channel is kept. For the grayscale images made here, R, G and B
                    // are equal, so no information is lost.
                    l.Add(bmp.GetPixel(i, j).R);
                }
            var sw2 = sw.ElapsedMilliseconds;
            var r = l.ToArray();
            BrileDex.iDSecure.Tools.Logger.AddLogDetail($"MakeBitmapArray {sw2}ms");
            return r;
        }

        /// <summary>
        /// Matches a raw grayscale image of the given size against the templates loaded into the
        /// matcher, using the AccessThreshold setting (default 40) as the acceptance score.
        /// </summary>
        public static CidIdentification.MatchResult<Int64> MatchByIdUserImage(long idUser, byte[] image, int width, int height)
        {
            var acessThreshold = Config.Values[Parameters.AccessThreshold, 40];
            var result = cidIdentification.Match(image, width, height, acessThreshold);
            return result;
        }

        /// <summary>
        /// Worker loop for a background task. The matcher is initialised once with the enroll
        /// quality, identification quality and threshold settings. After that, each signal of the
        /// sync event reloads every template of an active user.
        /// </summary>
        public static void LoadTemplates(object state)
        {
            try
            {
                var configEnroll = Config.Values[Parameters.EnrollQuality, 30];
                var configIdentification = Config.Values[Parameters.IdentificationQuality, 10];
                var configThreshold = Config.Values[Parameters.Threshold, 80];

                Logger.AddLog("cidIdentification.Initialize(" + configEnroll + ", " + configIdentification + ", " + configThreshold + ");");
                cidIdentification.Initialize(configEnroll, configIdentification, configThreshold);
            }
            catch (Exception ex)
            {
                LogFile.Warn("\r\n" + new string('=', 30) + " ATENÇÃO: NÃO FOI POSSÍVEL INICIALIZAR O INNOVATRICS " + new string('=', 30) + " " + ex.Message);
                Logger.AddLog("\r\n" + new string('=', 30) + " ATENÇÃO: NÃO FOI POSSÍVEL INICIALIZAR O INNOVATRICS " + new string('=', 30) + " " + ex.Message);
                // If initialisation fails, the method returns before the loop, so no templates are
                // ever loaded by this worker.
                return;
            }

            // Blocks until the task is signalled; the loop ends only when `WaitOne` returns false.
            while (SyncTask.WaitOne(state as EventTask))
            {
                LogFile.Info("");

                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Page size for reading templates from the database; each page becomes one query
                // with LIMIT/OFFSET.
                int LoadLimitSize = Config.Values[Parameters.LoadLimitSize, 5000]; // Registrados no innovatrics por iteração

                try
                {
                    var i = 0;
                    long log2 = 1000;
                    var limitOffset = 0;
                    int registrosInnovatrics = 0;
                    try
                    {
                        // Active users are type 0 with `inativo` = 0, or type 1 whose `DateLimit`
                        // is later than now. The same text is reused below for the paged SELECT,
                        // so the two filters stay identical.
                        var sqlBase = @"SELECT Count(1) FROM Templates t
INNER JOIN Users u on u.id = t.idUser
WHERE (u.idType = 0 and u.inativo = 0) or (u.idType = 1 and u.DateLimit > @value1)
";

                        var nSqlCount = Util.GetInt(DAL.ExecuteScalar(sqlBase, DateTime.Now), 0);
                        Console.WriteLine("sqlCount = " + nSqlCount);

                        LogFile.Info("Templates.LoadTemplates|Total de templates para carregar|" + nSqlCount);

                        // Number of pages, rounded up: 12001 templates with a page size of 5000
                        // give 3 pages at offsets 0, 5000 and 10000. A count of 0 gives 0 pages
                        // and nothing is read.
                        int nDivision = (int)Math.Ceiling(nSqlCount * 1.0 / LoadLimitSize);
                        for (int l = 0; l < nDivision; l++)
                        {
                            LogFile.Info("LoopForLimitOffset|" + l);
                            try
                            {

                                // Swaps `Count(1)` for the columns `From`-style rows need and
                                // orders by user id descending, so each page is a stable slice for
                                // the offset.
                                foreach (var t in DAL.List<Templates>(sqlBase.Replace("Count(1)", "t.idUser, t.panic, t.TemplatePC, t.TemplateDevice"), "u.id desc", LoadLimitSize, limitOffset, DateTime.Now))
                                {
                                    {
                                        try
                                        {
                                            byte[] bytesTemplate = null;
                                            // The PC template is preferred. The device template is
                                            // decoded only when the PC one is null or empty, and a
                                            // decode or add failure skips only that row.
                                            if (!string.IsNullOrEmpty(t.templatePC))
                                            {
                                                bytesTemplate = Convert.FromBase64String(t.templatePC);
                                            }
                                            else
                                            {
                                                bytesTemplate = Convert.FromBase64String(t.templateDevice);
                                            }

                                            cidIdentification.AddTemplate(t.idUser, bytesTemplate, t.panic);
                                            registrosInnovatrics += 1;
                                        }
                                        catch (Exception e)
                                        {
                                            LogFile.Error(e, "Templates.LoadTemplates.onTemplateInsert|idUser|" + t.idUser);
                                        }
                                        // Progress is logged at most about once a second: `log2`
                                        // is moved to one second past the current elapsed time
                                        // after each log.
                                        if (sw.ElapsedMilliseconds > log2)
                                        {
                                            log2 = sw.ElapsedMilliseconds + 1000;
                                            LogFile.Info("Carregado " + registrosInnovatrics + " templatesa!");
                                            Logger.AddLog("Carregado " + registrosInnovatrics + " templatesb!");
                                        }
                                    }
                                }

                            }
                            catch (Exception e2)
                            {
                                LogFile.Error(e2, "Templates.LoadTemplates.LoopForLimitOffset");
                            }

                            // The offset advances even when a page fails, so a bad page is skipped
                            // rather than retried.
                            limitOffset += LoadLimitSize;
                        }

                        LogFile.Info("Templates.LoadTemplates|Total de templates carregadas|" + nSqlCount);
                    }
                    catch (Exception e)
                    {
                        Logger.AddLog("Templates.LoadTemplates|s|" + i);
                        LogFile.Info("Templates.LoadTemplates|s|" + i);

                        Logger.AddLog(e, EventLogEntryType.Warning, false);
                        LogFile.Error(e);
                    }

                    LogFile.Info("Total de templates: " + registrosInnovatrics + " (carregados em " + sw.Elapsed.TotalSeconds.ToString("0.0") + "s a)");
                    Logger.AddLog("Total de templates: " + registrosInnovatrics + " (carregados em " + sw.Elapsed.TotalSeconds.ToString("0.0") + "s b)");

                    // Signals the matcher that bulk loading has ended. It runs even when the
                    // paging block above caught an exception, because that block logs and
                    // continues.
                    cidIdentification.LoadComplete();
                }
                catch (Exception e)
                {
                    sw.Stop();
                    e.Data.Add("ElapsedMilliseconds", sw.ElapsedMilliseconds);
                    Logger.AddLog(e, EventLogEntryType.Error, false);
                    LogFile.Error(e);
                }
            }
        }

        /// <summary>
        /// Gera o TemplatePC das templates que são eternet e não tem TemplatePC
        /// </summary>
        public static void ConvertTemplates(object state)
        {
            // Users with templates, filtered to active users through the same active-user
            // condition as the loader.
            var dt = DAL.Select("SELECT DISTINCT idUser FROM templates t INNER JOIN users u on u.id = t.idUser WHERE(u.idType = 0 and u.inativo = 0) or(u.idType = 1 and u.DateLimit > @value1) and templatePC is null", DateTime.Now);
            var acessThreshold = Config.Values[Parameters.AccessThreshold, 40];
            var configEnrollQuality = Config.Values[Parameters.EnrollQuality, 30];
            var nconverted = 0;

            foreach (DataRow r in dt.Rows)
            {
         
                var id = Util.GetLong(r["idUser"], 0);
                var converted = false;

                var templates = DAL.List<Templates>("idUser = @value1", null, 0, 0, id);
                // Only templates still lacking a PC template are rebuilt; rows that already have
                // one are left as they are.
                foreach (var t in templates.Where(x => x.templatePC == null))
                {
                    try
                    {
                        var idTemplate = t.id;
                        var imagens = new Bitmap[3];
                        var templatesParaMerge = new List<byte[]>();

                        bool hasSaveImages = true;
                        bool lowQuality = false;

                        // Loads the three digital fingerprint photos (indices 1 to 3) stored for
                        // the template. Each photo is converted to grayscale bytes and run through
                        // template extraction, which reports a quality score.
                        for (int i = 0; i < 3; i++)
                        {
                            imagens[i] = Fotos.Load(idTemplate.Value, Fotos.FotoTipo.DIGITAL, i + 1);
                            if (imagens[i] == null)
                            {
                                hasSaveImages = false;
                                continue;
                            }

                            templatesParaMerge.Add(cidIdentification.TemplateExtract(Templates.MakeBitmapArray(imagens[i]), imagens[i].Width, imagens[i].Height, out int quality));
                            if (quality < configEnrollQuality)
                            {
                                lowQuality = true;
                            }
                        }

                        // Conversion needs all three photos, and every one must reach the
                        // EnrollQuality setting (default 30); otherwise the template is skipped
                        // with a log entry.
                        if (!hasSaveImages)
                        {
                            Logger.AddLog($"Template sem fotos suficientes para gerar a templatePC. ID: " + idTemplate);
                            continue;
                        }

                        if (lowQuality)
                        {
                            Logger.AddLog($"Imagem com baixa qualidade, não será possível gerar templatePC. ID: " + idTemplate);
                            continue;
                        }

                        // The user is removed from the matcher once, before the first merge.
                        // `converted` then marks that the user must be re-added at the end, even
                        // if a later merge fails.
                        if (!converted)
                        {
                            try
                            {
                                cidIdentification.RemoveUser(id);
                                converted = true;
                            }
                            catch (Exception e)
                            {
                                Logger.AddLog("Erro ao remover usuario do Innovatrics");
                                Logger.AddLog(e, EventLogEntryType.Warning, false);
                            }
                        }

                        StatusMerge status;
                        // Merges the three extracted templates into one, using the AccessThreshold
                        // setting; the status is compared by its name.
                        var mergeTemplate = cidIdentification.Merge(templatesParaMerge[0], templatesParaMerge[1], templatesParaMerge[2], out status, acessThreshold);

                        if (status.ToString() != "OK")
                        {
                            Logger.AddLog("Problema ao atualizar a template id: " + t.id.ToString() + " : " + status.ToString());
                        }
                        else
                        {
                            // The merged result is stored as base64 in `templatePC` and saved;
                            // `nconverted` counts only successful saves.
                            t.templatePC = Convert.ToBase64String(mergeTemplate);
                            DAL.Save(t);
                            
                            nconverted++;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.AddLog("Erro ao gerar o template PC da templateID: " + t.id);
                        Logger.AddLog(e, EventLogEntryType.Warning, false);
                        continue;
                    }
                }

                // A user taken out of the matcher is loaded again and passed to `Send`, which
                // re-adds all of the user's templates only when the user is not marked `inativo`.
                if (converted)
                {
                    var user = DAL.Load<Users>(id);

                    Templates.Send(id, !user.inativo);
                }
            }

            if (dt.Rows.Count > 0)
                Logger.AddLog("Foram convertidas com sucesso " + nconverted + " templates");
        }

        #endregion
        #region Métodos

        /// <summary>
        /// Builds one template per string with user 0 and no panic flag, so callers must set the
        /// owner before saving.
        /// </summary>
        public static Templates[] From(params string[] templates)
        {
            var lista = new List<Templates>();
            for (int i = 0; i < templates.Length; i++)
            {
                lista.Add(From(0, false, templates[i]));
            }

            return lista.ToArray();
        }

        /// <summary>
        /// Creates an unsaved template for the user and splits `value` into its device and PC parts
        /// with `Parse`.
        /// </summary>
        public static Templates From(long idUser, bool lPanico, string value)
        {
            var t = new Templates
            {
                idUser = idUser,
                panic = lPanico
            };

            Parse(value, out string device, out string pc);
            t.templatePC = pc;
            t.templateDevice = device;
            return t;
        }

        /// <summary>
        /// Splits a "part|part" string into device and PC templates. A part starting with
        /// "SUNSUzIx" is the device template, and any other part is the PC template. A null value
        /// yields two nulls.
        /// </summary>
        public static void Parse(string value, out string device, out string pc)
        {
            if (value == null)
            {
                device = pc = null;
                return;
            }

            var spl = value.Split('|');

            // The first part decides the initial assignment; the other output is set to null.
            if (spl[0].StartsWith("SUNSUzIx"))
            {
                device = spl[0];
                pc = null;
            }
            else
            {
                pc = spl[0];
                device = null;
            }

            // A second part is read only when there are exactly two parts; it overwrites whichever
            // slot its prefix points to. If both parts are the same kind, the second wins, and
            // with three or more parts only the first is used.
            if (spl.Length == 2)
            {
                if (spl[1].StartsWith("SUNSUzIx"))
                    device = spl[1];
                else
                    pc = spl[1];
            }
        }

        /// <summary>
        /// Returns just the device part of a "device|pc" or single-part string; it is null when no
        /// part carries the device prefix.
        /// </summary>
        public static string ParseDevice(string value)
        {
            Parse(value, out string device, out string pc);
            return device;
        }

        /// <summary>
        /// NÃO ALTERAR (total = 15)
        /// </summary>
        public static void Set(long idUser, long idOperator, string[] values, bool lPanico, string[] templatesImages)
        {
            // Replaces a user's stored templates of one panic kind with `values`. User 0 is
            // ignored, and a null `templatesImages` is treated as empty so later length checks
            // need no null test.
            if (idUser == 0)
                return;

            if (templatesImages == null)
                templatesImages = new string[0];

            var lRemove = new List<Templates>();
            var lInsert = new List<Templates>();
            var lImagensInsert = new List<Bitmap[]>();

            if (values != null)
            {
                // Existing rows of the same panic kind; templates of the other kind are never
                // touched by this call.
                var lDel = DAL.List<Templates>("idUser=" + idUser + (lPanico ? " AND Panic=1" : " AND Panic=0"));

                // With no stored rows, every value is inserted. Where `templatesImages` has an
                // entry at the same index, it is decoded into three bitmaps, or null when that
                // entry is empty.
                if (lDel.Count == 0)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        var t = From(idUser, lPanico, values[i]);
                        lInsert.Add(t);

                        if (templatesImages.Length > i)
                        {
                            if (string.IsNullOrEmpty(templatesImages[i]))
                                lImagensInsert.Add(null);
                            else
                                lImagensInsert.Add(ByteToBitmap(templatesImages[i]));
                        }
                    }
                }
                else if (lDel.Count > 0 && values.Length == 0)
                    lRemove.AddRange(lDel);

                else if (lDel.Count > 0 && values.Length != 0)
                {
                    // A stored row is kept when any '|' part of any value equals its PC or device
                    // template, and is removed otherwise. For stored PC templates P1 and P2 and
                    // values ["D1|P1", "D3|P3"], the P2 row is removed, the P1 row kept and
                    // "D3|P3" inserted.
                    for (int i = 0; i < lDel.Count; i++)
                    {
                        var found = false;
                        for (int j = 0; j < values.Length; j++)
                        {
                            if (values[j].Split('|').Contains(lDel[i].templatePC ?? "") || values[j].Split('|').Contains(lDel[i].templateDevice ?? ""))
                                found = true;
                        }

                        if (!found)
                            lRemove.Add(lDel[i]);
                    }

                    // A value is inserted only when none of its parts matches a stored row; a
                    // value whose parts match no row becomes a new row.
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (lDel.Where(a => values[i].Split('|').Contains(a.templatePC ?? "") || values[i].Split('|').Contains(a.templateDevice ?? "")).Count() == 0)
                        {
                            var t = From(idUser, lPanico, values[i]);
                            lInsert.Add(t);

                            if (templatesImages.Length > i)
                            {
                                if (string.IsNullOrEmpty(templatesImages[i]))
                                    lImagensInsert.Add(null);
                                else
                                    lImagensInsert.Add(ByteToBitmap(templatesImages[i]));
                            }
                        }
                    }
                }
            }

            // Removed rows are deleted with the operator id. Their three digital photos are
            // deleted only when `templatesImages` has an entry at the same index.
            for (int i = 0; i < lRemove.Count; i++)
            {
                DAL.Delete<Templates>(lRemove[i].id.Value, idOperator);

                if (templatesImages.Length > i)
                {
                    for (int j = 0; j < 3; j++)
                        Fotos.Delete(lRemove[i].id.Value, Fotos.FotoTipo.DIGITAL, j + 1);
                }

            }

            // License check against the matcher. The limit applies when the license has no full
            // expiration date (any part is 0) or when it expires later than now. On any exception
            // the check is dropped, with `hasLicenseLimit` kept at whatever value it had reached.
            bool hasLicenseLimit = false;
            int LimitUsers = 0;
            try
            {
                LicenseInformation license = cidIdentification.GetLicense();
                if (license != null)
                {
                    if (license.expirationYear == 0 || license.expirationDay == 0 || license.expirationMonth == 0)
                        hasLicenseLimit = true;
                    else if (new DateTime(license.expirationYear, license.expirationMonth, license.expirationDay) > DateTime.Now)
                        hasLicenseLimit = true;

                    // Counts templates of active users after the deletions above, so rows just
                    // removed no longer take up room in the limit.
                    var linkedUsers = Util.GetInt(DAL.ExecuteScalar("SELECT COUNT(1) \r\n" +
                                           "FROM templates t \r\n" +
                                           "INNER JOIN users u on u.id = t.idUser \r\n" +
                                           "WHERE (u.idType = 0 and u.inativo = 0) or (u.idType = 1 and u.DateLimit > @value1)", DateTime.Now), 0);

                    // Room left under the license: a user limit of 100 with 98 counted templates
                    // leaves 2, so inserting 3 throws and inserts none.
                    LimitUsers = license.userLimit - linkedUsers;
                }
            }
            catch (Exception) { }

            if (hasLicenseLimit && lInsert.Count > LimitUsers)
            {
                Logger.AddLog("O limite de usuários da licença Innovatrics foi atingido.");
                throw new DALException("O limite de usuários da licença Innovatrics foi atingido.");
            }

            for (int i = 0; i < lInsert.Count; i++)
            {
                // Each insert is saved with the operator id; the returned id keys the three photos
                // saved under digital indices 1 to 3, and each bitmap is disposed once saved.
                var newId = DAL.Save(lInsert[i], idOperator, true);

                if (templatesImages.Length > i && lImagensInsert[i] != null)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        Fotos.Save(newId, lImagensInsert[i][j], Fotos.FotoTipo.DIGITAL, j + 1);
                        lImagensInsert[i][j].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Same diff as `Set` for inserts only: stored rows are never removed, and no photos are
        /// handled. Values already present as a PC or device template of the same panic kind are
        /// skipped.
        /// </summary>
        public static void AddTemplates(long idUser, long idOperator, string[] values, bool lPanico)
        {
            if (idUser == 0)
                return;

            var lInsert = new List<Templates>();

            if (values != null)
            {
                var lDel = DAL.List<Templates>("idUser=" + idUser + (lPanico ? " AND Panic=1" : " AND Panic=0"));

                if (lDel.Count == 0)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        var t = From(idUser, lPanico, values[i]);
                        lInsert.Add(t);
                    }
                }
                else if (lDel.Count > 0 && values.Length != 0)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (lDel.Where(a => values[i].Split('|').Contains(a.templatePC ?? "") || values[i].Split('|').Contains(a.templateDevice ?? "")).Count() == 0)
                        {
                            var t = From(idUser, lPanico, values[i]);
                            lInsert.Add(t);
                        }
                    }
                }
            }

            // Same license rule as `Set`, without the null check on the license. Any failure
            // inside the try is swallowed and leaves `hasLicenseLimit` at the value it had
            // reached.
            bool hasLicenseLimit = false;
            int LimitUsers = 0;
            try
            {
                LicenseInformation license = cidIdentification.GetLicense();

                if (license.expirationYear == 0 || license.expirationDay == 0 || license.expirationMonth == 0)
                    hasLicenseLimit = true;
                else if (new DateTime(license.expirationYear, license.expirationMonth, license.expirationDay) > DateTime.Now)
                    hasLicenseLimit = true;

                var linkedUsers = Util.GetInt(DAL.ExecuteScalar("SELECT COUNT(1) \r\n" +
                                      "FROM templates t \r\n" +
                                      "INNER JOIN users u on u.id = t.idUser \r\n" +
                                      "WHERE (u.idType = 0 and u.inativo = 0) or (u.idType = 1 and u.DateLimit > @value1)", DateTime.Now), 0);

                LimitUsers = license.userLimit - linkedUsers;
            }
            catch (Exception) { }

            if (hasLicenseLimit && lInsert.Count > LimitUsers)
            {
                Logger.AddLog("O limite de usuários da licença Innovatrics foi atingido.");
                throw new DALException("O limite de usuários da licença Innovatrics foi atingido.");
            }

            for (int i = 0; i < lInsert.Count; i++)
            {
                var newId = DAL.Save(lInsert[i], idOperator, true);
            }
        }

        /// <summary>
        /// Adds every stored template of the user, of both panic kinds, to the matcher when `ativo`
        /// is true; when false, only the count is logged.
        /// </summary>
        public static void Send(long idUser, bool ativo)
        {
            var l = DAL.List<Templates>("idUser=" + idUser);
            Logger.AddLogDetail($"Alterado {l.Count()} templates do usuário {idUser}");
            if (ativo)
            {
                foreach (var item in l)
                {
                    // Rows with neither encoding are skipped. Otherwise the PC template wins over
                    // the device template, as in `LoadTemplates`.
                    if (!string.IsNullOrEmpty(item.templatePC) || !string.IsNullOrEmpty(item.templateDevice))
                    {
                        string typeTemplate;
                        byte[] compressedTemplate = null;
                        if (!string.IsNullOrEmpty(item.templatePC))
                        {
                            typeTemplate = "TemplatePC";
                            LogFile.Info("Adicionar: Template pc: userid=" + idUser + ", template.id = " + item.id);
                            Logger.AddLog("Adicionar: Template pc: userid=" + idUser + ", template.id = " + item.id);
                            compressedTemplate = Convert.FromBase64String(item.templatePC);
                        }
                        else
                        {
                            typeTemplate = "TemplateDevice";                            
                            LogFile.Info("Adicionar: Template device: userid=" + idUser + ", template.id = " + item.id);
                            Logger.AddLog("Adicionar: Template device: userid=" + idUser + ", template.id = " + item.id);
                            compressedTemplate = Convert.FromBase64String(item.templateDevice);
                        }

                        try
                        {
                            // A template that decodes to zero bytes is reported as invalid. The
                            // error is logged and rethrown, so the remaining templates of the user
                            // are not added.
                            if (compressedTemplate.Length != 0)
                                cidIdentification?.AddTemplate(idUser, compressedTemplate, item.panic);
                            else
                                throw new Exception($"{typeTemplate} com id={item.id} não é válido.");
                        }
                        catch (Exception e)
                        {
                            LogFile.Error(e, "Erro ao adicionar templates");
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the user's templates of one panic kind as "device|pc" strings, the format
        /// `Parse` reads back; a null user id gives null, not an empty array.
        /// </summary>
        public static string[] Get(long? _idUser, bool lPanico)
        {
            if (!_idUser.HasValue)
                return null;

            var l = new List<string>();
            long idUser = _idUser.Value;

            // The user id is a long, so concatenating it into the SQL adds only digits.
            var dt = DAL.Select("SELECT templateDevice,templatePC FROM Templates WHERE idUser=" + idUser + (lPanico ? " AND panic=1" : " AND panic=0"));
            foreach (DataRow dr in dt.Rows)
                l.Add(Util.GetString(dr["templateDevice"], null) + "|" + Util.GetString(dr["templatePC"], null));

            return l.ToArray();
        }

        /// <summary>
        /// Maps a data row to the device model by direct casts: `id`, `idUser`, `finger_type` and
        /// `templateDevice` must exist with exactly those types, or the cast throws.
        /// </summary>
        public static BrileDex.iDAccess.Templates CreateTemplate(DataRowView drv)
        {
            var template = new BrileDex.iDAccess.Templates();
            template.id = (long)drv["id"];
            template.user_id = (long)drv["idUser"];
            template.finger_type = (int)drv["finger_type"];
            template.template = (string)drv["templateDevice"];
            return template;
        }

        /// <summary>
        /// Converts to the device model, returning null when there is no device template to send.
        /// </summary>
        public BrileDex.iDAccess.Templates ConvertDevice(Dictionary<long, long> convertIdsDict)
        {
            if (string.IsNullOrEmpty(templateDevice))
                return null;

            var template = new BrileDex.iDAccess.Templates();
            template.id = this.id.Value;
            // Looks up the user's id on the device side; the dictionary indexer throws when the
            // user has no entry.
            template.user_id = convertIdsDict[this.idUser];
            template.template = this.templateDevice;
            // The panic flag becomes the finger type: 1 for a panic finger, 0 otherwise.
            template.finger_type = this.panic ? 1 : 0;
            return template;
        }

        /// <summary>
        /// NÃO ALTERAR
        /// </summary>
        private static Bitmap[] ByteToBitmap(string image)
        {
            // Decodes one capture of three grayscale fingerprint images. The input is either a
            // single base64 string or three base64 parts joined by '|', which are concatenated;
            // any failure is logged and yields null.
            try
            {
                var img = new byte[] { };

                if (image.IndexOf('|') == -1)
                {
                    img = Convert.FromBase64String(image);
                }
                else
                {
                    var bitmap1 = Convert.FromBase64String(image.Split('|')[0]);
                    var bitmap2 = Convert.FromBase64String(image.Split('|')[1]);
                    var bitmap3 = Convert.FromBase64String(image.Split('|')[2]);
                    img = bitmap1.Concat(bitmap2).Concat(bitmap3).ToArray();
                }

                int width, height;

                // Three fixed total lengths map to known sizes, each being three images of width ×
                // height bytes: 280 × 260 × 3 = 218400, 480 × 320 × 3 = 460800 and 400 × 240 × 3 =
                // 288000.
                if (img.Length == 218400)
                {
                    width = 280;
                    height = 260;
                }
                else if (img.Length == 460800)
                {
                    width = 480;
                    height = 320;
                }
                else if (img.Length == 288000)
                {
                    width = 400;
                    height = 240;
                }
                else
                {
                    // Any other length must start with an 8-byte header: a 32-bit `width` at
                    // offset 0 and a 32-bit `height` at offset 4.
                    width = BitConverter.ToInt32(img, 0);
                    height = BitConverter.ToInt32(img, 4);
                }


                // Each bitmap is created with `height` as its pixel width and `width` as its pixel
                // height; x walks up to `height` and y up to `width`, matching that shape.
                var originalBitMap = new Bitmap(height, width);
                var bitmaps = new Bitmap[3];
                int x = 0, y = 0,z=0;
                int quant = 0;

                // Pixel data starts after the 8-byte header when there is one, and at byte 0 for
                // the three fixed sizes.
                if (img.Length != 460800 && img.Length != 218400 && img.Length != 288000)
                    quant = quant + 8;

                for (int i = quant; i < img.Length; i++)
                {
                    originalBitMap.SetPixel(x++, y, Color.FromArgb(255, img[i], img[i], img[i]));
                    if (x == height)
                    {
                        x = 0;
                        y++;
                    }
                    // When y reaches `width` an image is complete: a copy goes into the next slot,
                    // the working bitmap is disposed, and the loop stops after the third image.
                    if (y == width)
                    {
                        y = 0;
                        z++;
                        bitmaps[z-1] = new Bitmap(originalBitMap);
                        originalBitMap.Dispose();
                        if (z == 3)
                        {
                            break;
                        }
                        // With a header, 8 more bytes are skipped between images before a fresh
                        // working bitmap is started.
                        if (img.Length != 460800 && img.Length != 218400 && img.Length != 288000)
                            i = i + 8;
                        originalBitMap = new Bitmap(height, width);
                    }
                }

                return bitmaps;
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao gerar imagem do template: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes all of the user's templates of both panic kinds, with their three digital photos
        /// each, and then removes the user from the matcher. Returns false on any exception;
        /// deletions made before the failure are not undone here.
        /// </summary>
        public static bool DeleteAll(long idUser, long idOperator)
        {
            try
            {
                var lDel = DAL.List<Templates>("idUser=" + idUser);
                for (int i = 0; i < lDel.Count; i++)
                {
                    for (int j = 0; j < 3; j++)
                        Fotos.Delete(lDel[i].id.Value, Fotos.FotoTipo.DIGITAL, j + 1);

                    DAL.Delete<Templates>(lDel[i].id.Value, idOperator);
                }
                // The null-conditional skips the matcher removal when `cidIdentification` is null,
                // so the database deletion still succeeds.
                cidIdentification?.RemoveUser(idUser);
                
                return true;
            }
            catch(Exception e)
            {
                Logger.AddLog("Erro ao remover templates: " + e.Message);
                return false;
            }
        }

        #endregion
    }
}
