using System.IO;
using System.Windows;
using System.ServiceProcess;

namespace LANRORIA.Lync.OMSip2Lync.Helpers
{
    /// <summary>
    /// Class to save any True/False states for this application
    /// Supports saving true/false states in *.state files in the application data folder
    /// </summary>
    public class StateSaver
    {
        /// <summary>
        /// Create a state File, if that file does not already exists
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        private bool CreateFile(string sFileName)
        {
            try
            {
                // A failed existence check (any exception or an empty data path) counts as "not
                // there", so creation is then attempted.
                if (!FileExists(sFileName))
                {
                    var setting = new Settings();
                    string pathForStateFolder = setting.AppDataPath;

                    if (string.IsNullOrEmpty(pathForStateFolder))
                        return false;

                    // The file is created empty and closed at once; only its presence carries
                    // meaning, and an empty file reads back as the caller's default.
                    File.Create(Path.Combine(pathForStateFolder, sFileName) + ".state").Close();
                }
            }
            catch { return false; }

            // Success is re-checked on disk instead of trusted from File.Create, so an empty data
            // path also yields false here.
            return FileExists(sFileName);
        }

        /// <summary>
        /// Force delete a state file
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        private bool DeleteFile(string sFileName)
        {
            try
            {
                if (FileExists(sFileName))
                {
                    var setting = new Settings();
                    string pathForStateFolder = setting.AppDataPath;

                    if (string.IsNullOrEmpty(pathForStateFolder))
                        return false;

                    File.Delete(Path.Combine(pathForStateFolder, sFileName) + ".state");
                }
            }
            catch { return false; }

            // Returns true when the file was already absent, so deleting twice is not an error.
            return !FileExists(sFileName);
        }

        /// <summary>
        /// Check if the State File exists
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        private bool FileExists(string sFileName)
        {
            try
            {
                var setting = new Settings();
                string pathForStateFolder = setting.AppDataPath;

                if (string.IsNullOrEmpty(pathForStateFolder))
                    return false;

                // Every state name maps to "<AppDataPath>\<name>.state"; the name is not checked,
                // so a name holding a path separator reaches outside that folder.
                return File.Exists(Path.Combine(pathForStateFolder, sFileName) + ".state");
            }
            catch { return false; }
        }

        /// <summary>
        /// Return the True or false from the state file
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        private bool? ReadFile(string sFileName, bool? bDefault)
        {
            try
            {
                var setting = new Settings();
                string pathForStateFolder = setting.AppDataPath;

                if (string.IsNullOrEmpty(pathForStateFolder))
                    return bDefault;

                // A missing file throws here and falls to the catch, so an unset state returns
                // bDefault.
                using (StreamReader sr = File.OpenText(Path.Combine(pathForStateFolder, sFileName) + ".state"))
                {
                    string s = sr.ReadToEnd();
                    sr.Close();
                    bool b = false;
                    // Content must be "True" or "False" (case-insensitive, surrounding spaces
                    // allowed); anything else, including an empty file, yields bDefault.
                    if (bool.TryParse(s, out b))
                        return b;
                    else
                        return bDefault;
                }
            }
            catch
            {
                return bDefault;
            }
        }

        /// <summary>
        /// Save a true or false value to the state file
        /// </summary>
        /// <param name="sFileName"></param>
        /// <param name="bValue"></param>
        /// <returns></returns>
        private bool WriteFile(string sFileName, bool? bValue)
        {
            try
            {
                var setting = new Settings();
                string pathForStateFolder = setting.AppDataPath;

                if (string.IsNullOrEmpty(pathForStateFolder))
                    return false;

                using (StreamWriter sr = File.CreateText(Path.Combine(pathForStateFolder, sFileName) + ".state"))
                {
                    // A null value writes an empty file, which ReadFile later treats as unparsable
                    // and returns the default for.
                    sr.Write(bValue.ToString());
                    sr.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get whether the state file exists; set writes the value or deletes the file on null
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public bool? this[string sFileName]
        {
            // This indexer reports presence only, never the stored value; a file holding "False"
            // still gives true here.
            get { return FileExists(sFileName); }
            set 
            {
                // Writing true or false creates the file with that text, so both make the one-key
                // getter return true; only null removes it.
                if (value != null)
                    WriteFile(sFileName, value);
                else
                    DeleteFile(sFileName); 
            }
        }

        /// <summary>
        /// Read/Write state value to state file
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public bool? this[string sFileName, bool? bDefault]
        {
            get { return ReadFile(sFileName, bDefault); }
            // Unlike the one-key setter, null here writes an empty file rather than deleting it.
            set { WriteFile(sFileName, value); }
        }
    }
}
