/*
 * Runs the remote omgfilesysteminfo command over SSH and returns either parsed file system entries
 * or the command's output lines. Without RawOutput it requests XML, drops the first and last
 * output lines, and parses the rest into ZendaBex.FileSystemInfo objects, which the MountFilter
 * and FileSystemFilter regular expressions can narrow. With RawOutput, RawFormat chooses the
 * output switch, LuaFilter is appended as one quoted shell argument, and the trimmed lines are
 * written as a list. Errors raised while handling the output are written as the exception object
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Xml;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace DradeVel
{
    [Cmdlet(VerbsCommon.Get, "OmFileSystemInfo")]
    public class GetOmFileSystemInfo : ZenriliaCmdlet
    {
        /// <summary>
        /// Read only in the raw path; ignored when RawOutput is false.
        /// </summary>
        private string _LuaFilter;
        /// <summary>
        /// Used as a .NET regular expression and matched anywhere in each entry's mount point,
        /// since IsMatch is not anchored.
        /// </summary>
        private string _MountFilter;
        private string _FileSystemFilter;
        /// <summary>
        /// Used only when RawOutput is true; any value other than json, txt or lua falls back to
        /// the xml switch.
        /// </summary>
        private string _RawFormat = "xml";
        /// <summary>
        /// Defaults to false, so the parsed path runs unless the caller sets RawOutput.
        /// </summary>
        private bool _RawOutput;

        public GetOmFileSystemInfo()
        {
        }

        // Get only those elements that have matching mount points
        [Parameter(
            Position = 2,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Apply MountPoint filter, returns only infos where specified MountPoint matches (RawOutput=FALSE only)")
        ]
        [ValidateNotNullOrEmpty()]
        public string MountFilter
        {
            get
            {
                return _MountFilter;
            }
            set
            {
                _MountFilter = value;
            }
        }
        // Get only those elements with matching file system
        [Parameter(
            Position = 3,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Apply FileSystem filter, returns only infos where specified FileSystem matches (RawOutput=FALSE only)")
        ]
        [ValidateNotNullOrEmpty()]
        public string FileSystemFilter
        {
            get
            {
                return _FileSystemFilter;
            }
            set
            {
                _FileSystemFilter = value;
            }
        }

        // Specify the output type
        [Parameter(
            Position = 4,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies how the returned string is formated (default xml) if RawOutput is set to TRUE (available: xml, json, txt, lua)")
        ]
        [ValidateNotNullOrEmpty()]
        public string RawFormat
        {
            get
            {
                return _RawFormat;
            }
            set
            {
                _RawFormat = value;
            }
        }

        // Get the raw output
        [Parameter(
            Position = 5,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "If set to TRUE (default=FALSE) specifies that the Raw command output is returned")
        ]
        [ValidateNotNullOrEmpty()]
        public bool RawOutput
        {
            get
            {
                return _RawOutput;
            }
            set
            {
                _RawOutput = value;
            }
        }

        // Get the LuaFilter
        [Parameter(
            Position = 6,
            Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Regular expression (LUA format) to apply as filter to get only specific elements (only meaningful with RawFormat=TRUE)")
        ]
        [ValidateNotNullOrEmpty()]
        public string LuaFilter
        {
            get
            {
                return _LuaFilter;
            }
            set
            {
                _LuaFilter = value;
            }
        }

        public override void Run()
        {
            object result = null;
            if (!RawOutput)
            {
                // Construct command statement: Only Raw output format supports luafile parameter
                string statement = @"omgfilesysteminfo --xml ";
                // The parsed path always asks for XML because the code below reads element names;
                // LuaFilter is not passed on this path.
                result = zenrilia.DoCmdSsh(statement);
                try
                {
                    // If the command result is not a string, or is null or empty, it is written
                    // out unchanged in the else branch below.
                    string resultString = result as String;
                    if (!String.IsNullOrEmpty(resultString))
                    {
                        // Splits only on CRLF pairs; the first and last lines are then removed, so
                        // the three lines A, B, C leave only B.
                        List<string> resultLines = new List<string>(resultString.Split(new string[] { "\r\n" }, StringSplitOptions.None));
                        if (resultLines.Count > 0)
                        {
                            // The Count checks keep RemoveAt from throwing when the output has
                            // fewer than two lines.
                            resultLines.RemoveAt(0);
                        }
                        if (resultLines.Count > 0)
                        {
                            resultLines.RemoveAt(resultLines.Count - 1);
                        }
                        // Read each returned XmlDocument and generate a FileSystemInfo only if the queried file system actually exists
                        XmlDocument doc = new XmlDocument();
                        // The remaining lines are joined with no separator and must form one
                        // well-formed XML document; a parse error lands in the catch and is
                        // written as an exception.
                        doc.LoadXml(String.Join("", resultLines.ToArray()));
                        List<ZendaBex.FileSystemInfo> infoList = new List<ZendaBex.FileSystemInfo>();
                        // If there is no omgsysteminfo root, nothing is written at all, not even
                        // an empty list.
                        XmlNode root = doc.SelectSingleNode("/omgsysteminfo");
                        if (root != null)
                        {
                            foreach (XmlNode node in root)
                            {
                                // Only child elements whose name contains id become entries, so an
                                // element named id1 qualifies. A missing child field makes
                                // SelectSingleNode return null, and reading its InnerText then
                                // throws into the catch, ending the whole run.
                                if (node != null && node.Name.Contains("id"))
                                {
                                    ZendaBex.FileSystemInfo info = new ZendaBex.FileSystemInfo();
                                    info.PercentUsed = node.SelectSingleNode("percentused").InnerText;
                                    info.MountPoint = node.SelectSingleNode("mountpoint").InnerText;
                                    info.FileSystem = node.SelectSingleNode("filessystem").InnerText;
                                    info.Used = node.SelectSingleNode("used").InnerText;
                                    info.Available = node.SelectSingleNode("available").InnerText;
                                    info.Size = node.SelectSingleNode("size").InnerText;                                    
                                    
                                    // Process additional filter (if any)
                                    if (!String.IsNullOrEmpty(MountFilter) && !String.IsNullOrEmpty(FileSystemFilter))
                                    {
                                        // When both filters are set, an entry must match both;
                                        // with only one filter, only that field is tested; with
                                        // none, every entry is kept. The regexes are built again
                                        // for each entry, and an invalid pattern throws into the
                                        // catch.
                                        Regex re = new Regex(MountFilter);
                                        Regex rfs = new Regex(FileSystemFilter);
                                        if (re.IsMatch(info.MountPoint) && rfs.IsMatch(info.FileSystem))
                                            infoList.Add(info);
                                    } else if (!String.IsNullOrEmpty(MountFilter)) {
                                        Regex re = new Regex(MountFilter);
                                        if (re.IsMatch(info.MountPoint))
                                            infoList.Add(info);
                                    } else if (!String.IsNullOrEmpty(FileSystemFilter)) {
                                        Regex rfs = new Regex(FileSystemFilter);
                                        if (rfs.IsMatch(info.FileSystem))
                                            infoList.Add(info);
                                    } else {
                                        infoList.Add(info);
                                    }
                                }
                            }
                            // The filtered list is written as one object, which is empty when no
                            // entry passes the filters.
                            WriteObject(infoList);
                        }
                    }
                    else
                    {
                        WriteObject(result);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions go to the output stream rather than being raised, so the caller
                    // receives an Exception object as the result.
                    WriteObject(e);
                }
            }
            else
            {
                // Construct the command statement; to get the raw output: with or without xml
                string statement = @"omgfilesysteminfo --";
                // Maps RawFormat to a command switch: txt maps to the dot switch, and an unknown
                // value such as yaml falls through to xml.
                switch (RawFormat)
                {
                    case "json":
                        statement += "json ";
                        break;
                    case "txt":
                        statement += "dot ";
                        break;
                    case "lua":
                        statement += "lua ";
                        break;
                    case "xml":
                    default:
                        statement += "xml ";
                        break;
                }
                if (!String.IsNullOrEmpty(LuaFilter))
                {
                    // Single quoting keeps the filter as one literal argument; for example, a'b
                    // becomes 'a'\''b'.
                    statement += QuoteShellArgument(LuaFilter);
                }
                result = zenrilia.DoCmdSsh(statement);
                // Handle Output
                try
                {
                    string resultString = result as String;
                    if (!String.IsNullOrEmpty(resultString))
                    {
                        // Uses the same CRLF split and first/last line trimming as the parsed
                        // path; a result that is empty or not a string writes nothing here.
                        List<string> resultLines = new List<string>(resultString.Split(new string[] { "\r\n" }, StringSplitOptions.None));
                        if (resultLines.Count > 0)
                        {
                            resultLines.RemoveAt(0);
                        }
                        if (resultLines.Count > 0)
                        {
                            resultLines.RemoveAt(resultLines.Count - 1);
                        }
                        // The remaining lines are written as one list object.
                        WriteObject(resultLines);
                    }
                }
                catch (Exception e)
                {
                    WriteObject(e);
                }
            }
        }

        // Wraps a value in single quotes so the remote shell treats it as one literal argument
        private static string QuoteShellArgument(string value)
        {
            // A null value gives an empty quoted argument instead of throwing.
            if (value == null)
            {
                return @"''";
            }
            // Inside single quotes only the quote character itself is special, so each ' closes
            // the quote, adds an escaped quote and reopens it: it's becomes 'it'\''s'.
            return @"'" + value.Replace(@"'", @"'\''") + @"'";
        }
    }

}
