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
            if (!bUnattended)
            {
                webUpdate.YesNoMessageBoxEvent += (sCaption, sMessage) => MessageBox.Show(sMessage, sCaption, MessageBoxButtons.YesNo);
                webUpdate.ShowMessageBoxEvent += (sCaption, sMessage, icon) => MessageBox.Show(sMessage, sCaption, MessageBoxButtons.OK, icon);
            }
            webUpdate.UpdateTextEvent += sText => Console.Write(sText);
            webUpdate.ErrorOccuredEvent += sMessage => Console.Error.Write(sMessage);
            webUpdate.UpdateProgressEvent += (iCurrent, iTotal) => Console.WriteLine(iCurrent + "/" + iTotal);

            // the update thread is a foreground thread: the program ends when it is done
            webUpdate.StartUpdate();
        }
    }
}
