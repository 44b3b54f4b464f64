// Stand-in for the dxp01sdk card-printer SDK (bidirectional spooler wrapper): an in-memory card printer that records what it is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace dxp01sdk
{
	public class BidiException : Exception
	{
		public BidiException(string message, int printerJobID, int errorCode) : base(message)
		{
			PrinterJobID = printerJobID;
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; }

		public int PrinterJobID { get; }
	}

	public class PrinterOptionsValues
	{
		public string _printerStatus;
		public string _optionMagstripe;
	}

	/// <summary>Connection to a card printer; each printer (by name) keeps the history of what it was sent.</summary>
	public class BidiSplWrap
	{
		private class PrinterState
		{
			public readonly List<string> History = new List<string>();
			public int LastJobId;
			public int OpenJobId;
			public readonly HashSet<int> EndedJobs = new HashSet<int>();
		}

		private static readonly Dictionary<string, PrinterState> printers = new Dictionary<string, PrinterState>(StringComparer.OrdinalIgnoreCase);

		private string printerName;

		public void BindDevice(string printerName)
		{
			if (string.IsNullOrEmpty(printerName))
				throw new BidiException("Impressora não informada", 0, 0);
			this.printerName = printerName;
			Record("BindDevice");
		}

		public void UnbindDevice()
		{
			if (printerName != null)
				Record("UnbindDevice");
			printerName = null;
		}

		public string GetPrinterData(string key)
		{
			var st = State();
			lock (printers)
			{
				st.History.Add("GetPrinterData " + key);
				switch (key)
				{
					case "\\Printer.SDK:Version":
						return "stand-in";
					case "\\Printer.PrinterOptions2:Read":
						return "<PrinterInfo2><PrinterStatus>" + (st.OpenJobId != 0 ? "Busy" : "Ready") + "</PrinterStatus>"
							+ "<OptionMagstripe>None</OptionMagstripe></PrinterInfo2>";
					default:
						throw new BidiException("Consulta não suportada pela impressora: " + key, st.OpenJobId, 0);
				}
			}
		}

		public void SetPrinterData(string key)
		{
			var st = State();
			lock (printers)
			{
				st.History.Add("SetPrinterData " + key);
				if (key == "\\Printer.Print:EndJob:Set" && st.OpenJobId != 0)
				{
					st.EndedJobs.Add(st.OpenJobId);
					st.OpenJobId = 0;
				}
			}
		}

		internal int StartJob(bool checkSupplies, string jobTypeName)
		{
			var st = State();
			lock (printers)
			{
				if (st.OpenJobId != 0)
					throw new BidiException("Impressora ocupada com o trabalho " + st.OpenJobId, st.OpenJobId, 0);
				st.OpenJobId = ++st.LastJobId;
				st.History.Add($"StartJob {st.OpenJobId} checkSupplies={checkSupplies} type={jobTypeName}");
				return st.OpenJobId;
			}
		}

		internal bool IsEnded(int jobId)
		{
			var st = State();
			lock (printers)
			{
				return st.EndedJobs.Contains(jobId);
			}
		}

		internal void Cancel(int jobId, int errorCode)
		{
			if (printerName == null)
				return;
			var st = State();
			lock (printers)
			{
				st.History.Add($"CancelJob {jobId} error={errorCode}");
				if (st.OpenJobId == jobId)
					st.OpenJobId = 0;
			}
		}

		internal void Record(string what)
		{
			var st = State();
			lock (printers)
			{
				st.History.Add(what);
			}
		}

		private PrinterState State()
		{
			if (printerName == null)
				throw new BidiException("Impressora não conectada", 0, 0);
			lock (printers)
			{
				if (!printers.TryGetValue(printerName, out var st))
					printers[printerName] = st = new PrinterState();
				return st;
			}
		}
	}

	public static class Util
	{
		public static PrinterOptionsValues ParsePrinterOptionsXML(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return new PrinterOptionsValues
			{
				_printerStatus = doc.DocumentElement["PrinterStatus"]?.InnerText ?? "",
				_optionMagstripe = doc.DocumentElement["OptionMagstripe"]?.InnerText ?? ""
			};
		}

		public static int StartJob(BidiSplWrap bidi, bool checkSupplies, string jobTypeName)
		{
			return bidi.StartJob(checkSupplies, jobTypeName);
		}

		public static void WaitForWindowsJobID(BidiSplWrap bidi, string printerName)
		{
			// Only records the call and returns at once, whereas the SDK's helper waits for the
			// spooler to report a Windows job for the printer.
			bidi.Record("WindowsJobID " + printerName);
		}

		public static void PollForJobCompletion(BidiSplWrap bidi, int jobId)
		{
			// Checks only once, throwing unless the job was already ended through SetPrinterData;
			// the SDK's helper instead keeps querying the printer for the job's status until it
			// finishes.
			if (!bidi.IsEnded(jobId))
				throw new BidiException("Trabalho " + jobId + " não foi finalizado", jobId, 0);
			bidi.Record("JobCompleted " + jobId);
		}

		public static void CancelJob(BidiSplWrap bidi, int jobId, int errorCode)
		{
			bidi?.Cancel(jobId, errorCode);
		}

		/// <summary>Print ticket as the program validated it (System.Printing.PrintTicket, taken as object: the stubs do not reference WPF printing).</summary>
		public static void DisplayPrintTicket(object printTicket)
		{
			Console.WriteLine("PrintTicket: " + printTicket);
		}
	}
}
