/*
 * Drives a certificate-request workflow: it builds a signing request from the subject fields with
 * the Request-CSCertificate cmdlet, shows the request text, imports a signed certificate and a
 * root certificate, and deletes the working files. Each long step runs on a BackgroundWorker. Its
 * DoWork handler packs the outcome into an object array, and the matching RunWorkerCompleted
 * handler unpacks that array by position. The steps share three files under settings.AppDataPath:
 * reqcert.req, cert.cer and rootcert.cer. The constructor looks for an existing request at
 * startup, Request writes one, and Cancel and Done delete all three files. One progress flag per
 * operation gates IsRequestEnabled and IsRequestAvailable, so bound controls switch off while work
 * runs.
 */
#region using directives

using System;
using System.ComponentModel;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography.X509Certificates;
using LANRORIA.Lync.OMSip2Lync.Configurator.View;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;

#endregion

namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
	public class RequestAppPoolCertificate : ViewModelBase
	{
		/// <summary>
		/// Report link state, written only by UpdateStatus: the link is shown only when a non-blank
		/// path was parsed into reportUri.
		/// </summary>
		private bool reportVisible;
		private Uri reportUri;

		/// <summary>
		/// Text shown to the user; the completed handlers fill it with error messages or, after a
		/// successful request, with the request text itself.
		/// </summary>
		private string errorInfo;
		/// <summary>
		/// The subject fields are read on a worker thread and passed to InitCertificateRequest;
		/// commonName also decides isRequestEnabled.
		/// </summary>
		private string commonName;
		private string emailAddress;
		private string country;
		private string province;
		private string locality;
		private string orgName;
		private string orgUnit;

		private RelayCommand requestCommand;
		/// <summary>
		/// Raw availability flags; the public getters combine them with the progress flags below.
		/// </summary>
		private bool isRequestEnabled;
		private bool isRequestAvailable;

		/// <summary>
		/// One flag per background operation, set true before its worker starts and false in its
		/// completed handler.
		/// </summary>
		private bool progressImportVisible;
		private bool progressImportRootVisible;
		private bool progressShowVisible;
		private bool progressRequestVisible;

		/// <summary>
		/// Commands are created on first read and cached, so every binding gets the same instance.
		/// </summary>
		private RelayCommand getRequestCommand;
		private RelayCommand importResponseCommand;
		private RelayCommand importRootCommand;
		private RelayCommand cancelRequestCommand;
		private RelayCommand doneCommand;

		/// <summary>
		/// Gets or sets the ReportVisible property.
		/// </summary>
		public bool ReportVisible
		{
			get
			{ return reportVisible; }

			set
			{
				// Setters raise PropertyChanged only on a real change, so assigning the same value
				// twice sends no notification.
				if (reportVisible != value)
				{
					reportVisible = value;
					RaisePropertyChanged(() => ReportVisible);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ReportUri property.
		/// </summary>
		public Uri ReportUri
		{
			get
			{ return reportUri; }

			set
			{
				if (reportUri != value)
				{
					reportUri = value;
					RaisePropertyChanged(() => ReportUri);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ErrorInfo property.
		/// </summary>
		public string ErrorInfo
		{
			get
			{ return errorInfo; }

			set
			{
				if (errorInfo != value)
				{
					errorInfo = value;
					RaisePropertyChanged(() => ErrorInfo);
				}
			}
		}

		/// <summary>
		/// Gets or sets the EmailAddress property.
		/// </summary>
		public string EmailAddress
		{
			get
			{ return emailAddress; }

			set
			{
				if (emailAddress != value)
				{
					emailAddress = value;
					RaisePropertyChanged(() => EmailAddress);
				}
			}
		}

		/// <summary>
		/// Gets or sets the Country property.
		/// </summary>
		public string Country
		{
			get
			{ return country; }

			set
			{
				if (country != value)
				{
					country = value;
					RaisePropertyChanged(() => Country);
				}
			}
		}

		/// <summary>
		/// Gets or sets the Province property.
		/// </summary>
		public string Province
		{
			get
			{ return province; }

			set
			{
				if (province != value)
				{
					province = value;
					RaisePropertyChanged(() => Province);
				}
			}
		}

		/// <summary>
		/// Gets or sets the Locality property.
		/// </summary>
		public string Locality
		{
			get
			{ return locality; }

			set
			{
				if (locality != value)
				{
					locality = value;
					RaisePropertyChanged(() => Locality);
				}
			}
		}

		/// <summary>
		/// Gets or sets the OrgName property.
		/// </summary>
		public string OrgName
		{
			get
			{ return orgName; }

			set
			{
				if (orgName != value)
				{
					orgName = value;
					RaisePropertyChanged(() => OrgName);
				}
			}
		}

		/// <summary>
		/// Gets or sets the OrgUnit property.
		/// </summary>
		public string OrgUnit
		{
			get
			{ return orgUnit; }

			set
			{
				if (orgUnit != value)
				{
					orgUnit = value;
					RaisePropertyChanged(() => OrgUnit);
				}
			}
		}

		/// <summary>
		/// Gets or sets the CommonName property.
		/// </summary>
		public string CommonName
		{
			get
			{ return commonName; }

			set
			{
				if (commonName != value)
				{
					commonName = value;
					RaisePropertyChanged(() => CommonName);
					// Any name that is not blank enables Request; "   " counts as blank, so typing
					// only spaces keeps Request disabled.
					IsRequestEnabled = (!string.IsNullOrWhiteSpace(commonName)) ? true : false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the IsRequestEnabled property.
		/// </summary>
		public bool IsRequestEnabled
		{
			// Stays false while a request is running, even with a valid name, so a second request
			// cannot start; the ProgressRequestVisible setter raises the change for this property.
			get
			{ return isRequestEnabled && !ProgressRequestVisible; }

			set
			{
				if (isRequestEnabled != value)
				{
					isRequestEnabled = value;
					RaisePropertyChanged(() => IsRequestEnabled);
				}
			}
		}

		/// <summary>
		/// Gets or sets the IsRequestAvailable property.
		/// </summary>
		public bool IsRequestAvailable
		{
			// Stays false while the saved request is being read, so the stored flag is hidden
			// until the read has finished.
			get
			{ return isRequestAvailable && !ProgressShowVisible; }

			set
			{
				if (isRequestAvailable != value)
				{
					isRequestAvailable = value;
					RaisePropertyChanged(() => IsRequestAvailable);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ProgressImportVisible property.
		/// </summary>
		public bool ProgressImportVisible
		{
			get
			{ return progressImportVisible; }

			set
			{
				if (progressImportVisible != value)
				{
					progressImportVisible = value;
					RaisePropertyChanged(() => ProgressImportVisible);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ProgressImportRootVisible property.
		/// </summary>
		public bool ProgressImportRootVisible
		{
			get
			{ return progressImportRootVisible; }

			set
			{
				if (progressImportRootVisible != value)
				{
					progressImportRootVisible = value;
					RaisePropertyChanged(() => ProgressImportRootVisible);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ProgressShowVisible property.
		/// </summary>
		public bool ProgressShowVisible
		{
			get
			{ return progressShowVisible; }

			set
			{
				if (progressShowVisible != value)
				{
					progressShowVisible = value;
					RaisePropertyChanged(() => ProgressShowVisible);
					// IsRequestAvailable reads this flag in its getter, so bindings would keep a
					// stale value without this second notification.
					RaisePropertyChanged(() => IsRequestAvailable);
				}
			}
		}

		/// <summary>
		/// Gets or sets the ProgressRequestVisible property.
		/// </summary>
		public bool ProgressRequestVisible
		{
			get
			{ return progressRequestVisible; }

			set
			{
				if (progressRequestVisible != value)
				{
					progressRequestVisible = value;
					RaisePropertyChanged(() => ProgressRequestVisible);
					// IsRequestEnabled depends on this flag, so its change is raised here as well.
					RaisePropertyChanged(() => IsRequestEnabled);
				}
			}
		}

		/// <summary>
		/// Gets the RequestCommand.
		/// </summary>
		public RelayCommand RequestCommand
		{
			get
			{
				return requestCommand
					?? (requestCommand = new RelayCommand(
									   () =>
									   {
										   // Set before the worker starts so that IsRequestEnabled
										   // turns false at once.
										   ProgressRequestVisible = true;

										   // A new worker is made for every execution; DoWork runs
										   // off the UI thread, and the completed event returns to
										   // the thread that started the worker.
										   var bw = new BackgroundWorker {WorkerReportsProgress = false, WorkerSupportsCancellation = true};
										   bw.RunWorkerCompleted += bwRequest_RunWorkerCompleted;
										   bw.DoWork += bwRequest_DoWork;
										   bw.RunWorkerAsync();
									   }));
			}
		}

		/// <summary>
		/// The property values are read here on the worker thread; the result array layout is [0]
		/// error, [1] request available, [2] request text, [3] report path.
		/// </summary>
		private void bwRequest_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				string error;
				bool available;
				string certRequest;
				string reportPath;

				InitCertificateRequest(CommonName, EmailAddress, Country, Province, Locality, OrgName, 
					OrgUnit, out certRequest, out available, out error, out reportPath);

				// Positions must match the indexes used in bwRequest_RunWorkerCompleted.
				e.Result = new object[] {error, available, certRequest, reportPath};
			}
			catch (Exception ex)
			{
				UpdateStatus(ex.Message);
				Helper.WriteOutput(ex);
			}
		}

		private void bwRequest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		    // Index 0 is the error text; when a request was produced, it is replaced just below by
		    // the request text.
		    ErrorInfo = (e.Result as object[])[0] as string;
		    // The request window opens only if text was read and the cmdlet left a request file;
		    // for example, an empty string with available true shows nothing.
		    if (!string.IsNullOrWhiteSpace((e.Result as object[])[2] as string) && (bool)(e.Result as object[])[1])
		    {
		        var view = new CertRequestView() { CertificateRequest = (e.Result as object[])[2] as string };
            	view.Show();
                ErrorInfo = (e.Result as object[])[2] as string;
            }
			IsRequestAvailable = (bool)(e.Result as object[])[1];
            UpdateStatus((e.Result as object[])[3] as string);
		    // Cleared last, so Request becomes enabled again only after all results have been
		    // applied.
		    ProgressRequestVisible = false;
		}

		/// <summary>
		/// Gets the GetRequestCommand.
		/// </summary>
		public RelayCommand GetRequestCommand
		{
			get
			{
				return getRequestCommand
					?? (getRequestCommand = new RelayCommand(
									   () =>
									   {
										   // Keeps IsRequestAvailable false while the file is
										   // read.
										   ProgressShowVisible = true;

										   var bw = new BackgroundWorker { WorkerReportsProgress = false, WorkerSupportsCancellation = true };
										   bw.RunWorkerCompleted += bwGetRequest_RunWorkerCompleted;
										   bw.DoWork += bwGetRequest_DoWork;
										   bw.RunWorkerAsync();
									   }));
			}
		}

		/// <summary>
		/// Reads any saved request file; e.Argument is forwarded as index 3 so that the completed
		/// handler can tell the constructor's "start" run from a button click, which passes no
		/// argument.
		/// </summary>
		private void bwGetRequest_DoWork(object sender, DoWorkEventArgs e)
		{
			string error;
			bool available;
			string certRequest;

			try
			{
				GetCertificateRequest(out certRequest, out available, out error);
				e.Result = new object[] { error, available, certRequest, e.Argument };
			}
			catch (Exception ex)
			{
				UpdateStatus(ex.Message);
				Helper.WriteOutput(ex);
			}
		}

		private void bwGetRequest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
		    ErrorInfo = (e.Result as object[])[0] as string;
			// On a button click, the request window opens when text exists; on the startup run, no
			// window opens.
			if (((e.Result as object[])[3] as string) != "start")
			{
			    if (!string.IsNullOrWhiteSpace((e.Result as object[])[2] as string) && (bool)(e.Result as object[])[1])
			    {
			        var view = new CertRequestView() { CertificateRequest = (e.Result as object[])[2] as string};
			        view.Show();
			    }
			    ErrorInfo = (e.Result as object[])[2] as string;
			}
		    else
		    {
		        // At startup, CommonName is prefilled from the settings; its setter also
		        // recomputes IsRequestEnabled.
		        var settings = new Settings();
		        CommonName = settings.CertificateFriendlyName;
		    }
			IsRequestAvailable = (bool)(e.Result as object[])[1];
            ProgressShowVisible = false;
		}

		/// <summary>
		/// Gets the ImportResponseCommand.
		/// </summary>
		public RelayCommand ImportResponseCommand
		{
			get
			{
				return importResponseCommand
					?? (importResponseCommand = new RelayCommand(
									   () =>
									   {
										   // The filter offers .cer, .pem and .p7b files first;
										   // ShowDialog returns a nullable bool, so a null result
										   // is treated like cancel.
										   var ofd = new OpenFileDialog {Filter = "Certificate (*.cer, *.pem, *.p7b)|*.cer;*.pem;*.p7b|All files (*.*)|*.*"};
                                           if (ofd.ShowDialog() == true)
									       {
									           try
									           {
									               // The flag is set only after a file has been chosen,
									               // so cancelling the dialog changes no state.
									               ProgressImportVisible = true;

									               var bw = new BackgroundWorker { WorkerReportsProgress = false, WorkerSupportsCancellation = true };
									               bw.RunWorkerCompleted += bwImport_RunWorkerCompleted;
									               bw.DoWork += bwImport_DoWork;
									               // The chosen path travels to bwImport_DoWork as
									               // e.Argument.
									               bw.RunWorkerAsync(ofd.FileName);
									           }
									           catch (Exception e)
									           {
									               Helper.WriteOutput(e);
									           }
									       }
									   }));
			}
		}

		/// <summary>
		/// Reads the whole chosen file into memory and hands the bytes to ImportCertificate. Both
		/// the success path and the catch path store a two-element array of [error, report path],
		/// so the completed handler gets the same layout either way.
		/// </summary>
		private void bwImport_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				string error = null;
				string reportPath = null;
				using (var f = File.OpenRead(e.Argument as string))
				{
				    var data = new byte[f.Length];
				    f.Read(data, 0, data.Length);
				    f.Close();

				    ImportCertificate(data, out error, out reportPath);
				    e.Result = new object[] { error, reportPath };
				}
			}
			catch (Exception ex)
			{
				// Report path is null here, so UpdateStatus hides the report link.
				e.Result = new object[] { ex.Message, null };
				Helper.WriteOutput(ex);
			}
		}

		/// <summary>
		/// Same pattern as bwImport_DoWork, but the array holds only the error text, because root
		/// import produces no report.
		/// </summary>
		private void bwImportRoot_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				string error = null;
				using (var f = File.OpenRead(e.Argument as string))
				{
				    var data = new byte[f.Length];
				    f.Read(data, 0, data.Length);
				    f.Close();

				    ImportRootCertificate(data, out error);
				    e.Result = new object[] { error };
				}
			}
			catch (Exception ex)
			{
				e.Result = new object[] { ex.Message };
				Helper.WriteOutput(ex);
			}
		}

		/// <summary>
		/// Clears progress first, then shows the error text and the report link from the
		/// two-element array.
		/// </summary>
		private void bwImport_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			ProgressImportVisible = false;
			ErrorInfo = (e.Result as object[])[0] as string;
            UpdateStatus((e.Result as object[])[1] as string);
		}

		private void bwImportRoot_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			ProgressImportRootVisible = false;
			ErrorInfo = (e.Result as object[])[0] as string;
		}

		/// <summary>
		/// Gets the ImportRootCommand.
		/// </summary>
		public RelayCommand ImportRootCommand
		{
			get
			{
				return importRootCommand
					?? (importRootCommand = new RelayCommand(
									   () =>
									   {
										   var ofd = new OpenFileDialog { Filter = "Certificate (*.cer, *.pem, *.p7b)|*.cer;*.pem;*.p7b|All files (*.*)|*.*" };
										   if (ofd.ShowDialog() == true)
										   {
										       try
										       {
										           ProgressImportRootVisible = true;

										           var bw = new BackgroundWorker { WorkerReportsProgress = false, WorkerSupportsCancellation = true };
										           bw.RunWorkerCompleted += bwImportRoot_RunWorkerCompleted;
										           bw.DoWork += bwImportRoot_DoWork;
										           bw.RunWorkerAsync(ofd.FileName);
										       }
										       catch (Exception e)
										       {
										           Helper.WriteOutput(e);
										       }
										   }
									   }));
			}
		}

		/// <summary>
		/// Gets the CancelRequestCommand.
		/// </summary>
		public RelayCommand CancelRequestCommand
		{
			get
			{
				// Cancel and Done delete the same three files.
				return cancelRequestCommand
					?? (cancelRequestCommand = new RelayCommand(
									   DoCancel));
			}
		}

		/// <summary>
		/// Gets the DoneCommand.
		/// </summary>
		public RelayCommand DoneCommand
		{
			get
			{
				// Deleting reqcert.req means the next startup read finds no request, so
				// IsRequestAvailable stays false.
				return doneCommand
					?? (doneCommand = new RelayCommand(
									   () =>
									   {
										   var settings = new Settings();
										   string filePath = Path.Combine(settings.AppDataPath, "reqcert.req");
										   if (File.Exists(filePath))
										   {
											   File.Delete(filePath);
										   }

										   filePath = Path.Combine(settings.AppDataPath, "cert.cer");
										   if (File.Exists(filePath))
										   {
											   File.Delete(filePath);
										   }

										   filePath = Path.Combine(settings.AppDataPath, "rootcert.cer");
										   if (File.Exists(filePath))
										   {
											   File.Delete(filePath);
										   }
									   }));
			}
		}

		/// <summary>
		/// Returns null on every call.
		/// </summary>
		public new string Error
		{
			get { return null; }
		}

		/// <summary>
		/// In the designer nothing runs. At runtime, the same read as GetRequestCommand starts with
		/// the argument "start", so an existing request file makes the request available and
		/// CommonName is prefilled.
		/// </summary>
		public RequestAppPoolCertificate()
		{
			if (!IsInDesignMode)
			{
                // Set before the worker starts, so IsRequestAvailable reads false until the
                // startup read completes.
                ProgressShowVisible = true;

                var bw = new BackgroundWorker { WorkerReportsProgress = false, WorkerSupportsCancellation = true };
                bw.RunWorkerCompleted += bwGetRequest_RunWorkerCompleted;
                bw.DoWork += bwGetRequest_DoWork;
                bw.RunWorkerAsync("start");

			}
		}

		public override void Cleanup()
		{
			// Clean up if needed
			base.Cleanup();
		}

		/// <summary>
		/// Removes the request, the certificate and the root certificate files so that a later run
		/// starts from nothing.
		/// </summary>
		private void DoCancel()
		{
			var settings = new Settings();
			string filePath = Path.Combine(settings.AppDataPath, "reqcert.req");
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			filePath = Path.Combine(settings.AppDataPath, "cert.cer");
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			filePath = Path.Combine(settings.AppDataPath, "rootcert.cer");
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}

		/// <summary>
		/// Validates the name, builds the cmdlet arguments, removes stale output files, runs the
		/// cmdlet, then reads the request file back. The out parameters are set first so that every
		/// return path leaves them defined. The method returns true only when RunCmdlet reports
		/// success.
		/// </summary>
		public bool InitCertificateRequest(string sCommonName, string sEmail, string sCountry, string sProvince,
			string sLocality, string sOrgName, string sOrgUnit, out string sCertRequest, out bool bCertRequestAvailable, out string sError, out string sReportFilePath)
		{
			bool result = false;

			sError = null;
			sCertRequest = null;
			bCertRequestAvailable = false;
			sReportFilePath = null;
			string sReportFile = CmdletHelper.ReportFilePath;

			// A blank name returns at once with a message, and no cmdlet runs.
			if (string.IsNullOrWhiteSpace(sCommonName))
			{
				sError = "Friendly name must not be empty";
				return false;
			}

			try
			{
				Helper.WriteOutput("LLActivate: GetCertificateRequest");

				// Dictionary keys are cmdlet parameter names; the fixed arguments ask for a
				// 2048-bit key with an exportable private key.
				var oArgs = new System.Collections.Generic.Dictionary<string, object>
				{
					{"New", null},
					{"Type", "Default"},
					{"KeySize", 2048},
					{"PrivateKeyExportable", true},
					{"Verbose", null},
				};

				// Optional subject parts are added only when they are non-empty, under the
				// cmdlet's names: locality as City, province as State, unit as OU.
				if (!string.IsNullOrEmpty(sCommonName)) oArgs.Add("FriendlyName", sCommonName);
				if (!string.IsNullOrEmpty(sCountry)) oArgs.Add("Country", sCountry);
				if (!string.IsNullOrEmpty(sLocality)) oArgs.Add("City", sLocality);
				if (!string.IsNullOrEmpty(sOrgName)) oArgs.Add("Organization", sOrgName);
				if (!string.IsNullOrEmpty(sOrgUnit)) oArgs.Add("OU", sOrgUnit);
				if (!string.IsNullOrEmpty(sProvince)) oArgs.Add("State", sProvince);
				// The old report is deleted first, so a report that exists afterwards, as checked
				// in finally, came from this run.
				if (!string.IsNullOrWhiteSpace(sReportFile))
				{
					oArgs.Add("Report", sReportFile);
					// Prepare newly
					if (File.Exists(sReportFile)) File.Delete(sReportFile);
				}

				var stdOut = CmdletHelper.ConsoleOutputFilePath;
				// Console output from an earlier run is deleted so that this run's output is not
				// mixed with it.
				if (!string.IsNullOrWhiteSpace(stdOut) && File.Exists(stdOut)) File.Delete(stdOut);

				var settings = new Settings();
				var filePath = Path.Combine(settings.AppDataPath, "reqcert.req");

				// The old request is deleted so that File.Exists afterwards proves the cmdlet
				// wrote a new one.
				if (File.Exists(filePath)) File.Delete(filePath);
				oArgs.Add("Output", filePath);

				string errors;
				object results;
				var res = CmdletHelper.RunCmdlet(true, "Request-CSCertificate", oArgs, out errors, out results, stdOut);
				if (res)
				{
					// A header is built from RunCmdlet's error text; AnalyzeCmdletOutput then
					// reuses the errors variable for its own findings.
					if (!string.IsNullOrWhiteSpace(errors)) sError = "Init CertifcateRequest result:" + Environment.NewLine + errors + Environment.NewLine;
					else sError = "Init CertifcateRequest" + Environment.NewLine;
					CmdletHelper.AnalyzeCmdletOutput(results, out errors);

					if (File.Exists(filePath))
					{
						bCertRequestAvailable = true;
						var sr = new StreamReader(filePath);
						sCertRequest = sr.ReadToEnd();
						sr.Close();
					}

				    // If the output analysis reports something, it replaces the earlier message;
				    // if the analysis finds nothing, the RunCmdlet message stays.
				    if (!string.IsNullOrWhiteSpace(errors)) sError = "Init CertifcateRequest result:" + Environment.NewLine + errors + Environment.NewLine;
                    result = true;
				}
			    else if (!string.IsNullOrWhiteSpace(errors)) sError = "Init CertifcateRequest result:" + Environment.NewLine + errors + Environment.NewLine;
			    Helper.WriteOutput(sError);
			}
			catch (Exception ex)
			{
				sError = ex.Message;
				Helper.WriteOutput("LLActivate: EXCEPTION=" + sError);
			}
			finally
			{
				// Runs after an exception too; the caller gets the relative report path, not the
				// absolute one.
				if (sReportFile != null && File.Exists(sReportFile))
				{
					sReportFilePath = CmdletHelper.ReportFilePathRel;
				}
			}

			return result;
		}

		/// <summary>
		/// Only reads reqcert.req if it exists; the callers in this class use only the out values,
		/// and sError receives any exception message.
		/// </summary>
		public bool GetCertificateRequest(out string sCertRequest, out bool bCertRequestAvailable, out string sError)
		{
			var result = false;

			sError = null;
			sCertRequest = null;
			bCertRequestAvailable = false;

			try
			{
				Helper.WriteOutput("LLActivate: GetCertificateRequest");

				var settings = new Settings();

				string filePath = Path.Combine(settings.AppDataPath, "reqcert.req");

				if (File.Exists(filePath))
				{
					bCertRequestAvailable = true;
					using (var sr = new StreamReader(filePath))
					{
						sCertRequest = sr.ReadToEnd();
						sr.Close();
					}
				}
			}
			catch (Exception ex)
			{
				sError = ex.Message;
				Helper.WriteOutput("LLActivate: EXCEPTION=" + sError);
			}

			return result;
		}

		/// <summary>
		/// Writes the bytes to cert.cer, runs Import-CsCertificate on that path, and builds sError
		/// from the results. For example, a successful run whose analysis is clean sets sError to a
		/// newline plus "Import Certificate executed". The report path is filled in finally when a
		/// report exists.
		/// </summary>
		public bool ImportCertificate(byte[] file, out string sError, out string sReportFilePath)
		{
			bool result = false;

			sError = null;
			sReportFilePath = null;
			string sReportFile = CmdletHelper.ReportFilePath;
			try
			{
				Helper.WriteOutput("LLActivate: ImportCertificate");
				sError = string.Empty;

				var settings = new Settings();
				string filePath = Path.Combine(settings.AppDataPath, "cert.cer");
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}

				// File.Create overwrites the file, so an empty byte array still yields an empty
				// file that is passed to the cmdlet.
				var fileStream = File.Create(filePath);
				fileStream.Write(file, 0, file.Length);
				fileStream.Close();
				if (!File.Exists(filePath))
				{
					sError = "Missing certificate file: " + filePath;
					return false;
				}

				const string cmd = "Import-CsCertificate";
				var oArgs = new System.Collections.Generic.Dictionary<string, object>
				{
					{"Path", filePath},
					{"PrivateKeyExportable", true},
					{"Verbose", null},
				};

		        sReportFilePath = null;
                if (!string.IsNullOrWhiteSpace(sReportFile))
                {
                    oArgs.Add("Report", sReportFile);
                    // Prepare newly
                    if (File.Exists(sReportFile)) File.Delete(sReportFile);
                }

				string errors;
				object results;
				if (CmdletHelper.RunCmdlet(true, cmd, oArgs, out errors, out results))
				{
					if (!string.IsNullOrWhiteSpace(errors))
					{
						sError = Environment.NewLine + "Import Certificate result:" + Environment.NewLine + errors;
					}

					// The output analysis decides the final message when RunCmdlet succeeded,
					// replacing any header built from RunCmdlet's own errors.
					CmdletHelper.AnalyzeCmdletOutput(results, out errors);
					if (!string.IsNullOrWhiteSpace(errors))
					{
						sError = Environment.NewLine + "Import Certificate result:" + Environment.NewLine + errors;
					}
                    else
                    {
                        sError = Environment.NewLine + "Import Certificate executed";
                    }

                    result = true;
				}
				else if (!string.IsNullOrWhiteSpace(errors))
				{
					sError = Environment.NewLine + "Import Certificate result:" + Environment.NewLine + errors;
				}
				result = true;

				Helper.WriteOutput(sError);
			}
			catch (Exception ex)
			{
				sError = ex.Message;
				Helper.WriteOutput("LLActivate: EXCEPTION=" + sError);
				Helper.WriteOutput(ex);
			}
			finally
			{
				// Runs even after an exception, so a report written before a failure is still
				// linked.
				if (sReportFile != null && File.Exists(sReportFile))
				{
					sReportFilePath = CmdletHelper.ReportFilePathRel;
				}
			}

			return result;
		}

		/// <summary>
		/// Writes the bytes to rootcert.cer and adds the file to the machine's root store with
		/// certutil. Errors while writing the file are not caught here and surface in
		/// bwImportRoot_DoWork. It returns false only when the file is missing after it was
		/// written.
		/// </summary>
		public bool ImportRootCertificate(byte[] file, out string sError)
		{
			Helper.WriteOutput("LLActivate: ImportRootCertificate");
			sError = string.Empty;

			var settings = new Settings();
			string filePath = Path.Combine(settings.AppDataPath, "rootcert.cer");
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}

			var fileStream = File.Create(filePath);
			fileStream.Write(file, 0, file.Length);
			fileStream.Close();
			if (!File.Exists(filePath))
			{
				sError = "Missing certificate file: " + filePath;
				return false;
			}

			sError = string.Empty;

			// The path is quoted so that an AppDataPath containing spaces stays one argument.
			var cmd = "certutil.exe -addstore root \"" + filePath + "\"";
			try
			{
				string errors;
				System.Collections.Generic.List<dynamic> results;
				if (CmdletHelper.RunCmdlet(true, new [] { cmd }, out errors, out results))
				{
					// sError takes RunCmdlet's error text only when the run reports success;
					// otherwise it stays empty.
					sError = errors;
				}			
			}
			catch (Exception ex)
			{
				Helper.WriteOutput("LLActivate: ImportRootCertificate: EXCEPTION=" + ex.Message);
				Helper.WriteOutput(ex);
			}
			return true;
		}

		/// <summary>
		/// A blank path hides the report link. Any other value is parsed as a Uri and then shown;
		/// ReportUri is set before ReportVisible so that the link appears with its target already
		/// set.
		/// </summary>
		private void UpdateStatus(string remotePath)
		{
			if (string.IsNullOrWhiteSpace(remotePath))
			{
				ReportVisible = false;
				return;
			}
			ReportUri = new Uri(remotePath);
			ReportVisible = true;
		}
	}
}
