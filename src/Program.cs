/*
 * Prepares shared data and log folders under the common application data folder, reads installer
 * options from settings.xml beside the executable, and turns them into a command line for
 * dplt.exe. It queries installed printers through WMI and runs dplt.exe only when no printer uses
 * the docuPrinter driver, then checks the printer list again by name. It then registers
 * docuPrinter.dll with regsvr32 and sets PDF output options through the SDK's COM object. DebugLog
 * and ErrorLog write nothing until _logDir is set and exists, and most failures show a message box
 * and end the process with Environment.Exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Management;
using System.Windows.Forms;

using Neevia;

namespace Install_docuPrinter
{
    class Program
    {
        /// <summary>
        /// Log folder shared by DebugLog and ErrorLog; while it is empty, as it is until Main
        /// assigns it, both return without writing, so failures before that point reach only the
        /// message box.
        /// </summary>
        private static string _logDir = string.Empty;

        static void Main()
        {
            bool isNeeviaDriverInstalled = false;
            string installDir = AppDomain.CurrentDomain.BaseDirectory;

            string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"zalriVex Direct\Skyline\Driver");
            // The settings copy below goes here, and the Log folder is created inside it; Exit in
            // the catch stops the run so no later step works with a missing folder.
            if (!Directory.Exists(dataPath))
            {
                try
                {
                    Directory.CreateDirectory(dataPath);
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(@"Unable to create the directory '" + dataPath + "': " + ex.Message);
                    Environment.Exit(0);
                }
            }

            // Create the logging to be put in this Log directory
            _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"zalriVex Direct\Skyline\Driver\Log");
            // Once this folder exists, DebugLog appends to Debug.txt and ErrorLog appends to
            // Error.txt inside it.
            if (!Directory.Exists(_logDir))
            {
                try
                {
                    Directory.CreateDirectory(_logDir);
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(@"Unable to create the directory '" + _logDir + "': " + ex.Message);
                    Environment.Exit(0);
                }
            }

            string installer = Path.Combine(installDir, "dplt.exe");
            // The setup program is checked before settings are read, even on runs where the driver
            // turns out to be present and dplt.exe is never started.
            if (!File.Exists(installer))
            {
                
                ShowErrorMessage(@"Printer Driver installation file dplt.exe not found. The installation cannot continue");
                Environment.Exit(0);
            }

            XmlDocument xDoc = new XmlDocument();
            // This default is always replaced below, either by the configured name or by a fixed
            // fallback.
            string printerName = "Print Shop";
            string settingsFile = Path.Combine(installDir, "settings.xml");
            
            if (!File.Exists(settingsFile))
            {
                ErrorLog("Configuation file settings.xml not found in " + installDir);
                ShowErrorMessage("Configuation file settings.xml not found in " + installDir + "\n\nThe installation cannot continue");
                Environment.Exit(0);
            }

            // The copy overwrites any earlier settings.xml and happens before parsing, so a file
            // that then fails to load has still been copied.
            File.Copy(settingsFile, Path.Combine(dataPath, "settings.xml"), true);
            
            try
            {
                xDoc.Load(settingsFile);
            }
            catch (Exception ex)
            {
                ErrorLog("Error loading the configuation file settings.xml. The installation cannot continue\n\n" + ex.Message);
                ShowErrorMessage("Error loading the configuation file settings.xml. The installation cannot continue\n\n"+ex.Message);
                Environment.Exit(0);
            }

            // GetConfigValue returns null only when the XPath matches nothing, so a present but
            // empty name attribute gives an empty printer name rather than the fallback.
            printerName = GetConfigValue("/installation/printer/@name", xDoc) ?? "Skyline Cloud Printer";

            // Switches accumulate space-separated; e.g. silent=VERYSILENT and restart=NORESTART
            // give "/SP /VERYSILENT /NORESTART". Each option is compared exactly and
            // case-sensitively, and any other value, or a missing attribute, adds nothing.
            string parameters = "/SP";

            string opt = GetConfigValue("/installation/options/@silent", xDoc);
            if (opt == "SILENT")
            {
                parameters = parameters + " /SILENT";
            }

            if (opt == "VERYSILENT")
            {
                parameters = parameters + " /VERYSILENT";
            }

            opt = GetConfigValue("/installation/options/@cancel", xDoc);
            if (opt == "NOCANCEL")
            {
                parameters = parameters + " /NOCANCEL";
            }

            opt = GetConfigValue("/installation/options/@restart", xDoc);
            if (opt == "NORESTART")
            {
                parameters = parameters + " /NORESTART";
            }

            opt = GetConfigValue("/installation/options/@macros", xDoc);
            if (opt == "NOMACRO")
            {
                parameters = parameters + " /NOMACRO";
            }

            opt = GetConfigValue("/installation/options/@context", xDoc);
            if (opt == "NOCONTEXTMENU")
            {
                parameters = parameters + " /NOCONTEXTMENU";
            }

            opt = GetConfigValue("/installation/options/@controlpanel", xDoc);
            if (opt == "NOCONTROLPANEL")
            {
                parameters = parameters + " /NOCONTROLPANEL";
            }

            string user = GetConfigValue("/installation/license/@user", xDoc);
            if (!string.IsNullOrEmpty(user))
            {
                // Double quotes are stripped before wrapping the value in quotes, so a value like
                // ab"c becomes /USER="abc" and cannot end the quoted argument early.
                parameters = parameters + @" /USER=""" + user.Replace("\"", string.Empty) + @"""";
            }

            string company = GetConfigValue("/installation/license/@company", xDoc);
            if (!string.IsNullOrEmpty(company))
            {
                parameters = parameters + " /COMPANY=\"" + company.Replace("\"", string.Empty) + "\"";
            }

            string serialdata = GetConfigValue("/installation/license/@serial", xDoc);
            if (!string.IsNullOrEmpty(serialdata))
            {
                // The serial attribute is stored with its characters reversed; e.g. "CBA-321" is
                // passed as /SERIAL="123-ABC".
                string serial = Reverse(serialdata);
                parameters = parameters + @" /SERIAL=""" + serial.Replace("\"", string.Empty) + @"""";
            }
            
            DebugLog("");
            DebugLog("*************************************************") ;
            DebugLog("Installing and configuring the docuPrinter driver");
            DebugLog("*************************************************");
            DebugLog("");
            DebugLog("Printer Name = " + printerName);

            // The printer name is appended last, after the license switches, with the same quote
            // stripping.
            parameters = parameters + " /Printer=\"" + printerName.Replace("\"", string.Empty) + "\"";

            DebugLog("Looking for installed printers");
            // A printer whose DriverName equals "neevia docuprinter" in any letter case marks the
            // driver as present and skips the setup run; every printer is logged either way.
            ManagementObjectSearcher pq = new ManagementObjectSearcher("SELECT * from Win32_Printer");
            foreach (ManagementBaseObject o in pq.Get())
            {
                object name = o.GetPropertyValue("Name");
                object status = o.GetPropertyValue("Status");
                object isDefault = o.GetPropertyValue("Default");
                object isNetworkPrinter = o.GetPropertyValue("Network");
                object driver = o.GetPropertyValue("DriverName");

                if (driver.ToString().ToLower()=="neevia docuprinter")
                {
                    isNeeviaDriverInstalled = true;
                    DebugLog("--> Neevia driver found: " + driver);
                    DebugLog("--> Neevia printer name: " + name);
                }

                var output = String.Format("{0} (Status: {1}, Default: {2}, Network: {3}, Driver: {4})", name, status, isDefault, isNetworkPrinter, driver);
                DebugLog("    " + output);
            }
            
            if (!isNeeviaDriverInstalled)
            {
                DebugLog("Installing docuPrinter driver.");

                DebugLog("   Installation file: " + installer);
                // Only the logged copy is masked. The search text is the same reversed,
                // quote-stripped serial that was appended, so e.g. 123-ABC shows as ********,
                // while parameters itself is passed unchanged.
                string loggedParameters = parameters;
                if (!string.IsNullOrEmpty(serialdata))
                {
                    loggedParameters = parameters.Replace(Reverse(serialdata).Replace("\"", string.Empty), "********");
                }
                DebugLog("   Arguments: " + loggedParameters);

                try
                {
                    Process p = new Process
                    {
                        StartInfo = { FileName = installer, Arguments = parameters, ErrorDialog = true, WindowStyle = ProcessWindowStyle.Normal }
                    };
                    p.Start();
                    // Waits up to 300000 ms (five minutes). If dplt.exe is still running, the
                    // installer stops and leaves it running; the exit code is never read, so
                    // success is judged only by the printer scan that follows.
                    p.WaitForExit(300000);

                    if (!p.HasExited)
                    {
                        ErrorLog("The docuPrinter driver installation has not ended after 5 minutes. The installation cannot continue");
                        ShowErrorMessage("The docuPrinter driver installation has not ended after 5 minutes. The installation cannot continue");
                        Environment.Exit(0);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLog("Error installing the docuPrinter", ex);
                    ShowErrorMessage("Error installing the docuPrinter: " + ex.Message);
                    Environment.Exit(0);
                }
      
                DebugLog("Looking for installed printers again");
                // This scan matches the configured printer name case-insensitively instead of the
                // driver name. The while body runs once: either a match sets the flag or the
                // process exits, so there is no retry.
                pq = new ManagementObjectSearcher("SELECT * from Win32_Printer");
                while (!isNeeviaDriverInstalled)
                {
                    foreach (ManagementBaseObject o in pq.Get())
                    {
                        object name = o.GetPropertyValue("Name");
                        object status = o.GetPropertyValue("Status");
                        object isDefault = o.GetPropertyValue("Default");
                        object isNetworkPrinter = o.GetPropertyValue("Network");
                        object driver = o.GetPropertyValue("DriverName");

                        if (name.ToString().ToLower() == printerName.ToLower())
                        {
                            isNeeviaDriverInstalled = true;
                            DebugLog("--> Neevia driver found: " + driver);
                            DebugLog("--> Neevia printer name: " + name);
                        }

                        var output = String.Format("{0} (Status: {1}, Default: {2}, Network: {3}, Driver: {4})", name, status, isDefault, isNetworkPrinter, driver);
                        DebugLog("    " + output);
                    }

                    if (!isNeeviaDriverInstalled)
                    {
                        ErrorLog("Error installing the docuPrinter");
                        ShowErrorMessage("Error installing the docuPrinter.");
                        Environment.Exit(0);
                    }
                }

                DebugLog("docuPrinter driver installed");
            }

            // The SDK DLL is registered on every run, whether or not the driver was installed in
            // this run.
            string docuPrinterSDKDLL = Path.Combine(installDir, "docuPrinter.dll");
            if (string.IsNullOrEmpty(docuPrinterSDKDLL) || !File.Exists(docuPrinterSDKDLL))
            {
                ShowErrorMessage("File docuPrinter SDK was not found. The installation cannot continue");
                Environment.Exit(0);
            }

            DebugLog("Installing docuPrinter SDK.");
            // /s keeps regsvr32 silent, and the quotes keep a path with spaces as one argument. As
            // with dplt.exe, only a five-minute timeout or a start failure counts as an error; the
            // exit code is not checked.
            string args = "/s \"" + docuPrinterSDKDLL+"\"";
            DebugLog("   docuPrinter SDK DLL: " + docuPrinterSDKDLL);
            try
            {
                Process p = new Process
                {
                StartInfo = { FileName = "regsvr32.exe", Arguments = args, ErrorDialog = true, WindowStyle = ProcessWindowStyle.Normal }
                };
                p.Start();
                p.WaitForExit(300000);

                if (!p.HasExited)
                {
                    ErrorLog("The docuPrinter driver installation has not ended after 5 minutes. The installation cannot continue");
                    ShowErrorMessage("The docuPrinter driver installation has not ended after 5 minutes. The installation cannot continue");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                ErrorLog("Error installing the docuPrinter SDK", ex);
                ShowErrorMessage("Error installing the docuPrinter SDK: " + ex.Message);
                Environment.Exit(0);
            }

            DebugLog("Calling SetDocuPrinterProperties");
            // Must follow registration, because the SDK object is created from its registered COM
            // class ID.
            SetDocuPrinterProperties();

            DebugLog("Exiting installer");
            Application.Exit();
        }

        /// <summary>
        /// Evaluates the XPath from the document root; for the attribute paths used here the node's
        /// Value is the attribute text, and an absent element or attribute gives null.
        /// </summary>
        private static string GetConfigValue( string xPath, XmlDocument config)
        {
            XmlNode node = config.SelectSingleNode(xPath);
        
            return node?.Value;
        }

        private static void DebugLog(string info)
        {
            if (_logDir == String.Empty || !Directory.Exists(_logDir)) return;
            
            // "F" is the full date and long time pattern of the current culture.
            string timestamp = DateTime.Now.ToString("F");

            try
            {
                // Each call reopens and appends to Debug.txt, so entries from every run accumulate
                // in the same file.
                File.AppendAllText(Path.Combine(_logDir, "Debug.txt"), timestamp + @":" + "\t" + info + Environment.NewLine);
            }
            catch (Exception)
            {
                // Couldn't write to the log file for whatever reason.  Throw away.
            }

        }

        /// <summary>
        /// Writes the message, the exception source and the exception message in separate appends,
        /// then a blank line as a record separator; a write failure midway leaves a partial record.
        /// </summary>
        private static void ErrorLog(string error, Exception e)
        {
            if (_logDir == String.Empty || !Directory.Exists(_logDir)) return;
            
            string timestamp = DateTime.Now.ToString("F");

            try
            {
            
                File.AppendAllText(Path.Combine(_logDir, "Error.txt"), timestamp + ":\t" + error + Environment.NewLine);
                File.AppendAllText(Path.Combine(_logDir, "Error.txt"), timestamp + ":\t" + "Error source: " + e.Source + Environment.NewLine);
                File.AppendAllText(Path.Combine(_logDir, "Error.txt"), e.Message + Environment.NewLine);
                File.AppendAllText(Path.Combine(_logDir, "Error.txt"), Environment.NewLine);
            }
            catch (Exception)
            {
                // Couldn't write to the log file for whatever reason.  Throw away.
            }
        }
        /// <summary>
        /// Same as the overload above without exception details: one timestamped line plus a blank
        /// separator line in Error.txt.
        /// </summary>
        private static void ErrorLog(string error)
        {
            if (_logDir == String.Empty || !Directory.Exists(_logDir)) return;
           
            string timestamp = DateTime.Now.ToString("F");

            try
            {
                
                File.AppendAllText(Path.Combine(_logDir, "Error.txt"), timestamp + ":\t" + error + Environment.NewLine);
                File.AppendAllText(Path.Combine(_logDir, "Error.txt"), Environment.NewLine);
            }
            catch (Exception)
            {
                // Couldn't write to the log file for whatever reason.  Throw away.
            }
        }

        private static void ShowErrorMessage(string message)
        {
            // Logged before the modal box is shown, so the entry exists even while the box waits;
            // every caller ends the process itself afterwards.
            ErrorLog(message);
            MessageBox.Show(message, "Critical Error. Unable to continue", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Needs docuPrinter.dll registered first, since the SDK is created from its COM class ID.
        /// Properties are set one at a time and applied together by ApplySettings; any failure is
        /// logged and shown but does not end the process, so Main still reaches its exit.
        /// </summary>
        private static void SetDocuPrinterProperties()
        {   
            // Set the properties that are required for the Skyline driver
            DebugLog("Setting up PDF parameters");

            try
            {
                Type sdkType = Type.GetTypeFromCLSID(new Guid("{3BED362E-698D-4A20-8909-E18255484DA7}"));
                Neevia.SDK sdk = (SDK)Activator.CreateInstance(sdkType);
                sdk.DocumentOutputFormat = "PDF";
                DebugLog("   OutputFormat = PDF");
                sdk.DocumentOutputName = "%title%";
                DebugLog("   DocumentOutputName =  % title %");

                sdk.PDFAutoRotatePage = "PageByPage";
                DebugLog("   AutoRotatePage = PageByPage");
                
                sdk.PDFEmbedAllFonts = true;
                DebugLog("   EmbedAllFonts = true");
                
                sdk.HideSaveAsWindow = true;
                DebugLog("   HideSaveAsWindow = true");
                
                sdk.DefaultAction = 1;
                DebugLog("   DefaultAction = 1 (hide dialog and replace existing file)");
                
                sdk.HideConvertingWindow = false;
                DebugLog("   HideConvertingWindow = false");
                
                // Without this call the property values set above are only held on the object.
                sdk.ApplySettings();
                DebugLog("All settings applied");
            }
            catch (Exception ex)
            {
                ErrorLog("Error trying to set up the PDF Parameters", ex);
                MessageBox.Show("Error trying to set up the PDF Parameters for the Skyline Cloud Printer.", "Skyline Cloud Printer", MessageBoxButtons.OK, MessageBoxIcon.Error);       
            }
        }

        private static string Reverse(string s)
        {
            // Reverses UTF-16 code units; e.g. "ab12" gives "21ba", and an empty string gives an
            // empty string.
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

    }
}
