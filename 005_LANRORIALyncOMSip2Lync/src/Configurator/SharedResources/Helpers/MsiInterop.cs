using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.Helpers
{
    /// <summary>
    /// Windows Installer calls (msi.dll).
    /// </summary>
    class MsiInterop
    {
        /// <summary>
        /// INSTALLSTATE_LOCAL and INSTALLSTATE_SOURCE: the component is installed and its key path
        /// can be used.
        /// </summary>
        const int INSTALLSTATE_LOCAL = 3;
        const int INSTALLSTATE_SOURCE = 4;

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiLocateComponentW")]
        static extern int NativeMsiLocateComponent(string szComponent, StringBuilder lpPathBuf, ref int pcchBuf);

        /// <summary>
        /// Finds the key path (here: the program file) of an installed component by its GUID.
        /// Returns false, with path null, when the component is not installed.
        /// </summary>
        public static bool MsiLocateComponent(string componentGuid, out string path)
        {
            path = null;
            int iLen = 1024;
            StringBuilder sb = new StringBuilder(iLen);
            int iState = NativeMsiLocateComponent(componentGuid, sb, ref iLen);
            if (iState != INSTALLSTATE_LOCAL && iState != INSTALLSTATE_SOURCE)
                return false;

            path = sb.ToString();
            return !String.IsNullOrEmpty(path);
        }
    }
}
