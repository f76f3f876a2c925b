using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;


namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// Installation check: which Lync server product this machine holds, read from the build
    /// number CmdletHelper.GetVersion finds in the registry (the same limits CmdletHelper uses to
    /// pick the management module).
    /// </summary>
    public class LyncInstall : ViewModelBase
    {
        public const string ProductVersionPropertyName = "ProductVersion";
        public const string ProductNamePropertyName = "ProductName";
        public const string InstalledPropertyName = "Installed";

        private int _productVersion;
        private string _productName;
        private bool _installed;

        /// <summary>
        /// The build number of the Lync server installed here, 0 when none is found.
        /// </summary>
        public int ProductVersion
        {
            get { return _productVersion; }
            set
            {
                if (_productVersion == value)
                    return;
                _productVersion = value;
                RaisePropertyChanged(ProductVersionPropertyName);
            }
        }

        public string ProductName
        {
            get { return _productName; }
            set
            {
                if (_productName == value)
                    return;
                _productName = value;
                RaisePropertyChanged(ProductNamePropertyName);
            }
        }

        public bool Installed
        {
            get { return _installed; }
            set
            {
                if (_installed == value)
                    return;
                _installed = value;
                RaisePropertyChanged(InstalledPropertyName);
            }
        }

        /// <summary>
        /// Runs the check again; with bLog set the result is written to the configurator's log.
        /// </summary>
        public void Refresh(bool bLog)
        {
            ProductVersion = CmdletHelper.GetVersion();
            Installed = ProductVersion > 0;
            if (ProductVersion >= 9319)
                ProductName = "Skype for Business Server";
            else if (ProductVersion >= 7457)
                ProductName = "Lync Server";
            else if (ProductVersion > 0)
                ProductName = "Office Communications Server";
            else
                ProductName = "not installed";

            if (bLog)
                Helper.WriteOutput("LyncInstall: " + ProductName + " (build " + ProductVersion + ")");
        }
    }
}
