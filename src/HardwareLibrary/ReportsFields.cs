/*
 * Keeps the settings and last result of report requests, builds the XML report request on the
 * integrator's DocRequest, and sends it through the integrator's GetRequest. ReportOpenBatch and
 * ReportHistory first build a request document, then getReportRequest sends it, puts the reply in
 * ReportData and sets ResultsFields.ResultStatus. The ToFile methods set the file name, and for
 * transactions the date range, through the integrator's ReportsFields. They delete any old file,
 * run the report, then write ReportData to the file and empty it. Customer mode sends batch
 * reports to the integrator's Customer object and skips the file write.
 */
using System;
using System.Xml;
using Messaging;
using CipDevice.Interface;
using System.Runtime.InteropServices;

namespace HardwareLibrary
{
	/// <summary>
	/// With ClassInterfaceType.None, COM clients reach this class only through IReportsFields.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class ReportsFields : IReportsFields
	{
		private const string DATE_TIME_END = "DateTimeEnd";
		private const string DATE_TIME_START = "DateTimeStart";
		private const string TRANS_CURRENT = "TransCurrent";
		private const string TRANS_HISTORY = "TransHistory";

		private readonly IEasyIntegrator _easyIntegrator;

		private string _dateTimeStart = string.Empty;
		private string _dateTimeEnd = string.Empty;
		private string _reportData = string.Empty;
		private string _reportFileName = string.Empty;
		/// <summary>
		/// Sent as the TransCurrent attribute of a history request; Clear resets it to false.
		/// </summary>
		private bool IncludeOpenBatchInHistory;

		public ReportsFields(IEasyIntegrator easyIntegrator)
		{
			_easyIntegrator = easyIntegrator;
			Clear();
		}

		public string DateTimeStart
		{
			get { return _dateTimeStart; }
			set { _dateTimeStart = value; }
		}

		public string DateTimeEnd
		{
			get { return _dateTimeEnd; }
			set { _dateTimeEnd = value; }
		}

		public string ReportData
		{
			get
			{
				return _reportData;
			}
			set
			{
				_reportData = value;
			}
		}

		public string ReportFileName
		{
			get
			{
				// GetFileName returns the whole string when it has no directory part, so a bare
				// name like "batch.txt" gets ConfigFields.UserPath put in front, while a path with
				// folders is only sanitized.
				string fileName = System.IO.Path.GetFileName(_reportFileName);

				return fileName.Equals(_reportFileName) ? StaticMethods.SanitizePath(_easyIntegrator.ConfigFields.UserPath + fileName) : StaticMethods.SanitizePath(_reportFileName);
			}
			set
			{
				_reportFileName = value;
			}
		}

		private bool getReportRequest(IEasyIntegrator easyIntegrator)
		{
			bool stat = false;
			try
			{
				ReportData = easyIntegrator.GetRequest(true);
				// A reply counts as success only outside customer mode; in customer mode the
				// status is false even when the request succeeded.
				stat = !easyIntegrator.ConfigFields.inCustomerMode();
			}
			catch (Exception e)
			{
				easyIntegrator.Log.log(string.Format("Exception in ReportsFields.getReportRequest : {0}", e.Message), Verbosity.exception);
				// On failure ReportData holds the exception text instead of a reply.
				ReportData = e.Message;
			}

			easyIntegrator.ResultsFields.ResultStatus = stat;
			return stat;
		}

		private bool generalReportOpenBatch()
		{
		  // Customer mode passes the open-batch report to the customer handler.
		  if (_easyIntegrator.ConfigFields.inCustomerMode())
				return _easyIntegrator.Customer.customReport(true);
		  else
		  {
				return ReportOpenBatch();
		  }
		}
		public bool ReportOpenBatchToFile(string fileName)
		{
			bool stat = false;
			try
			{
				_easyIntegrator.ReportsFields.ReportFileName = fileName;
				if (string.IsNullOrWhiteSpace(_easyIntegrator.ReportsFields.ReportFileName))
					throw new Exception("Undefined ReportFileName");

				try
				{
					// A file that cannot be deleted is only logged; the StreamWriter below then
					// overwrites it.
					if (System.IO.File.Exists(_easyIntegrator.ReportsFields.ReportFileName))
						System.IO.File.Delete(_easyIntegrator.ReportsFields.ReportFileName);
				}
				catch (Exception e)
				{
					_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.ReportOpenBatchToFile : {0}",e.Message), Verbosity.exception);
				}

				var _Pax = _easyIntegrator.TheDevice as IPax;

				// Pax devices get no open-batch report: the failure is set in ResultsFields and
				// returned before any request is sent.
				if (_Pax != null)
				{
					_easyIntegrator.ResultsFields.ResultStatus = false;
					_easyIntegrator.ResultsFields.ResultMessage = ReportData = "Feature Not Suported";
					return _easyIntegrator.ResultsFields.ResultStatus;
				}
				stat = generalReportOpenBatch();
				if (!_easyIntegrator.ConfigFields.inCustomerMode())
				{
					// The file is written whatever stat is, so after a failed request it holds the
					// error text from getReportRequest; ReportData is then emptied.
					using (System.IO.StreamWriter sw = new System.IO.StreamWriter(_easyIntegrator.ReportsFields.ReportFileName))
					{
						sw.Write(_easyIntegrator.ReportsFields.ReportData);
						_easyIntegrator.ReportsFields.ReportData = "";
						sw.Flush();
						sw.Close();
					}
				}
				
			}
			catch (Exception e)
			{
				ReportData = e.Message;
				stat = false;
			}
			_easyIntegrator.ResultsFields.ResultStatus = stat;
			return stat;
		}

		public bool ReportTransactionsToFile(string fileName, string fromDate, string toDate)
		{
			bool stat;
			try
			{
				_easyIntegrator.ReportsFields.ReportFileName = fileName;
				// The dates must be set before ReportTransactions runs, since the history request
				// reads them from the properties.
				_easyIntegrator.ReportsFields.DateTimeStart = fromDate;
				_easyIntegrator.ReportsFields.DateTimeEnd = toDate;
				if (string.IsNullOrWhiteSpace(_easyIntegrator.ReportsFields.ReportFileName))
					throw new Exception("Undefined ReportFileName");

				try
				{
					if (System.IO.File.Exists(_easyIntegrator.ReportsFields.ReportFileName))
						System.IO.File.Delete(_easyIntegrator.ReportsFields.ReportFileName);
				}
				catch (Exception e)
				{
					_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.ReportTransactionsToFile : {0}",e.Message), Verbosity.exception);
				}

				stat = _easyIntegrator.ReportTransactions();
				if (!_easyIntegrator.ConfigFields.inCustomerMode())
				{
					System.IO.StreamWriter sw = new System.IO.StreamWriter(_easyIntegrator.ReportsFields.ReportFileName);
					sw.Write(_easyIntegrator.ReportsFields.ReportData);
					_easyIntegrator.ReportsFields.ReportData = "";
					sw.Close();
				}
				
			}
			catch (Exception e)
			{
				ReportData = e.Message;
				stat = false;
			}
			_easyIntegrator.ResultsFields.ResultStatus = stat;
			return stat;
		}

		public bool ReportOpenBatch()
		{
			bool stat;
			try
			{
				prepareReportCurrentBatch();
				stat = getReportRequest(_easyIntegrator);
			}
			catch (Exception e)
			{
				_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.ReportOpenBatch : {0}",e.Message), Verbosity.exception);
				stat = false;
			}
			return stat;
		}

		private void prepareReportCurrentBatch()
		{
			try
			{
				_easyIntegrator.DocRequest = new XmlDocument();
				XmlElement docElem = _easyIntegrator.DocRequest.CreateElement("", "Document", "");

				docElem.SetAttribute("Command", "", "Report");

				_easyIntegrator.CommunicationFields.setServerID(docElem);
				_easyIntegrator.DocRequest.AppendChild(docElem);

				XmlElement paramsElem = _easyIntegrator.DocRequest.CreateElement("", "Params", "");
				paramsElem.SetAttribute("Command", "Report");
				// bool.ToString() gives "True" or "False", so this asks for the current batch only
				// (CB=True, TransHistory=False).
				paramsElem.SetAttribute("CB", true.ToString());
				paramsElem.SetAttribute(TRANS_HISTORY, false.ToString());
				docElem.AppendChild(paramsElem);
			}
			catch (Exception e)
			{
				_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.prepareReportCurrentBatch : {0}",e.Message), Verbosity.exception);
				throw;
			}
		}

		public bool ReportHistory()
		{
			try
			{
				prepareReportHistory();
				return getReportRequest(_easyIntegrator);
			}
			catch (Exception e)
			{
				_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.ReportHistory : {0}",e.Message), Verbosity.exception);
				return false;
			}
		}

		/// <summary>
		/// Puts a date string into the form the CIP server expects. With a time, a missing seconds
		/// part is added and "MM-dd-yyyy HH:mm" becomes "yyyy-MM-dd HH:mm:00". Without a time,
		/// "yyyy-MM-dd" becomes "MM-dd-yyyy". Strings already in the target form pass through
		/// unchanged, so calling it again on its output changes nothing. An empty string has no ':'
		/// or '-' and is returned as it is.
		/// </summary>
		private string fixDateFormatForCipServer(string s)
		{
			string old = s;
			try
			{
				bool includesTime = s.Contains(":");
				if(includesTime)
				{
					if(s.Contains(":"))
					{
						int ind = s.IndexOf(':');
						// Only one colon means hours and minutes only, so ":00" seconds is added.
						if ( !s.Substring(ind+1).Contains(":"))
							s += ":00";
					}
					if (s.IndexOf('-') == 2) // US date
					{
						// A '-' at index 2 marks month-first order; the year at 6..9 is moved to
						// the front and the time from index 10 on is kept.
						s = s.Substring(6, 4) + "-" + s.Substring(0, 5) + s.Substring(10);
					}
				}
				else
				{
					if (s.IndexOf('-') == 4) // ISO
					{
						// A '-' at index 4 marks year-first order; "MM-dd" at 5..9 is moved ahead
						// of the year.
						s = s.Substring(5, 5) + "-" + s.Substring(0, 4) + s.Substring(10);
					}
				}

				old = s;
				return s;
			}
			catch (Exception e)
			{
				_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.fixDateFormatForCipServer : {0}", e.Message), Verbosity.exception);
				// A string too short for Substring throws and goes back unchanged, without the
				// added seconds.
				return old;
			}
		}

		private void prepareReportHistory()
		{
			try
			{
				_easyIntegrator.DocRequest = new XmlDocument();
				XmlElement docElem = _easyIntegrator.DocRequest.CreateElement("", "Document", "");

				docElem.SetAttribute("Command", "", "Report");

				_easyIntegrator.CommunicationFields.setServerID(docElem);
				_easyIntegrator.DocRequest.AppendChild(docElem);

				XmlElement paramsElem = _easyIntegrator.DocRequest.CreateElement("", "Params", "");
				paramsElem.SetAttribute("Command", "Report");
				// This asks for history (CB=False, TransHistory=True); TransCurrent controls
				// whether the open batch is included.
				paramsElem.SetAttribute(TRANS_CURRENT, IncludeOpenBatchInHistory.ToString());
				paramsElem.SetAttribute("CB", false.ToString());
				paramsElem.SetAttribute(TRANS_HISTORY, true.ToString());
				// The converted dates are written back to the properties, so afterwards the
				// properties show what was sent.
				DateTimeStart = fixDateFormatForCipServer(DateTimeStart);
				paramsElem.SetAttribute(DATE_TIME_START, DateTimeStart);
				DateTimeEnd = fixDateFormatForCipServer(DateTimeEnd);
				paramsElem.SetAttribute(DATE_TIME_END, DateTimeEnd);
				docElem.AppendChild(paramsElem);
			}
			catch (Exception e)
			{
				_easyIntegrator.Log.log(string.Format("Exception in ReportsFields.prepareReportHistory : {0}",e.Message), Verbosity.exception);
				throw;
			}
		}

		public void Clear()
		{
			// The ReportFileName setter only stores the value, so it is safe to call from the
			// constructor before any file path is used.
			ReportFileName = ReportData = "";
			DateTimeEnd = DateTimeStart = "";
			IncludeOpenBatchInHistory = false;

		}
	}
}
