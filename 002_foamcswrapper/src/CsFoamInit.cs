/*
 * Calls into the native foam library, picking the "foam64" or "foam" build by the process pointer
 * size. A cached Is64Bit check drives two dispatch methods. SetEnv can add a folder to the process
 * Path, then tries to create a data unit to see whether the library loads. UseSnfs calls
 * FoamUseSnfs and returns its code and ANSI error text.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace foam_cswrapper
{
    public class CsFoamInit
    {
        [DllImport("foam", EntryPoint = "FoamCreateDataUnit")]
        private static extern IntPtr Foam32CreateDataUnit();

        [DllImport("foam64", EntryPoint = "FoamCreateDataUnit")]
        private static extern IntPtr Foam64CreateDataUnit();

        [DllImport("foam", EntryPoint = "FoamUseSnfs")]
        private static extern int Foam32UseSnfs( ref IntPtr sErr , System.IntPtr iLibHandle);

        [DllImport("foam64", EntryPoint = "FoamUseSnfs")]
        private static extern int Foam64UseSnfs( ref IntPtr sErr , System.IntPtr iLibHandle);

        /// <summary>
        /// Set on the first read of Is64Bit, so the pointer size is checked only once.
        /// </summary>
        private static bool bIs64Initialized = false;
        private static bool bIs64Bit = false;

        private static bool Is64Bit
        {
            get
            {
                if (bIs64Initialized == false)
                {
                    bIs64Initialized = true;
                    // A 4-byte IntPtr gives false and an 8-byte one gives true; any other size
                    // keeps false.
                    if (Marshal.SizeOf(typeof(System.IntPtr)) == 4)
                    {
                        bIs64Bit = false;
                    }
                    else if (Marshal.SizeOf(typeof(System.IntPtr)) == 8)
                    {
                        bIs64Bit = true;
                    }
                }
                return bIs64Bit;
            }
        }

        internal static IntPtr FoamCreateDataUnit()
        {
            if (CsFoamInit.Is64Bit)
                return Foam64CreateDataUnit();
            else
                return Foam32CreateDataUnit();
        }

        private static int FoamUseSnfs(ref IntPtr sErr , System.IntPtr iLibHandle)
        {
            if (CsFoamInit.Is64Bit)
                return Foam64UseSnfs(ref sErr, iLibHandle);
            else
                return Foam32UseSnfs(ref sErr, iLibHandle);
        }

        public static Boolean SetEnv( string arg_sPath )
        {
            // A null or empty path skips the Path change, but the load test below still runs.
            if (arg_sPath != null)
                if (arg_sPath.Length > 0)
                {
                    string path;
                    path = System.Environment.GetEnvironmentVariable("Path");
                    // Adding "X" turns "A;B" into "A;B;X", for this process only.
                    path = path + ";" + arg_sPath;
                    System.Environment.SetEnvironmentVariable("Path", path);
                    System.Diagnostics.Debug.WriteLine(System.Environment.GetEnvironmentVariable("Path"));
                }

            try
            {
                // The handle is not kept; any exception, such as a missing DLL, returns false.
                FoamCreateDataUnit();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static Boolean UseSnfs(out String arg_sErr, ref int arg_iErr)
        {
            IntPtr m_pszErr = IntPtr.Zero;

            // Zero goes in as the library handle.
            arg_iErr = FoamUseSnfs(ref m_pszErr, IntPtr.Zero);

            // If the pointer stays zero, arg_sErr is null.
            arg_sErr = Marshal.PtrToStringAnsi(m_pszErr);

            // Codes 0 and 14336 both count as success.
            return (arg_iErr == 0 || arg_iErr == 14336);
        }
    }
}
