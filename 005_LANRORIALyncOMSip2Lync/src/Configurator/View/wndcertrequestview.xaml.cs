/*
 * Shows a certificate request in a window. The text is held in CertificateRequest, whose setter
 * raises PropertyChanged so bindings to it update. The copy button puts that text on the
 * clipboard, and OK closes the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.View
{
    public partial class CertRequestView : Window, INotifyPropertyChanged
        {
        public const string CertReqPropertyName = "CertificateRequest";
        string _certReq;

        public CertRequestView()
            {
            InitializeComponent();
            }

        public string CertificateRequest
            {
            get
                {
                return _certReq;
                }
            set
                {
                // Assigning the same string again returns early, so no change notification is
                // raised.
                if (_certReq == value)
                    return;

                _certReq = value;

                // Update bindings, no broadcast
                RaisePropertyChanged(CertReqPropertyName);
                }
            }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
            {
            Close();
            }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
            {
            try
                {
                // Clipboard failures, including a null request text, are caught and written out
                // with Helper.WriteOutput instead of propagating out of the click handler.
                Clipboard.SetText(this.CertificateRequest);
                }
            catch (Exception ex)
                {
                Helper.WriteOutput(ex);
                }
            }
        }
}
