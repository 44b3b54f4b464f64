/*
 * Stores and reads image files on disk for records identified by an id and a category, with an
 * optional sequence number and a reduced-size copy. FileName builds every path from the static
 * Path prefix, and Load, Save, SaveSmall, Delete and FileExists all go through it, so the naming
 * rule lives in one place. Save writes the full image, shrinking most categories to a pixel
 * budget, while SaveSmall writes a thumbnail under a smaller budget; both resize through
 * ResizePhoto. Failures come back as null or false rather than as exceptions.
 */
using System;
using System.IO;
using BrileDex.iDSecure.db;
using System.Drawing;
using System.Drawing.Imaging;

namespace BrileDex.iDSecure.Tools
{
    public class Fotos
    {
        public enum FotoTipo { USUARIO, OPERADOR, AREA, DOCUMENTO, DIGITAL, LOGO, CARTAO, FLOORPLAN, Facial };
        /// <summary>
        /// The limit is on pixel area rather than on side length, so scaling keeps the aspect
        /// ratio.
        /// </summary>
        private const long    maxPixels = 921600;
        private const long    maxPixelsSmall = 160000;

        /// <summary>
        /// Joined directly to the file name with no separator added, so it needs its trailing
        /// separator; when it is null the names resolve relative to the working directory.
        /// </summary>
        public static string Path;

