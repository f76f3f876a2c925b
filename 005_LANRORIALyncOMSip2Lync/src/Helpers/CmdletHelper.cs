/*
 * Runs PowerShell commands for the program and hands back their output as text and as objects.
 * Single commands go through one of two cached runspaces: the `ocs` flag picks the
 * `currentRunspaceOcs` or `currentRunspaceZenrilia` set. Each cached runspace is built lazily, has
 * its module imported, and is guarded by its own mutex. `GetPipelineOcs`/`GetPipelineZenrilia`
 * take that mutex and `RunCmdlet` releases it. Script batches, including any command whose output
 * goes to a file, instead run in a throwaway runspace with no shared state. `FreeResources` tears
 * down the `ocs` side. The path properties build folders under `Settings.Default.AppDataPath`,
 * probe them for write access and cache the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace LANRORIA.Lync.OMSip2Lync.Helpers
{
  /// <summary>
  /// All state is static, so every caller in the process shares the same runspaces, mutexes and
  /// cached paths.
  /// </summary>
  public class CmdletHelper
  {
    /// <summary>
    /// Cached configuration and runspace for the `ocs` path. If either is null, the next
    /// `GetPipelineOcs` builds a new runspace and re-imports the module; the error paths in
    /// `RunCmdlet` null them for exactly that reason.
    /// </summary>
    static RunspaceConfiguration currentRunspaceConfigurationOcs;
    static Runspace currentRunspaceOcs;
    /// <summary>
    /// The pipeline most recently handed out. `RunCmdlet` disposes each pipeline through its using
    /// block; `FreeResources` only checks whether one was ever created.
    /// </summary>
    static Pipeline currentPipelineOcs;
    static RunspaceConfiguration currentRunspaceConfigurationZenrilia;
    static Runspace currentRunspaceZenrilia;
    static Pipeline currentPipelineZenrilia;
    /// <summary>
    /// Unnamed mutexes, so they only coordinate threads of this process. Each is created lazily and
    /// held from the `WaitOne` in a `GetPipeline` method until `RunCmdlet` releases it on the same
    /// thread.
    /// </summary>
    static Mutex mxZenrilia;
    static Mutex mxOcs;

    /// <summary>
    /// A null or whitespace value means "not computed yet". Failed lookups return an empty string
    /// without caching, so the next access retries.
    /// </summary>
    static string _reportFilePath;
    static string _reportFilePathRel;
    static string _consoleOutputPath;

    /// <summary>
    /// Resolves `AppDataPath\ocs_cmdlet\report.htm`. For example, with `AppDataPath` `C:\Data` the
    /// result is `C:\Data\ocs_cmdlet\report.htm`, and the probe file is
    /// `C:\Data\ocs_cmdlet\report.htmwritetest`.
    /// </summary>
    public static string ReportFilePath
    {
      get
      {
        if (string.IsNullOrWhiteSpace(_reportFilePath))
        {

          // The directory is created before the probe, because the probe file could not be created
          // in a missing folder.
          try
          {
            string sFile = Settings.Default.AppDataPath;
            sFile = Path.Combine(sFile, @"ocs_cmdlet");
            sFile = Path.Combine(sFile, @"report.htm");

            FileInfo fi = new FileInfo(sFile);
            // (testweise) DirectoryInfo anlegen (falls nötig)
            if (!Directory.Exists(fi.DirectoryName) && fi.DirectoryName != null)
            { Directory.CreateDirectory(fi.DirectoryName); }

            // testet die Schreibberechtigung
            File.Create(sFile + @"writetest").Close();
            File.Delete(sFile + @"writetest");
            // Cached only after the probe was both created and deleted, so an unwritable folder is
            // never remembered as valid.
            _reportFilePath = sFile;
          }
          catch (Exception ex)
          {
            // Callers receive an empty string rather than an exception and must check for it.
            Helpers.Helper.WriteOutput("Get ReportFilePath EXCEPTION: " + ex.Message);
            return string.Empty;
          }
        }
        return _reportFilePath;
      }
    }


    /// <summary>
    /// Copies the report folder into `AppDataPath\report`, so a report page and its images exist
    /// under the root, and returns that copy's path. It depends on `ReportFilePath`; if that
    /// returned empty, the `FileInfo` constructor throws on the empty path, the catch logs it and
    /// empty is returned.
    /// </summary>
    public static string ReportFilePathRel
    {
      get
      {
        if (string.IsNullOrWhiteSpace(_reportFilePathRel))
        {
          string sFileRoot = Settings.Default.AppDataPath;

          try
          {
            
            // testet die Schreibberechtigung der Wurzel
            File.Create(sFileRoot + @"writetest").Close();
            File.Delete(sFileRoot + @"writetest");

            FileInfo fi = new FileInfo(ReportFilePath);
            string sFile = Path.Combine(sFileRoot, @"report");
            // (testweise) DirectoryInfo anlegen (falls nötig)
            if (!Directory.Exists(sFile)) { Directory.CreateDirectory(sFile); }

            // Only the top-level files of the `ocs_cmdlet` folder are copied, and existing copies
            // are overwritten; the images subfolder is handled separately below.
            foreach (FileInfo fileInfo in fi.Directory.EnumerateFiles())
            {
              File.Copy(fileInfo.FullName, Path.Combine(sFile, fileInfo.Name), true);
            }

            sFile = Path.Combine(sFile, @"images");
            // (testweise) DirectoryInfo anlegen (falls nötig)
            if (!Directory.Exists(sFile)) { Directory.CreateDirectory(sFile); }
            // If the source images folder does not exist, `EnumerateFiles` throws
            // `DirectoryNotFoundException`. The catch then returns empty and nothing is cached,
            // even though the top-level files were already copied.
            DirectoryInfo dirin = new DirectoryInfo(Path.Combine(fi.Directory.FullName,@"images"));
            foreach (var fileInfo in dirin.EnumerateFiles())
            {
              File.Copy(fileInfo.FullName, Path.Combine(sFile,fileInfo.Name), true);
            }
            // Built by concatenation with forward slashes rather than `Path.Combine`, e.g.
            // `C:\Data/report/report.htm`.
            _reportFilePathRel = Settings.Default.AppDataPath+ "/report/report.htm";

          }
          catch (Exception ex)
          {
            Helpers.Helper.WriteOutput("Get ReportFilePath EXCEPTION: " + ex.Message);
            return string.Empty;
          }
        }
        return _reportFilePathRel;
      }
    }

    /// <summary>
    /// Resolves `AppDataPath\ocs_cmdlet\console_output`, a file name with no extension.
    /// `fi.DirectoryName` is therefore the `ocs_cmdlet` folder, which is created if needed before
    /// the probe.
    /// </summary>
    public static string ConsoleOutputFilePath
    {
      get
      {
        if (string.IsNullOrWhiteSpace(_consoleOutputPath))
        {
          try
          {
            string sFile = Settings.Default.AppDataPath;
            sFile = Path.Combine(sFile, @"ocs_cmdlet");
            sFile = Path.Combine(sFile, @"console_output");
            FileInfo fi = new FileInfo(sFile);
            // (testweise) DirectoryInfo anlegen (falls nötig)
            if (!Directory.Exists(fi.DirectoryName) && fi.DirectoryName != null)
            { Directory.CreateDirectory(fi.DirectoryName); }
            // testet die Schreibberechtigung
            File.Create(sFile + @"writetest").Close();
            File.Delete(sFile + @"writetest");
            _consoleOutputPath = sFile;
          }
          catch (Exception ex)
          {
            Helpers.Helper.WriteOutput("Get ConsoleFilePath EXCEPTION: " + ex.Message);
            return string.Empty;
          }
        }
        return _consoleOutputPath;
      }
    }



    public static int GetVersion()
    {
      try
      {
        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Real-Time Communications"))
        {
          if (rk == null)
          {
            Helpers.Helper.WriteOutput("CheckVersion: Registry read failed");
            return 0;
          }
          object regkeyvalue = rk.GetValue("ProductVersion");
          if (regkeyvalue == null)
          {
            Helpers.Helper.WriteOutput("CheckVersion: Registry read failed");
            return 0;
          }
          string[] versionarray = regkeyvalue.ToString().Split(new[] { '.' });
          if (versionarray.Length == 4)
          {
            string version = versionarray[2];
            int version_int = 0;
            if (Int32.TryParse(version, out version_int))
            {
              return version_int;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Helpers.Helper.WriteOutput("CheckVersion EXCEPTION: " + ex.Message);
      }

      return 0;
    }

    /// <summary>
    /// Returns a fresh pipeline on the cached `ocs` runspace while holding `mxOcs`, or null if the
    /// mutex is not obtained within 55 seconds. It throws if the module import fails.
    /// </summary>
    private static Pipeline GetPipelineOcs()
    {
      if (mxOcs == null)
      {
        mxOcs = new Mutex(false);
      }
      if (currentRunspaceConfigurationOcs == null || currentRunspaceOcs == null)
      {
        currentPipelineOcs = null;
        Helpers.Helper.WriteOutput("Cmdlet: new Runspace");
        currentRunspaceConfigurationOcs = RunspaceConfiguration.Create();
        currentRunspaceOcs = RunspaceFactory.CreateRunspace(currentRunspaceConfigurationOcs);
        currentRunspaceOcs.Open();
        // The module name comes from two thresholds on `GetVersion`, tested from highest to
        // lowest; each test reads the registry again.
        Dictionary<string, object> oCommandParamsOcs = new Dictionary<string, object>() { { "Name", GetVersion() >= 9319 ? "SkypeForBusiness" : GetVersion() >= 7457 ? "Lync" : "OCS" } };
        string sout;
        object obout;
        // This recursive `RunCmdlet` call re-enters `GetPipelineOcs`. Because the runspace fields
        // are already set, it skips initialisation, takes the mutex and releases it again before
        // returning here.
        if (!RunCmdlet(true, "Import-Module", oCommandParamsOcs, out sout, out obout))
        {
          if (currentRunspaceOcs != null) { currentRunspaceOcs.Close(); }
          currentRunspaceOcs = null;
          currentRunspaceConfigurationOcs = null;
          Helpers.Helper.WriteOutput("Can't initialize OCS Powershell " + sout);
          throw new Exception("Can't initialize OCS Powershell " + sout);
        }
        ((Collection<PSObject>)obout).Clear();
      }
      // On success the calling thread owns `mxOcs` until `RunCmdlet` releases it, so concurrent
      // callers queue here for up to 55 seconds each.
      if (mxOcs.WaitOne(55000))
      { currentPipelineOcs = currentRunspaceOcs.CreatePipeline(); }
      else
      {
        return null;
      }
      return currentPipelineOcs;
    }

    /// <summary>
    /// Same scheme as `GetPipelineOcs` for the non-`ocs` runspace, except that the module name is
    /// fixed and the import output is left as it is.
    /// </summary>
    private static Pipeline GetPipelineZenrilia()
    {
      if (mxZenrilia == null)
      {
        mxZenrilia = new Mutex(false);
      }
      if (currentRunspaceConfigurationZenrilia == null || currentRunspaceZenrilia == null)
      {
        currentPipelineZenrilia = null;
        Helpers.Helper.WriteOutput("Cmdlet: new Runspace");
        currentRunspaceConfigurationZenrilia = RunspaceConfiguration.Create();
        currentRunspaceZenrilia = RunspaceFactory.CreateRunspace(currentRunspaceConfigurationZenrilia);
        currentRunspaceZenrilia.Open();
        string sout;
        object obout;
        Dictionary<string, object> oCommandParamsZenrilia = new Dictionary<string, object>() { { "Name", "OfficeMaster" } };
        
        if (!RunCmdlet(false, "Import-Module", oCommandParamsZenrilia, out sout, out obout))
        {
          if (currentRunspaceZenrilia != null) { currentRunspaceZenrilia.Close(); }
          currentRunspaceZenrilia = null;
          currentRunspaceConfigurationZenrilia = null;
          Helpers.Helper.WriteOutput("Can't initialize OfficeMaster Powershell " + sout);
          throw new Exception("Can't initialize OfficeMaster Powershell " + sout);
        }
      }
      if (mxZenrilia.WaitOne(55000))
      { currentPipelineZenrilia = currentRunspaceZenrilia.CreatePipeline(); }
      else
      {
        return null;
      }
      return currentPipelineZenrilia;
    }

    /// <summary>
    /// Releases only the `ocs` side; the Zenrilia runspace and mutex are left untouched. If a
    /// pipeline was ever handed out, the module is first removed through `RunCmdlet`, which takes
    /// and releases the mutex itself. Then the runspace and mutex are closed, so the next
    /// `GetPipelineOcs` rebuilds everything.
    /// </summary>
    public static void FreeResources()
    {
      if (currentPipelineOcs != null)
      {
        Dictionary<string, object> oCommandParamsOcs = new Dictionary<string, object>() { { "Name", GetVersion() >= 9319 ? "SkypeForBusiness" : GetVersion() >= 7457 ? "Lync" : "OCS" } };
        string sout;
        object obout;
        // If removal fails, the runspace is closed at once; the unconditional cleanup below then
        // finds it null.
        if (!RunCmdlet(true, "Remove-Module", oCommandParamsOcs, out sout, out obout))
        {
          if (currentRunspaceOcs != null) { currentRunspaceOcs.Close(); }
          currentRunspaceOcs = null;
          currentRunspaceConfigurationOcs = null;
        }
        // `obout` stays null when `RunCmdlet` fails, hence the check.
        if (obout != null)
        { ((Collection<PSObject>)obout).Clear(); }
        currentPipelineOcs.Dispose();
      }

      currentPipelineOcs = null;
      if (currentRunspaceOcs != null)
      {
        currentRunspaceOcs.Close();
        currentRunspaceOcs.Dispose();
      }
      currentRunspaceOcs = null;
      currentRunspaceConfigurationOcs = null;
      if (mxOcs != null)
      {
        mxOcs.Close();
        mxOcs.Dispose();
      }
      mxOcs = null;

    }

    public static bool RunCmdlet(bool ocs, string argsCmdLet, Dictionary<string, object> argDicParams, out string outputstring, out object outputobjects)
    {
      return RunCmdlet(ocs, argsCmdLet, argDicParams, out outputstring, out outputobjects, null);
    }

    /// <summary>
    /// Runs one command with named parameters. With a console output file it becomes a redirected
    /// script run in a fresh runspace; otherwise it runs as a typed command on the cached runspace
    /// chosen by `ocs`.
    /// </summary>
    public static bool RunCmdlet(bool ocs, string argsCmdLet, Dictionary<string, object> argDicParams, out string outputstring, out object outputobjects, string argSConsoleOutputFile)
    {
      outputstring = null;
      outputobjects = null;
      if (string.IsNullOrWhiteSpace(argsCmdLet))
      {
        outputstring = "Cmdlet must not be empty";
        return false;
      }

      if (!string.IsNullOrWhiteSpace(argSConsoleOutputFile))
      {
        string sCommand = argsCmdLet;
        if (argDicParams != null && argDicParams.Count > 0)
        {
          // Renders the parameters as script text: booleans become `$True`/`$False`, strings are
          // single-quoted with embedded quotes doubled, and other values use their default
          // formatting (null renders as nothing). For example, `Identity="a'b"` and `Enabled=true`
          // give ` -Identity 'a''b' -Enabled $True`.
          sCommand = argDicParams.Aggregate(sCommand, (current, kv) => current + string.Format(" -{0} {1}", kv.Key, kv.Value is bool ? "$" + kv.Value : kv.Value is string ? "'" + ((string)kv.Value).Replace("'", "''") + "'" : kv.Value));
        }
        // The command's success output goes to the file, so the returned text and objects hold
        // only what the script array overload still collects.
        sCommand = sCommand + string.Format(" > '{0}'", argSConsoleOutputFile.Replace("'", "''"));
        List<object> obclist;
        // This path uses the throwaway runspace, so it neither touches the cached runspaces nor
        // waits on a mutex.
        bool b = RunCmdlet(ocs, new[] {sCommand}, out outputstring, out obclist);
        outputobjects = obclist;
        return b;
      }
      StringBuilder sb_return = new StringBuilder();
      Helpers.Helper.WriteOutput("Cmdlet: create Pipeline for Command " + argsCmdLet);
      // An initialisation failure in `GetPipeline` throws here, outside the try below, so it
      // propagates to the caller.
      using (Pipeline pipeline = ocs ? GetPipelineOcs() : GetPipelineZenrilia())
      {
        // Null means the mutex wait timed out; the mutex is not held, so there is nothing to
        // release.
        if (pipeline == null)
        {
          Helpers.Helper.WriteOutput("Cmdlet: CANT create Pipeline for Command " + argsCmdLet);
          return false;
        }

        Command command = new Command(argsCmdLet);
        // Dictionary für Parameter benutzen, Key = ParameterString, Value = Paramtervalue
        if (argDicParams != null && argDicParams.Count > 0)
        {
          foreach (KeyValuePair<string, object> param in argDicParams)
          {
            Helpers.Helper.WriteOutput("Cmdlet: Add Param " + param.Key + "=" + (param.Value == null ? "null" : param.Value.ToString()));
            // Parameters are bound as objects, not as text, so values need no quoting.
            command.Parameters.Add(param.Key, param.Value);
          }
        }

        pipeline.Commands.Add(command);
        
        try
        {
          PipelineReader<PSObject> pipelineReaderOut = pipeline.Output;
          PipelineReader<object> pipelineReaderErr = pipeline.Error;
          Helpers.Helper.WriteOutput("Cmdlet: Invoke Pipeline");
          // `outputobjects` receives only the collection returned by `Invoke`. The text
          // concatenates returned items, then anything left in the output reader, then error
          // records, one line each.
          Collection<PSObject> objects = pipeline.Invoke();
          outputobjects = objects;
          Helpers.Helper.WriteOutput("Cmdlet: returnobjects: " + objects.Count);
          foreach (PSObject outputitem in objects)
          {
            sb_return.AppendLine(outputitem.ToString());
          }
          Helpers.Helper.WriteOutput("Cmdlet: outputobjects: " + pipelineReaderOut.Count);
          foreach (PSObject outputitem in pipelineReaderOut.ReadToEnd())
          {
            sb_return.AppendLine(outputitem.ToString());
          }
          Helpers.Helper.WriteOutput("Cmdlet: errorobjects: " + pipelineReaderErr.Count);
          foreach (object outputitem in pipelineReaderErr.ReadToEnd())
          {
            sb_return.AppendLine(outputitem.ToString());
          }
          pipelineReaderOut.Close();
          pipelineReaderErr.Close();
        }
        catch (CmdletInvocationException ex)
        {
          Helpers.Helper.WriteOutput("Cmdlet: CmdletInvocationException " + ex.Message);
          // Closing and nulling the runspace makes the next call rebuild it and re-import the
          // module. The mutex is released here because this return skips the release after the
          // using block.
          outputstring = ex.Message;
          // Pipeline ist nach exception nicht mehr valid, muss neu angelegt werden
          // beim n‰chsten Versuch, dann wird getpipeline erneut aufgerufen
          command = null;
          if (ocs)
          { if (currentRunspaceOcs != null) { currentRunspaceOcs.Close(); } currentRunspaceOcs = null; currentRunspaceConfigurationOcs = null; }
          else
          { if (currentRunspaceZenrilia != null) { currentRunspaceZenrilia.Close(); } currentRunspaceZenrilia = null; currentRunspaceConfigurationZenrilia = null; }
          if (ocs)
          { mxOcs.ReleaseMutex(); }
          else
          { mxZenrilia.ReleaseMutex(); }
          return false;
        }
        catch (Exception ex)
        {
          Helpers.Helper.WriteOutput("Cmdlet: Exception " + ex.Message);
          if (ocs)
          { Helpers.Helper.WriteOutput("Cmdlet: Exception " + ex.Message); if (currentRunspaceOcs != null) { currentRunspaceOcs.Close(); } currentRunspaceOcs = null; currentRunspaceConfigurationOcs = null; }
          else
          { if (currentRunspaceZenrilia != null) { currentRunspaceZenrilia.Close(); } currentRunspaceZenrilia = null; currentRunspaceConfigurationZenrilia = null; }
          command = null;
          outputstring = ex.Message;
          if (ocs)
          { mxOcs.ReleaseMutex(); }
          else
          { mxZenrilia.ReleaseMutex(); }
          return false;
        }
        command = null;
      }

      // Releases the mutex acquired by GetPipelineOcs/GetPipelineZenrilia. Every path that got a
      // pipeline must reach one release, so a new return added inside the using needs its own
      // release.
      if (ocs)
      { mxOcs.ReleaseMutex(); }
      else
      { mxZenrilia.ReleaseMutex(); }
      // On success `outputstring` is the collected text; an empty string means the command
      // produced no output and no errors.
      outputstring = sb_return.ToString();
      Helpers.Helper.WriteOutput("Cmdlet: Result=" + outputstring);
      return true;
    }

    public static Dictionary<string, object> AnalyzeCmdletOutput(object cmdletreturnobject, out string outputstring)
    {
      outputstring = null;
      return null;
    }

    /// <summary>
    /// Runs script lines in a new runspace that is disposed afterwards, with no mutex and no cached
    /// state. The pipeline sets `$ConfirmPreference` to None, imports the module (chosen like
    /// `GetPipelineOcs` when `ocs` is true, fixed otherwise), adds each script, then sets the
    /// preference back to High. Results are collected in this order: returned items, then error
    /// records, then remaining output.
    /// </summary>
    public static bool RunCmdlet(bool ocs, string[] arg_sCmdLets, out string outputstring, out List<object> outputobjects)
    {
      outputobjects = null;
      // Null or empty input returns false with `outputobjects` null.
      if (arg_sCmdLets == null || arg_sCmdLets.Length == 0)
      {
        outputstring = "Cmdlet must not be empty";
        return false;
      }
      StringBuilder sb_return = new StringBuilder();
      try
      {
        // Create the runspace
        Helpers.Helper.WriteOutput("Cmdlet: new runspace");
        using (Runspace rs = RunspaceFactory.CreateRunspace())
        {
          // Open the runspace
          rs.Open();

          // Create a pipeline for the runspace
          Helpers.Helper.WriteOutput("Cmdlet: new Pipeline");
          using (Pipeline pipeline = rs.CreatePipeline())
          {
            Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline $ConfirmPreference=\"None\"");
            // Added before the user scripts so they run without confirmation prompts.
            pipeline.Commands.AddScript("$ConfirmPreference=\"None\"");
            if (ocs)
            {
              if (GetVersion() >= 9319)
              {
                Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline Import-Module -Name SkypeForBusiness");
                pipeline.Commands.AddScript("Import-Module -Name SkypeForBusiness");
              }
              else if (GetVersion() >= 7457)
              {
                Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline Import-Module -Name Lync");
                pipeline.Commands.AddScript("Import-Module -Name Lync");
              }
              else
              {
                Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline Import-Module -Name OCS");
                pipeline.Commands.AddScript("Import-Module -Name OCS");
              }
            }
            if (!ocs)
            {
              Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline Import-Module -Name OfficeMaster");
              pipeline.Commands.AddScript("Import-Module -Name OfficeMaster");
            }
            foreach (string argsCmdLet in arg_sCmdLets)
            {
              Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline " + argsCmdLet);
              pipeline.Commands.AddScript(argsCmdLet);
            }
            Helpers.Helper.WriteOutput("Cmdlet: AddScript to Pipeline $ConfirmPreference=\"High\"");
            pipeline.Commands.AddScript("$ConfirmPreference=\"High\"");
            PipelineReader<PSObject> pipelineReaderOut = pipeline.Output;
            PipelineReader<Object> pipelineReaderErr = pipeline.Error;
            Helpers.Helper.WriteOutput("Cmdlet: Invoke Pipeline");
            Collection<PSObject> objects = pipeline.Invoke();
            // The list is created only after `Invoke` succeeds; on an exception `outputobjects`
            // remains null.
            outputobjects = new List<object>();
            Helpers.Helper.WriteOutput("Cmdlet: returnobjects: " + objects.Count);
            foreach (PSObject outputitem in objects)
            {
              outputobjects.Add(outputitem);
              sb_return.AppendLine(outputitem.ToString());
            }
            Helpers.Helper.WriteOutput("Cmdlet: errorobjects: " + pipelineReaderErr.Count);
            foreach (object outputitem in pipelineReaderErr.ReadToEnd())
            {
              outputobjects.Add(outputitem);
              sb_return.AppendLine(outputitem.ToString());
            }
            Helpers.Helper.WriteOutput("Cmdlet: outputobjects: " + pipelineReaderOut.Count);
            foreach (PSObject outputitem in pipelineReaderOut.ReadToEnd())
            {
              outputobjects.Add(outputitem);
              sb_return.AppendLine(outputitem.ToString());
            }
            pipelineReaderOut.Close();
            pipelineReaderErr.Close();
          }
        }
      }
      catch (CmdletInvocationException ex)
      {
        Helpers.Helper.WriteOutput("Cmdlet: CmdletInvocationException " + ex.Message);
        // Both catch blocks report only the message; the runspace is disposed by the using blocks,
        // so there is nothing to reset.
        outputstring = ex.Message;
        return false;
      }
      catch (Exception ex)
      {
        Helpers.Helper.WriteOutput("Cmdlet: Exception " + ex.Message);
        outputstring = ex.Message;
        return false;
      }
      // `outputstring` holds one line per collected item, in the same order as `outputobjects`.
      outputstring = sb_return.ToString();
      Helpers.Helper.WriteOutput("Cmdlet: Result= " + outputstring);
      return true;
    }
  }
}
