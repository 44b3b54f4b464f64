/*
 * Loads a user, checks the configured card printer through the dxp01sdk bidirectional interface,
 * prints that user's card and reports the outcome as a StatusResult. PrintUserCards and
 * PrintUserCard both go through PrintCard, which signals failure only by throwing. Their catch
 * blocks turn those exceptions into error results through ServerError, which also sets the HTTP
 * status on the current WCF web response. PrintCard opens an SDK job before sending the page, then
 * waits on and ends that job or cancels it, and unbinds the printer in a finally block.
 * ValidateHeaders adds cross-origin and ETag headers to the current response.
 */
using System;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceModel;

using System.Drawing.Imaging;
using System.Drawing.Printing;

using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;


using BrileDex.Core.Resources;
using BrileDex.iDAccess;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json.Bson;

using System.Drawing.Text;
using System.Linq.Expressions;
using BrileDex.iDSecure.Access;
using BrileDex.Core.Printer.Card;
using BrileDex.Core.Printer;

using dxp01sdk;

namespace BrileDex.iDSecure.Access
{
    public class PrinterServices : IPrinterServices
    {
        /// <summary>
        /// Prints one card per id in array order and stops at the first failure; cards printed
        /// before it stay printed, and the whole call returns the error. An empty array returns OK
        /// without touching the printer. A null array fails inside the try and comes back through
        /// ServerError.
        /// </summary>
        public StatusResult PrintUserCards(long[] userIds)
        {
            StatusResult result;
            try
            {
                for (int i = 0; i < userIds.Length; i++)
                {
                    PrintCard(userIds[i]);
                    // Each card adds one second of pause on top of printing, so five ids add five
                    // seconds.
                    System.Threading.Thread.Sleep(1000); // Atraso para imprimir na sequência correta
				}

                result = new StatusResult((int)System.Net.HttpStatusCode.OK, "OK", 0, null);
            }
            catch (Exception ex)
            {
                result = ServerError(ex);
            }

            return result;
        }

        public long GetUserId()
        {
            // Returns the highest ID in Users, passed through Util.GetLong with 0 as its second
            // argument.
            return BrileDex.Util.GetLong(DAL.ExecuteScalar(@"SELECT MAX(ID) FROM Users"), 0);
        }

        /// <summary>
        /// Prints the card of the user with the highest ID, found with the same query GetUserId
        /// uses.
        /// </summary>
        public StatusResult PrintUserCard()
        {
            // This lookup runs before the try, so a database exception here reaches the caller
            // directly and is not turned into a StatusResult.
            long userId = Util.GetLong(DAL.ExecuteScalar(@"SELECT MAX(ID) FROM Users"), 0);

            StatusResult result;

            try
            {
                PrintCard(userId);
                result = new StatusResult((int)System.Net.HttpStatusCode.OK, "OK", 0, null);
            }
            catch (Exception e)
            {
                result = ServerError(e);
            }

            return result;

		}

