using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;


namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// Installation check: the build number of the Lync server this machine holds, as
    /// CmdletHelper.GetVersion finds it in the registry.
    /// </summary>
    public class LyncInstall : ViewModelBase
    {
        public const string ProductVersionPropertyName = "ProductVersion";
        public const string InstalledPropertyName = "Installed";

        private int _productVersion;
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

            if (bLog)
                Helper.WriteOutput("LyncInstall: build " + ProductVersion);
        }
    }
}
