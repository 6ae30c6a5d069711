using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Evveto.Formativ.Utilities;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;


namespace Evveto.Fml.Cleaner
{
    /// <summary>
    /// Finds and replaces the invalid XML 1.0 Characters with a specified character
    /// </summary>
    ///
    public class FmlCleaner
    {
        private String replaceChar;
        private String wipFilePath;  // working file path
        private String masterFilePath;    // Backup Fedx file path
        private String xmlData;  // XML Data
        private String errorMessage;
       
        private int processUptoMaxIllegalCharacters = 500;   // process upto how many illegal characters
        private int illegalCharactersCounter = 0;            // total illegal characters found so far
        private bool initProcess;
        private bool performXmlMarkerTest;
        private bool backupMasterFile;
        private MSXML2.DOMDocument60 xmlDomDoc;   // MS XMLDom-ument object
        private XmlDocument xmlDoc;   // XML object
        private System.Text.Encoding currentEncoding;
        private System.Text.Encoding defaultEncoding;
        private System.Collections.Specialized.StringCollection problematicCharsList = new System.Collections.Specialized.StringCollection();

        /// <summary>
        /// Constructs a new instance of the FmlCleaner class with default values.
        /// </summary>
        public FmlCleaner()
        {
            BackupMasterFileFolderName = "backup";
            BackupMasterFileSeparateFolder = false;
            this.backupMasterFile = true;
            this.performXmlMarkerTest = false; // This variable is required while reading
            // all the byte encoding from the xml file. FmlCleaner
            // expects the input to be an xml file.
            this.xmlDoc = XmlDoc.Instance();
            this.xmlDomDoc = new MSXML2.DOMDocument60Class();
            this.xmlDomDoc.async = false;
            this.xmlDomDoc.resolveExternals = false;
            // External resources are not fetched during the load. async is false, so load returns
            // only after parsing ends, and parseError is ready to read.
            this.xmlDomDoc.validateOnParse = true;
        }