        /// <summary>
        /// Builds and prints one card for userId. Inside the try block, a failure is logged with
        /// the printer name, any SDK job that was opened is cancelled, and the exception is
        /// rethrown to the caller.
        /// </summary>
        private void PrintCard(long userId)
        {
		    // The numbered AddLog calls mark progress through the method, so the last number in
		    // the log shows how far a failed print got.
		    iDSecure.Tools.Logger.AddLog("10");
		    Users user = BrileDex.iDSecure.db.DAL.Load<Users>(BrileDex.Util.GetLong(userId, 0), true);
		    // When the user has no FotoImage, foto is set to a fixed embedded value before the
		    // card document is built from this user.
		    if(user.FotoImage == null)
		    {
			    user.foto = "/9j/4AAQSkZJRgABAQEAYABgAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCADhASwDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD06iiiuozCiiigAooooAKKKKACiiigAooooAKKKKACiiigAoq1bafPdcgbU/vNWtBpNvFguPMb1bp+VS5pFJGEkUkpwiM30FW4tIuZeWCxj/aOa6AIFGFAA9qdWbm2HKZKaJFj95IxPtxRPp9lbQM7l/b5uprUFYWsrL9oViD5ePl9M96SbbtcbSRnUUg6UtbkBRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUDDkkADJPQetbNjpQQCWcAt2TsKXSrHYouJRlz93PYeta1Yzl0RSQgAAwO1LRRUFBRRRQAUx40lQq6hlPUGn0UAc9f6cbU705iP/jtUK65lDKVYZB4IrndQsjazbkz5TdPY+laQnfRkNFOiiitSQooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAqezgFxdpGfu9W+gqCtXREzJK57ACpk7IaNkABQBwBTqKKwNAooooAKKKKACiiigAqKeFZ4WjfoR+VS0UAcjLG0Mrxt1U4ptaGsxhbxWH8S81n10Rd1czYUUUUxBRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFbGhf8t/8AgP8AWsetjQuk59x/Wpn8JS3NiiiisCwooooAKKKKACiiigAooooAw9bH7+I/7J/nWXWrrn+th+hrKreHwmbCiiiqEFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQMBW1ogwkx9x/KsWtrRf8AUzf739KipsNbmtRRRWJYUUUUAFFFFABRRRQAUUUUAYmu/wCth+hrKrV13/Ww/Q1lVtDYzYUUUVYgooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACtrRP9TL/vf0rGVSzBR1JxXQ2FmbRHUuG3EHgVFR6WKitS9RRRWJYUUUUAFFFFABRRRQAUUUUAYmu/62H6GsqtvVrWWfbImNsaknJrEzmtoPQhhRRRVkhRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUDHIcSKR2INdYOlcjnHNdZEd0SN6qD+lZVCoklFFFZlBRRRQAUUUUAFFFFABRRRQBXuzi0mP+wf5Vy9dNqLbbCY/7OK5mtaZEgooorQkKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAPSul0+XzbGI9wMH8K5qtLR52W4aAn5GG4exqJq6KRvUUlLWJYUUUUAFFFFABRRRQAUUUUAZusSbLPZ3dgP61g1d1O4M10V/gjyo+tUq3grIhhRRRVEhRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFTWkhjvIWH94VDQCVYMOq8ik1oNHYDpRUcMglhRwcggGpK5zQKKKKACiiigAooooAKa7BEZj2GadVHVJvKs3GeX+UUJXYHOlizMx7nNFFFdJmFFFFAgooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigDZ0e6yhgcjcOV+la9cijvG6uhwyng11iZ2LnrisZqzLTHUUUVBQUUUUAFFFFABXP6vcCW4EanKx/wA63JTtic+ik1yec8nqeaumtbkyYUUUVsQFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUUAFFFFADoxunjXPVh/OuurlbVd15CP9sV1VZVNy4hRRRWZQUUUUAFFFFAEU3EEn+6f5VyldVcf8e0v+4f5VyorSmRLcKKKK1JCiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiinwIZLmNAM5YfzoegzastLSLy5nZjIOcA8CtOkHAxRXM3fUtIWiiigYUUUUAFFFFADHQOjIejDBrn9RshaSKUJKN69jXR1mazGXtAwH3WBNVF2YmYVFAorczCiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooGFFGKfFDJO22NCx9qNgGVpaPDvuWlI4QcfWprfRhkG4b/gK1qRQxwrtjUKPaspTTVkUkSUUUVmUFFFFABRRRQAUUUUAFRTxCaF4z0YYqWigDkGUoxUjkHFJXSXOm29zksu1j/EKybjSZ4MlP3ie3WtozXUixRooOVOCMH0NFWIKKKKBBRRRQAUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAUUUqo0jbEUsx7CgYlOihlnfbEpY98dq1LXRicNcH/AIAP61rRQxwoEjUKvoKzdS2xSRl2ujAYa4O7/ZFascSRLtRQo9BT6Kzbb3HYKKKKQwooooAKKKKACiiigAooooAKKKKACiiigCtcWMFyCHQbj/EODWRcaRLCN0X7xf1roKKak0Kxx5BUkMCCOxorp7iyguR+8T5v7w61kXOkzQgtH+8QenUf41qpp7k8pn0UEEHBGD6UVZIUUUUAFFFFABRRRQAUUUUAFFFFABRRRQAdhWrov3pvoKKKmew0bXYUtFFYGgUUUUCQUUUUDCiiigAooooAKKKKACiiigAooooAKKKKACiiigAo70UUAcxqH/H9L+FVqKK6FsZhRRRTEFFFFABRRRQB/9k=";
		    }
		    iDSecure.Tools.Logger.AddLog("20");
		    // printerName comes from the stored card settings, while magstripe, checkSupplies and
		    // jobCompletion come from the PrinterConfiguration instance.
		    BrileDex.Core.Printer.Card.CardSettings cardSettings = SystemConfig.Load().cardSettings;
		    BrileDex.Core.Printer.Card.PrinterConfiguration configuration = BrileDex.Core.Printer.Card.PrinterConfiguration.CreateInstance();
		    iDSecure.Tools.Logger.AddLog("30");

            // These are declared outside the try so that catch and finally can reach them. jobid
            // stays 0 until StartJob returns, and later steps treat 0 as no job opened.
            BidiSplWrap bidi = null;
            int jobid = 0;

            try
            {
                if (string.IsNullOrEmpty(cardSettings.printerName))
                    throw new Exception(Localization.Translate("ErrorPrinterNameNotSet"));

                // The name must match an installed Windows printer exactly and case-sensitively,
                // so "Card Printer" does not match "card printer".
                PrinterSettings.StringCollection installedPrinters = PrinterSettings.InstalledPrinters;
                bool printerNameExists = false;
                for (int i = 0; i < installedPrinters.Count; i++)
                {
                    if (cardSettings.printerName == installedPrinters[i])
                    {
                        printerNameExists = true;
                        break;
                    }
                }
                iDSecure.Tools.Logger.AddLog("40");
			    if (!printerNameExists)
                    throw new Exception(Localization.Translate("ErrorPrinterNotFound"));
			    iDSecure.Tools.Logger.AddLog("50");

                bidi = new BidiSplWrap();
			    iDSecure.Tools.Logger.AddLog("60");
                // Binds the bidirectional channel to the named printer; the matching UnbindDevice
                // call is in finally.
                bidi.BindDevice(cardSettings.printerName);
			    iDSecure.Tools.Logger.AddLog("70");
                // The result of the SDK version query is discarded.
                bidi.GetPrinterData("\\Printer.SDK:Version");
			    iDSecure.Tools.Logger.AddLog("80");
			    iDSecure.Tools.Logger.AddLog("90");
                string xmlStatus = bidi.GetPrinterData("\\Printer.PrinterOptions2:Read");
			    iDSecure.Tools.Logger.AddLog("100");
                // The options XML gives both the current status and the installed options. Only
                // "Ready" and "Busy" let printing continue; any other status aborts with that
                // status in the message before a job is opened.
                PrinterOptionsValues stat = dxp01sdk.Util.ParsePrinterOptionsXML(xmlStatus);
                if (stat._printerStatus != "Ready" && stat._printerStatus != "Busy")
                    throw new Exception(cardSettings.printerName + " is not ready. status: " + stat._printerStatus);
			    iDSecure.Tools.Logger.AddLog("110");
                // When the configuration asks for magstripe, the printer's magstripe option text
                // must contain "ISO"; otherwise this check is skipped.
                if (configuration.magstripe && !stat._optionMagstripe.Contains("ISO"))
                    throw new Exception(cardSettings.printerName + " does not have an ISO magnetic stripe unit installed.");
			    iDSecure.Tools.Logger.AddLog("120");

                string JOB_TYPE_NAME = String.Empty;
                // Opens an SDK job, passing checkSupplies and an empty job type name. A nonzero id
                // means the job must later be ended or cancelled.
                jobid = dxp01sdk.Util.StartJob(bidi, configuration.checkSupplies, JOB_TYPE_NAME);

                iDSecure.Tools.Logger.AddLog("130");
			    // The card document is built from the printer configuration, the card settings and
			    // the loaded user.
			    BrileDex.Core.Printer.Card.PrintCard pd = new BrileDex.Core.Printer.Card.PrintCard(configuration, cardSettings, user);
			    iDSecure.Tools.Logger.AddLog("140");
			    iDSecure.Tools.Logger.AddLog("140.5");
			    // StandardPrintController sends pages to the printer without showing a print
			    // progress dialog.
			    pd.PrintController = new StandardPrintController();
			    iDSecure.Tools.Logger.AddLog("141");
			    // The handlers must be attached before Print, which raises BeginPrint first and
			    // then QueryPageSettings and PrintPage for each page.
			    pd.BeginPrint += pd.OnBeginPrint;
			    iDSecure.Tools.Logger.AddLog("142");
			    pd.QueryPageSettings += pd.OnQueryPageSettings;
			    iDSecure.Tools.Logger.AddLog("143");
			    pd.PrintPage += pd.OnPrintPage;
			    iDSecure.Tools.Logger.AddLog("144");
                pd.Print();
			    iDSecure.Tools.Logger.AddLog("150");

                if (jobid != 0)
                {
			        iDSecure.Tools.Logger.AddLog("160");
                    // After the page is spooled, waits on the printer's Windows job through the
                    // SDK; EndJob then closes the SDK job that StartJob opened.
                    dxp01sdk.Util.WaitForWindowsJobID(bidi, cardSettings.printerName);
			        iDSecure.Tools.Logger.AddLog("170");
                    bidi.SetPrinterData("\\Printer.Print:EndJob:Set");
			        iDSecure.Tools.Logger.AddLog("180");
			    }

                iDSecure.Tools.Logger.AddLog("190");
                if (configuration.jobCompletion)
                {
			        iDSecure.Tools.Logger.AddLog("200");
                    // When jobCompletion is set, polls the SDK with jobid, so the call returns
                    // only after the SDK reports the job finished.
                    dxp01sdk.Util.PollForJobCompletion(bidi, jobid);
			        iDSecure.Tools.Logger.AddLog("210");
                }
			    iDSecure.Tools.Logger.AddLog("220");
            }
            catch (BidiException ex)
            {
                iDSecure.Tools.Logger.AddLog("Error1:" + cardSettings.printerName + "|" + ex.Message);
                // The SDK exception carries its own job id and error code, and these go to
                // CancelJob in place of the local jobid.
                dxp01sdk.Util.CancelJob(bidi, ex.PrinterJobID, ex.ErrorCode);
                throw ex;
            }
            catch (Exception ex)
            {
                iDSecure.Tools.Logger.AddLog("Error2:" + cardSettings.printerName + "|" + ex.Message);
                // Failures before StartJob leave jobid at 0, so there is no job to cancel.
                if (jobid != 0)
                    dxp01sdk.Util.CancelJob(bidi, jobid, 0);
                throw ex;
            }
            finally
            {
                // bidi is set as soon as the wrapper is created, so unbinding runs on success and
                // after any failure from BindDevice onward.
                if (bidi != null)
                    bidi.UnbindDevice();
            }
        }

