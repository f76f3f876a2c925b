using System;
using System.IO;
using System.Windows.Forms;

namespace WebUpdate.WebUpdateClient
{
    /// <summary>
    /// WebUpdateClient.exe, started by WebUpdateLib.StartWebUpdateClient as
    /// "[unattended] version &lt;app&gt;" in the application's folder: downloads the application's
    /// outdated files into its own folder.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            bool bUnattended = args.Length > 0 && args[0] == "unattended";
            int iVersion = Array.IndexOf(args, "version");
            // the library passes the name unquoted: all words after "version"; none is PUBLIC, as its check asks
            string sApplication = (iVersion >= 0) ? String.Join(" ", args, iVersion + 1, args.Length - iVersion - 1) : "";
            if (sApplication.Length == 0) sApplication = "PUBLIC";

            WebUpdateLib.WebUpdateLib webUpdate = new WebUpdateLib.WebUpdateLib(sApplication,
                AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            bool bKnown = true;
            if (!bUnattended)
            {
                webUpdate.YesNoMessageBoxEvent += (sCaption, sMessage) => MessageBox.Show(sMessage, sCaption, MessageBoxButtons.YesNo);
            }
            webUpdate.ShowMessageBoxEvent += (sCaption, sMessage, icon) =>
            {
                if (!bKnown) Fail(sMessage, bUnattended);
                else if (bUnattended) Console.WriteLine(sMessage);
                else MessageBox.Show(sMessage, sCaption, MessageBoxButtons.OK, icon);
            };
            webUpdate.UpdateTextEvent += sText => Console.Write(sText);
            webUpdate.ErrorOccuredEvent += sMessage =>
            {
                Console.Error.Write(sMessage);
                Environment.ExitCode = 1;
                if (!bUnattended) MessageBox.Show(sMessage, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            webUpdate.UpdateProgressEvent += (iCurrent, iTotal) => Console.WriteLine(iCurrent + "/" + iTotal);

            try
            {
                // -1: the server knows no such application, which StartUpdate then says
                bKnown = webUpdate.GetNumberToUpdate() >= 0;
                // the update thread is a foreground thread: the program ends when it is done
                webUpdate.StartUpdate();
            }
            catch (Exception ex)
            {
                Fail(ex.Message, bUnattended);
            }
        }

        /// <summary>
        /// Reports a failed update as Threads reports its errors ("Error: " line), in a box when attended; exit code 1.
        /// </summary>
        private static void Fail(string sMessage, bool bUnattended)
        {
            Environment.ExitCode = 1;
            if (bUnattended) Console.Error.WriteLine("Error: " + sMessage);
            else MessageBox.Show(sMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
