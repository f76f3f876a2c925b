/*
 * Saves one edited user into the user settings XML file on a background thread while a progress
 * bar advances. startProcedure starts the worker. The worker reads the stored UserList, or starts
 * an empty one when the file is missing. It then replaces the entry with the same Id or appends
 * the user, backs up the settings files and rewrites the whole file. Each progress step and the
 * final completion callbacks go to the UI thread through Dispatcher.Invoke. cancelProcedure aborts
 * the worker, and UserControl_Loaded sets the counter and maximum that the steps count against.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;
using System.IO;
using System.Xml.Serialization;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using System.Windows.Threading;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaction logic for ucAddEditUserProgress.xaml
	/// </summary>
	public partial class AddEditUserProgress : UserControl, SharedResources.ProcedureDialog.IProcedureProcessComponent, INotifyPropertyChanged
	{
		private String m_headline = "Progress";
		public String Headline
		{ get {
				return m_headline;
		}
			set {
				if ((m_headline != value))
				{
					m_headline = value;
					OnPropertyChanged("HeadLine");
				} }
		}
		
		private String m_message = "All steps have been prepared. The process has been started. This may take a while depending on the complexity of the data.";
		public String Message
		{ get {
				return m_message;
		}
			set {
				if ((m_message != value))
				{
					m_message = value;
					OnPropertyChanged("Message");
				} }
		}
		
		private String m_keyText = "Gateway";

		public String KeyText
		{ get {
				return m_keyText;
		}
			set {
				if ((m_keyText != value))
				{
					m_keyText = value;
					OnPropertyChanged("KeyText");
				} }
		}
		/// <summary>
		/// This step has no input of its own to check, so it always reports valid with empty error
		/// text.
		/// </summary>
		public bool IsValid {
			get {
				return true;
			}
		}
		
		public string ValidationErrorText {
			get {
				return "";
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raising only when a handler is attached avoids invoking a null event.
		/// </summary>
		protected void OnPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Callbacks supplied by the hosting dialog; updateFinished calls each in list order on the
		/// UI thread.
		/// </summary>
		private List<SharedResources.ProcedureDialog.ProcedureCompleteDelegate> procedureCompleteDelegates = new List<SharedResources.ProcedureDialog.ProcedureCompleteDelegate>();
		public List<SharedResources.ProcedureDialog.ProcedureCompleteDelegate> ProcedureCompleteDelegates
		{
			get
			{
				return procedureCompleteDelegates;
			}
		}

		Thread t;
		/// <summary>
		/// The file work runs on its own thread so the UI thread stays free to repaint the progress
		/// bar between Dispatcher calls.
		/// </summary>
		public void startProcedure() {
			t = new Thread(updateProgressLoop);
			t.Name = "Default Master Progress Thread";
			t.Start();
		}
		
		/// <summary>
		/// Waits two seconds, then aborts the worker; if startProcedure was never called, t is
		/// null, the catch takes the exception and false is returned.
		/// </summary>
		public bool cancelProcedure() {
			try {
				Thread.Sleep(2000);
			} catch {
			}
			try {
				t.Abort();
				return true;
			} catch {
				return false;
			}
			
		}

		/// <summary>
		/// Written only by the worker thread and read by updateProgress on the UI thread;
		/// Dispatcher.Invoke is synchronous, so the worker waits until each value is shown.
		/// </summary>
		private int counter;
		private void updateProgressLoop() {
			try {
				UserList userList = null;
				// A missing file is logged and treated as an empty list, so the first saved user
				// creates the file.
				if (File.Exists(Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"))) {
					using (SafeFileStream safeFileStream = new SafeFileStream(Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
						// TryOpen waits up to 20 seconds for the file; on timeout the IOException
						// reaches the catch below, which shows the message and still reports
						// completion.
						if (safeFileStream.TryOpen(new TimeSpan(0, 0, 20))) {
							XmlSerializer serialReader = new XmlSerializer(typeof(UserList));
							userList = (UserList)serialReader.Deserialize(safeFileStream.UnderlyingStream);
							safeFileStream.Close();
						} else {
							throw new IOException("Could not open user settings file for reading.");
						}
					}
				} else {
					Helper.WriteOutput(Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml") + " NOT FOUND");
					userList = new UserList();
				}
				// Each step is guarded so counter never passes MaximumProgress, even if the
				// maximum is set lower than the step count.
				if (counter < MaximumProgress) {
					counter += 1;
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
				}
				// A user with a matching Id is replaced at the same index, keeping list order;
				// otherwise the user is appended at the end.
				User u = userList.FindUserById(EditableUser.Id);
				if (u != null) {
					int index = userList.IndexOf(u);
					userList[index] = EditableUser;
				} else {
					userList.Add(EditableUser);
				}
				if (counter < MaximumProgress) {
					counter += 1;
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
				}
				// The backup is taken before FileMode.Create below truncates the existing file.
				Helper.BackupSettingsFiles();
				using (SafeFileStream safeFileStream = new SafeFileStream(Path.Combine(Helpers.Settings.Default.AppDataPath, "omsip2lync.usersettings.xml"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite)) {
					if (safeFileStream.TryOpen(new TimeSpan(0, 0, 20))) {
						XmlSerializer serialWriter = new XmlSerializer(typeof(UserList));
						serialWriter.Serialize(safeFileStream.UnderlyingStream, userList);
						safeFileStream.Close();
					} else {
						throw new IOException("Could not open user settings file for writing.");
					}
				}
				if (counter < MaximumProgress) {
					counter += 1;
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
				}
				if (counter < MaximumProgress) {
					counter += 1;
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
				}
				// With MaximumProgress 5, the four guarded steps leave counter at 4; this sets it
				// to 5 so the bar always ends full.
				counter = MaximumProgress;
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateProgress));
				//vorsichtshalber
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateFinished));
			} catch (Exception x) {
				// A failure is shown first, so the user knows the user was not saved (a cancel aborts
				// the thread and is no failure), then completion is reported, so the dialog is not
				// left waiting.
				if (!(x is ThreadAbortException)) {
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => Xceed.Wpf.Toolkit.MessageBox.Show(x.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, (Style)this.FindResource("ExclamationMessageBox"))));
				}
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new RefreshDelegate(updateFinished));
			}
		}
		public User EditableUser { get; set; }
		public int MaximumProgress { get; set; }
		private delegate void RefreshDelegate();
		/// <summary>
		/// Runs on the UI thread through the Dispatcher, because progressBar belongs to that
		/// thread.
		/// </summary>
		private void updateProgress() {
			progressBar.Value = counter;
		}
		private void updateFinished() {
			if ((procedureCompleteDelegates != null)) {
				for (int i = 0; i < procedureCompleteDelegates.Count; i++) {
					SharedResources.ProcedureDialog.ProcedureCompleteDelegate d = procedureCompleteDelegates[i];
					d();
				}
			}
		}
		public AddEditUserProgress()
		{
			InitializeComponent();
		}
		public AddEditUserProgress(User usr)
		{
			InitializeComponent();
			this.EditableUser = usr;
		}
		
		/// <summary>
		/// Resets the counter and fixes the maximum at 5 steps; without a user to save, completion
		/// is reported at once.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if ((EditableUser == null)) {
				updateFinished();
			}
			this.counter = 0;
			MaximumProgress = 5;
			this.progressBar.Maximum = MaximumProgress;
			if ((this.MaximumProgress == 0))
			{
				updateFinished();
			}
		}
	}
}
