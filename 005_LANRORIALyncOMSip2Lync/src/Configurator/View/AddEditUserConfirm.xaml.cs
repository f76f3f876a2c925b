using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaktionslogik für AddEditUserConfirm.xaml: the add/edit wizard's confirmation page, a
	/// summary of the user as the steps before have filled it.
	/// </summary>
	public partial class AddEditUserConfirm : UserControl, IProcedureComponent, INotifyPropertyChanged
	{
		private string m_headline = "Summary";
		private string m_message = "Following Settings were made for the User";
		private string m_keyText = "Summary";
		private string m_sSummary;

		public string Headline
		{
			get { return m_headline; }
			set
			{
				if (m_headline != value)
				{
					m_headline = value;
					OnPropertyChanged("Headline");
				}
			}
		}

		public string Message
		{
			get { return m_message; }
			set
			{
				if (m_message != value)
				{
					m_message = value;
					OnPropertyChanged("Message");
				}
			}
		}

		public string KeyText
		{
			get { return m_keyText; }
			set
			{
				if (m_keyText != value)
				{
					m_keyText = value;
					OnPropertyChanged("KeyText");
				}
			}
		}

		public bool IsValid
		{
			get { return true; }
		}

		public string ValidationErrorText
		{
			get { return ""; }
		}

		/// <summary>
		/// The user's settings with the defaults resolved, one per line.
		/// </summary>
		public string Summary
		{
			get { return m_sSummary; }
			set
			{
				if (m_sSummary != value)
				{
					m_sSummary = value;
					OnPropertyChanged("Summary");
				}
			}
		}

		public User EditableUser { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		public AddEditUserConfirm()
		{
			this.InitializeComponent();
		}

		public AddEditUserConfirm(User usr)
		{
			this.InitializeComponent();
			EditableUser = usr;
		}

		/// <summary>
		/// The summary is built each time the page is shown, so it holds what the steps before
		/// have written into the user.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (EditableUser != null)
			{
				Summary = new ComputedUser(EditableUser).ToStringFull().Replace(", ", "\n");
			}
		}
	}
}
