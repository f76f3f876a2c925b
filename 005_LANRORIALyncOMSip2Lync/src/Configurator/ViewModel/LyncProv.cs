/*
 * Queries three provisioning objects through management cmdlets and exposes each answer as a
 * bindable flag. Refresh reads the identities from Settings.Default and passes each, with its
 * cmdlet name, to Exists. It stores the answers through setters that raise PropertyChanged only
 * when a value changes. Exists gives false alike for a blank identity, a failed cmdlet run, and an
 * empty or non-collection result.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using GalaSoft.MvvmLight;


namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// Provisioning check: whether the trusted application pool, the trusted application and its
    /// endpoint that the service's settings name exist in Lync (Get-CsTrustedApplication* through
    /// the management shell).
    /// </summary>
    public class LyncProv : ViewModelBase
    {
        /// <summary>
        /// These strings must match the property names, since RaisePropertyChanged notifies
        /// bindings by name; a mismatch would leave the bound view stale.
        /// </summary>
        public const string PoolProvisionedPropertyName = "PoolProvisioned";
        public const string ApplicationProvisionedPropertyName = "ApplicationProvisioned";
        public const string EndpointProvisionedPropertyName = "EndpointProvisioned";

        /// <summary>
        /// All three start false, so a view shows nothing provisioned until Refresh has run.
        /// </summary>
        private bool _poolProvisioned;
        private bool _applicationProvisioned;
        private bool _endpointProvisioned;

        public bool PoolProvisioned
        {
            get { return _poolProvisioned; }
            set
            {
                // Unchanged values raise no notification, so a repeated Refresh with the same
                // answers does not touch the bindings.
                if (_poolProvisioned == value)
                    return;
                _poolProvisioned = value;
                RaisePropertyChanged(PoolProvisionedPropertyName);
            }
        }

        public bool ApplicationProvisioned
        {
            get { return _applicationProvisioned; }
            set
            {
                if (_applicationProvisioned == value)
                    return;
                _applicationProvisioned = value;
                RaisePropertyChanged(ApplicationProvisionedPropertyName);
            }
        }

        public bool EndpointProvisioned
        {
            get { return _endpointProvisioned; }
            set
            {
                if (_endpointProvisioned == value)
                    return;
                _endpointProvisioned = value;
                RaisePropertyChanged(EndpointProvisionedPropertyName);
            }
        }

        /// <summary>
        /// Runs the three queries again; with bLog set the result is written to the configurator's
        /// log.
        /// </summary>
        public void Refresh(bool bLog)
        {
            // The settings are read once, so all three queries use identities from the same
            // snapshot.
            Settings s = Settings.Default;
            PoolProvisioned = Exists("Get-CsTrustedApplicationPool", s.ApplicationPoolID);
            // The application identity joins the pool and application IDs, e.g. pool "pool.test"
            // and application "svc" give "pool.test/urn:application:svc".
            ApplicationProvisioned = Exists("Get-CsTrustedApplication", s.ApplicationPoolID + "/urn:application:" + s.ApplicationID);
            EndpointProvisioned = Exists("Get-CsTrustedApplicationEndpoint", s.TrustedAppEpOwnerURI);

            // The booleans print as True/False, e.g. "LyncProv: pool=True, application=False,
            // endpoint=False".
            if (bLog)
                Helper.WriteOutput("LyncProv: pool=" + PoolProvisioned + ", application=" + ApplicationProvisioned + ", endpoint=" + EndpointProvisioned);
        }

        /// <summary>
        /// True when the cmdlet ran and returned at least one object for the identity.
        /// </summary>
        private static bool Exists(string sCmdlet, string sIdentity)
        {
            // An unset identity counts as not provisioned, and no cmdlet runs for it.
            if (string.IsNullOrWhiteSpace(sIdentity))
                return false;

            var arg = new Dictionary<string, object>();
            arg.Add("Identity", sIdentity);
            string sOut;
            object oResult;
            // A failed run also counts as not provisioned, so "missing" and "query failed" look
            // the same to callers.
            if (!CmdletHelper.RunCmdlet(true, sCmdlet, arg, out sOut, out oResult))
                return false;

            // The "as" cast yields null for any other result type, and that also gives false.
            Collection<PSObject> lst = oResult as Collection<PSObject>;
            return lst != null && lst.Count > 0;
        }
    }
}
