using System;
using System.Windows;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Win32;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
	/// <summary>
	/// Interaktionslogik für GatewayPassword.xaml: edits the login the gateway module uses for the
	/// gateway (its SSH user and password, read by the module from HKLM\SOFTWARE\Priroza\SBA).
	/// </summary>
	public partial class GatewayPassword : Window, IDisposable
	{
		private const string GatewayLoginKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Priroza\\SBA";

		public GatewayPassword()
		{
			InitializeComponent();
			txtUserName.Text = Registry.GetValue(GatewayLoginKey, "sshusername", "root") as string;
		}

		/// <summary>
		/// Writes user and password; an empty password is not written, so the stored one stays.
		/// </summary>
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Registry.SetValue(GatewayLoginKey, "sshusername", txtUserName.Text);
				if (!String.IsNullOrEmpty(pwdPassword.Password))
					Registry.SetValue(GatewayLoginKey, "sshuserpw", pwdPassword.Password);
				DialogResult = true;
			}
			catch (Exception ex)
			{
				Helper.WriteOutput(ex);
				MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		/// <summary>
		/// Clears the password from the box once the dialog is done.
		/// </summary>
		public void Dispose()
		{
			pwdPassword.Clear();
		}
	}
}