        /// <summary>
        /// LOGO and DIGITAL names carry seq and end in .png, while every other category ignores seq
        /// and ends in .jpg. Example: id 5, DIGITAL, seq 2, small gives Path +
        /// digital-5_2-small.png, and id 5, USUARIO gives Path + usuario-5.jpg.
        /// </summary>
        public static string FileName(long id, FotoTipo tipo, int seq = 0, bool isSmallImage = false)
        {
            var sTipo = tipo.ToString().ToLower();
            var sFile = "";
            if (tipo == FotoTipo.LOGO)
            {
                sFile = Path + sTipo + "-" + id + "_" + seq + (isSmallImage ? "-small" : "") + ".png";
            }
            else if (tipo == FotoTipo.DIGITAL)
            {
                sFile = Path + sTipo + "-" + id + "_" + seq + (isSmallImage ? "-small" : "") + ".png";
            }
            else
            {
                sFile = Path + sTipo + "-" + id + (isSmallImage ? "-small" : "") + ".jpg";
            }

            return sFile;
        }
        public static bool FileExists(long id, FotoTipo tipo, int seq = 0, bool isSmallImage = false)
        {
            return File.Exists(FileName(id, tipo, seq, isSmallImage));
        }
        /// <summary>
        /// Copies the file into a new Bitmap so the Image, which keeps the file open, can be
        /// disposed before returning; the caller owns the result. DIGITAL falls back to a .jpg of
        /// the same name, and a missing or unreadable file gives null, with read errors logged.
        /// </summary>
        public static Bitmap Load(long id, FotoTipo tipo, int seq = 0)
        {
            var filename = FileName(id, tipo, seq);
            try
            {
                if (File.Exists(filename))
                {
                    using (Image img = Image.FromFile(filename))
                    {
                        return new Bitmap(img);
                    }
                }
                else if (tipo == FotoTipo.DIGITAL && File.Exists(filename.Replace(".png", ".jpg")))
                {
                    using (Image img = Image.FromFile(filename.Replace(".png", ".jpg")))
                    {
                        return new Bitmap(img);
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao carregar imagem, o arquivo pode estar corrompido. Arquivo: " + filename + " || Erro:" + e);
                Core.Tools.LogFile.Error(e, "Erro ao carregar imagem, o arquivo pode estar corrompido. Arquivo: " + filename);
                return null;
            }
        }

        /// <summary>
        /// Returns null when Load finds nothing; the loaded bitmap is disposed either way.
        /// </summary>
        public static string GetPhotoBase64(long id, FotoTipo tipo)
        {
            var b64 = "";
            using (Bitmap user = Load(id, tipo))
            {
                if (user != null)
                {
                    b64 = Util.ToBase64String(user, ImageFormat.Jpeg);
                }
                else
                {
                    return null;
                }
            }
            return b64;
        }
        /// <summary>
        /// The full and small files are both deleted first, so a null bitmap just clears them and
        /// returns true; the small copy is written only by SaveSmall.
        /// </summary>
        public static bool Save(long id, Bitmap bmp, FotoTipo tipo, int seq = 0)
        {
            try
            {
                var filename = FileName(id, tipo, seq);
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                var filenameSmall = FileName(id, tipo, seq, true);
                if (File.Exists(filenameSmall))
                {
                    File.Delete(filenameSmall);
                }
                var imgFormat = tipo == FotoTipo.LOGO ? ImageFormat.Png : ImageFormat.Jpeg;
                if (bmp != null)
                {
                    // Quality comes from configuration, 90 when unset, and is applied only when
                    // saving USUARIO images.
                    var qulity = Config.Values[Parameters.UserPhotoQualityLevel, 90];
                    ImageCodecInfo jgpEncoder = GetEncoder(ImageFormat.Jpeg);
                    Encoder myEncoder = Encoder.Quality;
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, qulity);
                    myEncoderParameters.Param[0] = myEncoderParameter;
                    switch (tipo)
                    {
                        case FotoTipo.DIGITAL:
                        case FotoTipo.FLOORPLAN:
                            break;
                        default:
                            // Example: 2000 x 1000 is 2,000,000 pixels, over the limit, so
                            // ResizePhoto scales each side by about 0.679 to 1357 x 678. That copy
                            // is saved and the method returns early, so the original is not
                            // written over it.
                            if (bmp.Width * bmp.Height > maxPixels)
                            {
                                using (Bitmap newImg = ResizePhoto(bmp, maxPixels))
                                {
                                    if (tipo == FotoTipo.USUARIO)
                                    {
                                        newImg.Save(filename, jgpEncoder, myEncoderParameters);
                                    }
                                    else
                                    {
                                        newImg.Save(filename, imgFormat);
                                    }
                                }
                                return true;
                            }
                            break;
                    }
                    if (tipo == FotoTipo.USUARIO)
                    {
                        bmp.Save(filename, jgpEncoder, myEncoderParameters);
                    }
                    else
                    {
                        bmp.Save(filename, imgFormat);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.AddLog(e, System.Diagnostics.EventLogEntryType.Warning, false);
                return false;
            }
        }

        /// <summary>
        /// Always resized against the small budget and written as JPEG, whatever the category; an
        /// image already under the budget is still copied at its own size. A null bitmap only
        /// removes the existing small file.
        /// </summary>
        public static bool SaveSmall(long id, Bitmap bmp, FotoTipo tipo, int seq = 0)
        {
            try
            {
                var filename = FileName(id, tipo, seq, true);
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                if (bmp != null)
                {
                    using (Bitmap newImg = ResizePhoto(bmp, maxPixelsSmall))
                    {
                        newImg.Save(filename, ImageFormat.Jpeg);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.AddLog(e, System.Diagnostics.EventLogEntryType.Warning, false);
                return false;
            }
        }
        /// <summary>
        /// Scales both sides by the square root of the area ratio, truncating, so the new area
        /// lands at or just under the limit; always returns a new Bitmap for the caller to dispose.
        /// </summary>
        private static Bitmap ResizePhoto(Bitmap bmp, long maxPixelsArea)
        {
            var w = bmp.Width;
            var h = bmp.Height;
            var squareSize = bmp.Width * bmp.Height;

            if (squareSize > maxPixelsArea)
            {
                var scale = Math.Sqrt((double)maxPixelsArea / (double)squareSize);
                w = (int)(scale * w);
                h = (int)(scale * h);
            }


            var img = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(img))
            {
                g.DrawImage(bmp, 0, 0, w, h);
            }

            return img;
        }

        /// <summary>
        /// Returns null when no installed encoder matches the format.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                    return codec;
            }
            return null;
        }
        /// <summary>
        /// Removes only the full-size file and leaves the -small copy; a missing file counts as
        /// success, and any IO error returns false.
        /// </summary>
        public static bool Delete(long id, FotoTipo tipo, int seq = 0)
        {
            try
            {
                var filename = FileName(id, tipo, seq);
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