        /// <summary>
        /// A non-null ex takes the first branch. It returns a 400 StatusResult whose message is the
        /// translated CardPrinterError text, then ": ", then ex.Message, and it sets 400 on the
        /// current web response.
        /// </summary>
        public StatusResult ServerError(Exception ex)
        {
            string result = Localization.Translate("CardPrinterError") + ": " + ex.Message; ;
            if (ex != null)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                return new StatusResult((int)System.Net.HttpStatusCode.BadRequest, result, 0, string.Empty);
            }
            else if (ex is BidiException)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                return new StatusResult((int)System.Net.HttpStatusCode.BadRequest, result, 0, string.Empty);
            }
            else
            {
                if (ex.Message.Contains("Authorization") || ex.Message.Contains("Token"))
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                    return new StatusResult((int)System.Net.HttpStatusCode.Unauthorized, result, 0, string.Empty);
                }

                if (ex.InnerException != null && ex.InnerException.Message.ToUpper() == "ACESSO NEGADO!")
                {
                    Logger.AddLog("ACESSO NEGADO: Tentativa de execução de ação indisponível.");
                    WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                    return new StatusResult((int)System.Net.HttpStatusCode.InternalServerError, Localization.Translate("NoPermission"), 0, string.Empty);
                }

                Logger.AddLog("ERRO: " + ex.Message + "\r\n" + ex.StackTrace);
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                return new StatusResult((int)System.Net.HttpStatusCode.InternalServerError, Localization.Translate("InternalError"), 0, string.Empty);
            }
        }

        /// <summary>
        /// Allows any origin and the listed methods for cross-origin calls. It gives each response
        /// a new GUID as its ETag, wrapped in double quotes as HTTP ETag syntax requires, so no two
        /// responses share an ETag.
        /// </summary>
        public static void ValidateHeaders()
        {
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS, PUT, DELETE");
            WebOperationContext.Current.OutgoingResponse.ETag = "\"" + Guid.NewGuid() + "\"";
        }
    }
}