        /// <summary>
        /// Reads parameter value from the string
        /// </summary>
        /// <param name="field">String to read parameter value from</param>
        /// <param name="name">Parameter name.</param>
        /// <returns>Parameter value found, or empty string if parameter was not found.</returns>
        public String GetParameterValue(String field, String name)
        {
            if (field == null)
            {
                throw new ArgumentNullException("field");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            String result = String.Empty;

            if ((0 < field.Length) && (0 < name.Length))
            {
                // Match quoted parameter first.
                Regex regex = new Regex(name + @"[ \t]*=[ \t]*(""?)([^""]*)(""?)[ \t]*[;\(]*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                Match match = regex.Match(field);

                if (match.Success)
                {
                    result = match.Groups[2].Value;
                    // For an unquoted value, the text is cut at the first space, tab, ';' or '('.
                    // For example, encoding=latin1; gives latin1.
                    if (0 == match.Groups[1].Value.Length)
                    {
                        // If value is no quoted then take all the characters until the space is met.
                        regex = new Regex(@"[^ \t;\(]+", RegexOptions.CultureInvariant | RegexOptions.Compiled);
                        match = regex.Match(result);

                        if (match.Success)
                        {
                            result = match.Value;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Read all lines from the specified file.
        /// On every XML file load parse current encoding and create current encoding according to the parsed value.
        /// </summary>
        /// <param name="lines">Array of read lines.</param>
        /// <returns>True if read was OK, False - if read failed.</returns>
        private bool ReadXmlFile(out String[] lines)
        {
            if (currentEncoding == null)
            {
                xmlData = IoHelper.LoadFromFile(wipFilePath, defaultEncoding);
            }
            else
            {
                xmlData = IoHelper.LoadFromFile(wipFilePath, currentEncoding);
            }

            if ((!performXmlMarkerTest) && !IsXmlFile())
            {
                // File is not XML so we have nothing to do.
                throw new ApplicationException(String.Format("No XML header information found " +
                "in the '{0}' file.", wipFilePath));
            }
            // The header test runs only on the first read of each Execute call. InitVariables
            // resets the flag.
            performXmlMarkerTest = true;

            String value; // Temp storage

            // Splitting on '\n' alone leaves any '\r' at the end of each line. Joining with "\n"
            // in UpdateProblematicLine therefore restores the original line endings.
            lines = xmlData.Split('\n');

            if (0 == lines.Length)
            {
                // File is empty.
                return false;
            }

            if (currentEncoding == null)
            {
                value = GetParameterValue(lines[0], "encoding");
                if (0 < value.Length)
                {
                    try
                    {
                        currentEncoding = Encoding.GetEncoding(value);
                        if (currentEncoding.CodePage != defaultEncoding.CodePage)
                        {   // If current encoding is already default encoding then don't reload the page
                            // This reads the file again in the declared encoding and replaces
                            // lines through the out parameter. performXmlMarkerTest is already
                            // true, so the header test is skipped. currentEncoding is now set, so
                            // the recursion goes only one level deep.
                            ReadXmlFile(out lines);
                        }
                    }
                    catch
                    {
                        // Create default encoding.
                        currentEncoding = defaultEncoding;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Takes the line number of the document, and the position of that line where the 
        /// character is suspected to be an invalid character.
        /// </summary>
        /// <param name="lineNumber">line number of the document, where the illegal character was found</param>
        /// <param name="linePosition">position of the illegal character in the matching line</param>
        /// <param name="reason">description of the error</param>
        private bool ReplaceIllegalCharacters(int lineNumber, int linePosition, string reason)
        {
            String modLine;                     // Text where characters substitution was made
            String[] lines = null;              // Lines of the text file
            String problematicChar;             // Character that doesn't match the rules

            // Returning true tells CleanupXml to stop. Returning false means one change was saved
            // and the file should be parsed again.
            if (illegalCharactersCounter >= processUptoMaxIllegalCharacters)
            {
                return true;
            }

            // The counter goes up before the read, so an attempt that changes nothing still counts
            // toward the limit. That keeps the recursion in CleanupXml bounded.
            illegalCharactersCounter += 1;
            if (!ReadXmlFile(out lines))
            {
                return true;
            }

            // Line and position arrive zero-based because CleanupXml subtracts one from the
            // parser's one-based values.
            string text = lines[lineNumber];
            if (RemoveIllegalHexadecimalNumberSequence(text, linePosition, out modLine, out problematicChar))
            {
                UpdateProblematicLine(lineNumber, lines, modLine, problematicChar, reason);
            }
            else
            {
                // Only the character at the reported position is replaced. A position past the end
                // of the line holds no character, so nothing is changed and processing stops.
                problematicChar = linePosition < text.Length ? text.Substring(linePosition, 1) : String.Empty;
                if (0 < problematicChar.Length)
                {
                    modLine = text.Remove(linePosition, 1).Insert(linePosition, replaceChar);
                    UpdateProblematicLine(lineNumber, lines, modLine, problematicChar, reason);
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        // update problematic line and save to the file
        private void UpdateProblematicLine(int lineNumber, string[] lines, string modLine, string problematicChar, string reason)
        {
            lines[lineNumber] = modLine;
            xmlData = String.Join("\n", lines);

            problematicCharsList.Add(string.Format("{0}, Error: {1}", problematicChar, reason));
            // Each fix is written to the working copy, because CleanupXml loads the file from disk
            // and not from xmlData.
            Save(wipFilePath);   // first save to the wip Filepath
        }

        /// <summary>
	    /// Removes (replaces) the character from the text where it might break the xml file. 
	    /// This replaces &#xNN; sequence only where NN is hexadecimal number.
	    /// </summary>
        private bool RemoveIllegalHexadecimalNumberSequence(string text, int linePosition, out string modText, out string problematicChar)
        {
            // Only the two-digit and one-digit forms of a hexadecimal character reference are
            // tried. Any other fault falls back to replacing the single character in
            // ReplaceIllegalCharacters.
            if (ReplaceCharacterUsingRegularExpression("&#x[0-9a-f][0-9a-f];", text, linePosition, out modText, out problematicChar))
            {
                return true;
            }
            if (ReplaceCharacterUsingRegularExpression("&#x[0-9a-f];", text, linePosition, out modText, out problematicChar))
            {
                return true;
            }
            return false;
        }

        private bool ReplaceCharacterUsingRegularExpression(String pattern, String text, int linePosition, out string modText, out string problematicChar)
        {
            bool result = false;
            problematicChar = string.Empty;
            modText = string.Empty;
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
            MatchCollection matches = regex.Matches(text);
            if (matches == null)
                return false;

            foreach (Match match in matches)
            {
                problematicChar = match.Value;
                if (IsCharacterMatchErrorNumber(problematicChar, match.Index, linePosition))
                {
                    // Only the match at the error position is replaced; legal references stay.
                    modText = text.Remove(match.Index, match.Length).Insert(match.Index, replaceChar);
                    result = true;
                    break;
                }
            }
            return result;

        }

        /// <summary>
	    /// check illegal character position
	    /// </summary>
        private bool IsCharacterMatchErrorNumber(String problematicChar, int problematicCharPosition, int originalPos)
        {
            // This accepts an error reported from two characters before the end of the match to
            // one character past it. Example: "&#x1F;" at index 10 has length 6, so endPos is 16
            // and positions 14, 15, 16 and 17 match.
            int endPos = problematicChar.Length + problematicCharPosition;

            return (endPos == originalPos || (endPos - 1) == originalPos
                || (endPos - 2) == originalPos || (endPos + 1) == originalPos);
            // also, check for exclusive cases starting one character ahead
        }

        //create working copy of fedx
        private void CreateWorkingCopy()
        {
            initProcess = true;
            // The working copy has a fixed name in the temp folder, so each run overwrites the one
            // before. The master file is written only in UpdateMasterFile.
            String tempWipFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"fmlcleaner_working_copy.wip");
            try
            {
                System.IO.File.Copy(this.wipFilePath, tempWipFilePath, true);
            }
            finally
            {
                // From here on, wipFilePath points to the temp copy. Every later load and save
                // uses it.
                this.wipFilePath = tempWipFilePath;
            }
        }

        //returns true, if the file is incompatible with this processor
        private bool IsInvalidFileType(string reason)
        {
            if (reason.StartsWith("System does not support the specified encoding", StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = string.Format("Following error received on loading the file. \n\n{0}", reason);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if fedx title contains hard returns or special characters
        /// </summary>
        private bool IsHardReturnExists(string value)
        {
            if(value.Contains("\r\n"))
                return true;
            if(value.Contains("\r"))
                return true;
            if(value.Contains("\n"))
                return true;
            return false;
        }

        /// <summary>
	    /// Remove Carriage returns and line feeds
	    /// </summary>
        private String ReplaceHardReturn(String value, String replaceChar)
        {
            value = value.Replace("\r\n", replaceChar);
            value = value.Replace("\r", replaceChar);
            value = value.Replace("\n", replaceChar);
            return value;
        }

        //check if FMLNAME contains hard returns
        private bool RemoveIllegalCharactersFromAttachmentsName(MSXML2.DOMDocument60 domDocument)
        {
            bool result = false;
            // Attachments are checked on whatever xmlDomDoc last loaded. The working copy is
            // created first so that the save below does not go to the master file.
            if (!initProcess) CreateWorkingCopy();
            //are there any attachments?
            MSXML2.IXMLDOMNodeList nodes = domDocument.selectNodes("//attachments/attach");
            //loop through each attach node and check for title attribute to have illegal characters
            //for each found instance, update the attribute with a replace char
            foreach (MSXML2.IXMLDOMNode nodeAttachment in nodes)
            {
                foreach (MSXML2.IXMLDOMNode attachedValue in nodeAttachment.attributes)
                {
                    string value = (string)attachedValue.nodeValue;
                    if(IsHardReturnExists(value))
                    {
                        attachedValue.nodeValue = ReplaceHardReturn(value, replaceChar);
                        problematicCharsList.Add(string.Format("Hard return found in Attachment attribute. Name: '{0}' value: '{1}'", attachedValue.nodeName, value));
                        result = true;
                    }
                }
            }

            if (result)
            {
                // Save writes in the declared encoding, which ReadXmlFile parses when no character
                // fix has done so. The DOM has loaded, so the header test is skipped.
                if (currentEncoding == null)
                {
                    String[] lines;
                    performXmlMarkerTest = true;
                    ReadXmlFile(out lines);
                }
                // xml re-serializes the whole DOM, which replaces any text built up line by line.
                xmlData = domDocument.xml;
                Save(wipFilePath);   //first save to the wip Filepath
            }

            return result;
        }

        //Main process which calls xml loader and invalid characters replace process function
        //This is called recursively, until all invalid xmlPath characters are removed or replaced
        private bool CleanupXml()
        {
            int lineNumber = 0;
            int linePosition = 0;
            String errorReason = String.Empty;

            if (illegalCharactersCounter >= processUptoMaxIllegalCharacters)    //stop processing, if limit is exceeded.
                return false;
            //load to the MS XMLDom document which performs better
            xmlDomDoc.load(wipFilePath);

            MSXML2.IXMLDOMParseError xerr = xmlDomDoc.parseError;
            if (xerr.errorCode != 0)
            {
                //illegal character found and parsing is stopped
                //loop again in recursive manner, until there are no illegal characters left
                IllegalCharactersFound = true;
                //in some cases xerr.line and xerr.linepos contain zero.
                //Alternative method to get error code and line number is added below.
                lineNumber = xerr.line; linePosition = xerr.linepos; errorReason = xerr.reason;
                errorMessage = errorReason;
                // MSXML sometimes reports line zero. System.Xml is asked for the position instead,
                // and its message replaces the reason.
                if (lineNumber == 0)
                {
                    try
                    {
                        xmlDoc.Load(wipFilePath);
                    }
                    catch (XmlException ex)
                    {
                        lineNumber = ex.LineNumber; linePosition = ex.LinePosition; errorReason = ex.Message;
                    }
                }
                // An unsupported encoding cannot be repaired by replacing characters, so
                // processing stops with that message.
                if (IsInvalidFileType(errorReason))
                    return false;
                // Both values are one-based, so zero means no position was found and nothing is
                // replaced.
                if (lineNumber > 0 && linePosition > 0)
                {
                    if (!initProcess)  CreateWorkingCopy();   //confirm the illegal characters found, then initiate processing
                    if (!ReplaceIllegalCharacters(lineNumber - 1, linePosition - 1, errorReason))
                    {
                        // Each pass fixes one character and parses again. The depth is limited by
                        // processUptoMaxIllegalCharacters, which is 500 by default.
                        CleanupXml();
                    }
                }
            }
            return true;
        }

        //check if the specified file is an XML file
        private bool IsXmlFile()
        {
            // This is a plain text search, so the marker is accepted anywhere in the file, not
            // only at the start.
            return xmlData.IndexOf("<?xml version=", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Initialize the variables used in the process.
        private void InitVariables()
        {
            this.initProcess = false;
            this.illegalCharactersCounter = 0;
            this.performXmlMarkerTest = false;
            this.errorMessage = string.Empty;
            this.problematicCharsList.Clear();
            this.xmlData = string.Empty;
            this.currentEncoding = null;
            this.defaultEncoding = Encoding.UTF8;
        }

        private void BackupFile()
        {
            try
            {
                string path = System.IO.Path.GetDirectoryName(this.masterFilePath);
                // The backup subfolder is used only when the option is on and a folder name is
                // given. Otherwise the backup sits next to the master file.
                if (this.BackupMasterFileSeparateFolder && !string.IsNullOrEmpty(this.BackupMasterFileFolderName))
                {
                    path = System.IO.Path.Combine(path, this.BackupMasterFileFolderName);
                    if (!System.IO.Directory.Exists(path))
                        System.IO.Directory.CreateDirectory(path);
                }
                string backupFilePath = System.IO.Path.Combine(path, String.Format("{0}.backup-{1}",
                    System.IO.Path.GetFileName(this.masterFilePath), DateTime.Now.ToString("yyyyMMddTHHmmss", DateTimeFormatInfo.InvariantInfo)));
                // The backup name is the file name plus ".backup-" and a yyyyMMddTHHmmss
                // timestamp. A second copy within the same second overwrites the first.
                System.IO.File.Copy(this.masterFilePath, backupFilePath, true);
            }
            catch (Exception ex)    // the master file is not replaced without its backup
            {
                throw new ApplicationException(String.Format("The backup of '{0}' failed, so it was not replaced. {1}", this.masterFilePath, ex.Message), ex);
            }
        }

        //after the file is clean, backup the original master file with a timestamp and replace with the new cleaned fed file
        private void UpdateMasterFile()
        {
            if (this.backupMasterFile)
                BackupFile();
            Save(this.masterFilePath);
        }

        /// <summary>
        /// Total number of illegal characters found.
        /// </summary>
        public int TotalIllegalCharacters
        {
            // This counts entries in the report, which include attachment fixes as well as
            // character replacements.
            get { return problematicCharsList.Count; }
        }

        /// <summary>
        /// Return the list of illegal characters found in the current xml file.
        /// </summary>
        public string IllegalCharactersList
        {
            get
            {
                StringBuilder result = new StringBuilder();
                foreach (var item in problematicCharsList)
                {
                    result.Append(item);
                    result.Append(Environment.NewLine);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Flags whether illegal character(s) were found in the last run.
        /// </summary>
        public bool IllegalCharactersFound
        {
            get; private set;
        }

        /// <summary>
        /// Get error message received during the last file load attempt
        /// </summary>
        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        /// <summary>
        /// Finds illegal xml charactes in the specified file, and replaces them with 
        /// the given replacement string.
        /// </summary>
        /// <param name="filePath">Full path of the file to be cleaned up.</param>
        /// <param name="replaceChar">String that will replace the illegal characters.
        /// </param>
        public bool Execute(string filePath, string replaceChar)
        {
            bool result = false;
            this.replaceChar = replaceChar;
            this.wipFilePath = filePath;
            this.masterFilePath = filePath;
            this.IllegalCharactersFound = false;

            if (!System.IO.File.Exists(wipFilePath))
            {
                this.errorMessage = String.Format("File '{0}' not found.", wipFilePath);
                return false;
            }

            // This runs after the paths are set because it resets the encoding and collected
            // state, but not the paths or replaceChar.
            this.InitVariables();
            try
            {
                try
                {
                    this.CleanupXml();
                    RemoveIllegalCharactersFromAttachmentsName(this.xmlDomDoc);
                }
                catch (Exception ex)
                {
                    this.errorMessage = ex.Message;
                    return false;
                }
                // This prefix is added to any error message already collected.
                if (illegalCharactersCounter >= processUptoMaxIllegalCharacters)
                    this.errorMessage = string.Concat(string.Format("{0} Maximun illegal characters limit reached. You can increase the maximum characters limit or review the file as it contains a larger number of illegal characters. \n\n", processUptoMaxIllegalCharacters), this.errorMessage);

                // The master file is written only when at least one change was recorded, whether a
                // character fix or an attachment fix.
                if (problematicCharsList.Count > 0)
                {
                    this.UpdateMasterFile();
                    result = true;
                }
            }
            finally
            {
                // Only the working copy is deleted; before it is made, wipFilePath is the user's file.
                if (this.initProcess && System.IO.File.Exists(wipFilePath))
                    System.IO.File.Delete(wipFilePath);
            }
            return result;
        }

        /// <summary>
        /// Save the cleaned XML file to the given location with the
        /// same encoding as that of the original file.
        /// </summary>
        /// <param name="filePath"></param>
        public void Save(string filePath)
        {
            // Nothing is written while xmlData is empty, so an untouched file is never truncated.
            if (xmlData.Length > 0)
            {
                // The file is saved in the encoding it declared, or in UTF-8 if none was parsed.
                if (currentEncoding == null)
                {
                    IoHelper.SaveToFile(xmlData, filePath, defaultEncoding);
                }
                else
                {
                    IoHelper.SaveToFile(xmlData, filePath, currentEncoding);
                }
            }
        }

        /// <summary>
        /// Property to Process illegal characters upto a limit
        /// </summary>
        public int ProcessUptoMaximumIllegalCharacters
        {
            set { processUptoMaxIllegalCharacters = value; }
        }

        /// <summary>
        /// Whether the master file is backed up before it is replaced
        /// </summary>
        public bool BackupMasterFile
        {
            set { backupMasterFile = value; }
        }

        /// <summary>
        /// Backup Master File Separate Folder
        /// </summary>
        public bool BackupMasterFileSeparateFolder
        {
            get; set;
        }

        /// <summary>
        /// Backup Master File Folder Name
        /// </summary>
        public string BackupMasterFileFolderName
        {
            get; set;
        }
    }
}
