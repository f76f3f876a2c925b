/*
 * Native Desktop Window Manager call that extends a window's frame into its client area by the
 * given edge margins.
 */
using System;
using System.Runtime.InteropServices;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    class NonClientRegionAPI
    {
        /// <summary>
        /// Field order matches the native MARGINS layout and must not change.
        /// </summary>
        public struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        [DllImport("DwmApi.dll")]
        public static extern int DwmExtendFrameIntoClientArea(
            IntPtr hwnd, 
            ref MARGINS pMarInset); 
    }
}
