/*
 * Runs an external reporter executable to build a specification report from the current library's
 * database, then reads the XML it writes back into a SpecificationReport. It also prepares report
 * profile XML for such runs. CreateSpecificationReport picks the reporter's folder from the
 * registry by the library version. It passes the connection details as quoted arguments built by
 * EscapeArgument, waits for the process to exit and deserializes the file at reportPath.
 * LoadSpecificationProfile parses raw profile bytes and hands the document to TuneXmlProfile,
 * which edits it in place; GetReportProfileInfo maps such a document onto
 * SpecificationReportProfile.
 */
using CADLibKernel;
using CADLib;
using System.Diagnostics;
using Serilog;
using System;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Text;

namespace CadLib5dPlugin.Specifications {
    public class SpecificationCreator {
        /// <summary>
        /// Returns null when the reporter does not start, when it exits without producing
        /// reportPath, or when any step throws; only the last two cases are logged.
        /// </summary>
        public static SpecificationReport CreateSpecificationReport(CADLibrary library, 
                                                                    string reportPath, 
                                                                    string reportUid) {
            try {
                // The second part of AppVersion picks the install location. For example, "3.0.1"
                // has 0 there and uses GetNewCadLibLocation, while "2.1" uses
                // GetOldCadLibLocation. A missing or non-numeric second part, or a null location
                // passed to Path.Combine, throws here, and the outer catch turns that into a
                // logged null.
                var reportExePath = Path.Combine(int.Parse(library.AppVersion.Split('.')[1]) == 0 ? GetNewCadLibLocation() : GetOldCadLibLocation(), @"Reporter.exe");
                var driver = library.Dbcp.DriverOrProviderName;
                var server = library.Dbcp.Server.Value;
                var database = library.Dbcp.Database.Value;
                var user = library.Dbcp.NormUserName;
                int port = library.Dbcp.Port.Value;
                var portString = port.ToString();
                // Any driver name starting with "Postgre", in any letter case, selects POSTGRESQL;
                // every other driver is passed as MSSQL.
                var platform = driver.StartsWith("Postgre", StringComparison.InvariantCultureIgnoreCase) ? "POSTGRESQL" : "MSSQL";
                using var procSpecCreation = new Process();
                procSpecCreation.StartInfo.FileName = reportExePath;

                // Positional arguments follow the switches in the order server, database, user,
                // password, each escaped and quoted. The password is read only from a
                // DBMS-authenticated connection. For any other kind the cast gives null, and an
                // empty quoted argument keeps the positions intact.
                procSpecCreation.StartInfo.Arguments = "-report -uid \"" + EscapeArgument(reportUid) + "\" -console -driver \"" + EscapeArgument(driver) +
                                                       "\" -platform " + platform + " -port " + portString + " \"" + EscapeArgument(server) + "\" \"" + EscapeArgument(database) +
                                                                             "\" \"" + EscapeArgument(user) + "\" \"" + EscapeArgument((library.Dbcp as CSAppServices.dbcpDBMSAuthentication)?.Password?.ToString()) + "\"";
                procSpecCreation.StartInfo.UseShellExecute = false;

                if (procSpecCreation.Start()) {
                    // Waits without a timeout; the report file is read only after the reporter has
                    // exited.
                    procSpecCreation.WaitForExit();

                    // The exit code is not inspected; whether reportPath exists decides success.
                    if (!File.Exists(reportPath)) {
                        Log.Error("Failed to process report");
                        return null;
                    }
                    var reportXml = File.ReadAllText(reportPath);
                    var xmlserializer = new XmlSerializer(typeof(SpecificationReport));

                    using (var strReader = new StringReader(reportXml)) {
                        // Malformed XML or a root other than data_exported makes Deserialize
                        // throw, and the outer catch logs it.
                        return xmlserializer.Deserialize(strReader) as SpecificationReport;
                    }
                }
            } catch (Exception exc) {
                Log.Error(exc, "Failed to create specification");
            }
            return null;
        }

        /// <summary>
        /// Returns the same document after TuneXmlProfile has edited it; outputFilePath ends up in
        /// xml.arguments only when the profile already has that attribute. Clearing XmlResolver
        /// stops the parser from fetching external resources referenced by the XML. Parse errors
        /// propagate to the caller.
        /// </summary>
        public static XmlDocument LoadSpecificationProfile(byte[] data, string outputFilePath) {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            using (var memoryStream = new MemoryStream(data)) {
                document.Load(memoryStream);
            }

            return TuneXmlProfile(document, outputFilePath);
        }

        /// <summary>
        /// Round-trips the document through its OuterXml string so XmlSerializer can read it, with
        /// the resolver cleared as in LoadSpecificationProfile. A root that does not fit
        /// SpecificationReportProfile makes Deserialize throw, and nothing is caught here.
        /// </summary>
        public static SpecificationReportProfile GetReportProfileInfo(XmlDocument xmlDoc) {
            var xmlserializer = new XmlSerializer(typeof(SpecificationReportProfile));

            using (var strReader = new StringReader(xmlDoc.OuterXml)) {
                using (var xmlTextReader = new XmlTextReader(strReader)) {
                    xmlTextReader.XmlResolver = null;
                    return xmlserializer.Deserialize(xmlTextReader) as SpecificationReportProfile;
                }
            }
        }

        /// <summary>
        /// Escapes a value for use between double quotes on a Windows command line, where
        /// backslashes are literal except before a quote or at the end. For example, C:\dir\
        /// becomes C:\dir\\. Null or empty input returns an empty string, so the caller emits an
        /// empty quoted argument.
        /// </summary>
        private static string EscapeArgument(string value) {
            if (string.IsNullOrEmpty(value)) {
                return string.Empty;
            }
            var builder = new StringBuilder();
            var backslashes = 0;
            foreach (var ch in value) {
                if (ch == '\\') {
                    backslashes++;
                    continue;
                }
                // Before a quote the pending run is doubled and one more backslash escapes the
                // quote: one pending backslash gives 1*2+1 = 3. Before any other character the run
                // is copied unchanged.
                builder.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(ch);
                backslashes = 0;
            }
            // A trailing run is doubled so the closing quote the caller appends is not escaped.
            builder.Append('\\', backslashes * 2);
            return builder.ToString();
        }

        /// <summary>
        /// Works only on a root element named Report; any other document comes back unchanged. On
        /// ReportFormat it sets application, identifiers.out and xml.wait.results to fixed values,
        /// creating them if absent, and rewrites xml.application and xml.arguments only if present.
        /// </summary>
        private static XmlDocument TuneXmlProfile(XmlDocument xmlProfile, string outputFilePath) {
            var reportNode = xmlProfile.SelectSingleNode("Report");
            if (reportNode != null) {
                var formatNode = reportNode.SelectSingleNode("ReportFormat");
                if (formatNode != null) {
                    var applicationAttributeName = "application";
                    var applicationAttribute = formatNode.Attributes[applicationAttributeName];
                    if (applicationAttribute != null) {
                        if (!string.Equals(applicationAttribute.Value, "4")) {
                            applicationAttribute.Value = "4";
                        }
                    } else {
                        // A newly created application attribute gets 4 too.
                        applicationAttribute = formatNode.OwnerDocument.CreateAttribute(applicationAttributeName);

                        formatNode.Attributes.Append(applicationAttribute);
                        applicationAttribute.InnerText = "4";
                    }
                    var identifiersOutName = "identifiers.out";
                    var identifiersOutAttribute = formatNode.Attributes[identifiersOutName];
                    if (identifiersOutAttribute != null) {
                        if (!string.Equals(identifiersOutAttribute.Value, "1")) {
                            identifiersOutAttribute.Value = "1";
                        }
                    } else {
                        identifiersOutAttribute = formatNode.OwnerDocument.CreateAttribute(identifiersOutName);
                        formatNode.Attributes.Append(identifiersOutAttribute);
                        identifiersOutAttribute.InnerText = "1";
                    }
                    var waitName = "xml.wait.results";
                    var waitAttribute = formatNode.Attributes[waitName];
                    if (waitAttribute != null) {
                        if (!string.Equals(waitAttribute.Value, "1")) {
                            waitAttribute.Value = "1";
                        }
                    } else {
                        waitAttribute = formatNode.OwnerDocument.CreateAttribute(waitName);
                        formatNode.Attributes.Append(waitAttribute);
                        waitAttribute.InnerText = "1";
                    }
                    var xmlAppName = "xml.application";
                    var xmlAppAttribute = formatNode.Attributes[xmlAppName];
                    if (xmlAppAttribute != null) {
                        // Points the profile at CadLib5dReporter.exe in the folder this assembly
                        // was loaded from.
                        xmlAppAttribute.InnerText = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "CadLib5dReporter.exe");
                    }
                    var xmlArgName = "xml.arguments";
                    var xmlArgAttribute = formatNode.Attributes[xmlArgName];
                    if (xmlArgAttribute != null) {
                        xmlArgAttribute.InnerText = outputFilePath;
                    }
                    var templateAttributeName = "template";
                    var templateAttribute = formatNode.Attributes[templateAttributeName];
                    // A missing or already empty template attribute is left as it is.
                    if (templateAttribute != null && !string.IsNullOrEmpty(templateAttribute.Value)) {
                         templateAttribute.Value = "";
                    }
                }
                // For each Dataset's Table child, an existing aggregated attribute is set to 0;
                // unlike the ReportFormat attributes, it is not created when absent.
                var datasetProfileNode = reportNode.SelectSingleNode("DatasetProfile");
                if (datasetProfileNode != null) {
                    var datasetNodes = datasetProfileNode.SelectNodes("Dataset");
                    foreach (XmlNode datasetNode in datasetNodes) {
                        var tableNode = datasetNode.SelectSingleNode("Table");
                        if (tableNode != null) {
                            var aggregatedAttributeName = "aggregated";
                            var aggregatedAttribute = tableNode.Attributes[aggregatedAttributeName];
                            if (aggregatedAttribute != null) {
                                if (!string.Equals(aggregatedAttribute.Value, "0")) {
                                    aggregatedAttribute.Value = "0";
                                }
                            }
                        }
                    }
                }
            }

            return xmlProfile;
        }

        /// <summary>
        /// Returns the directory of the file path stored in the Client64 value under the
        /// WOW6432Node key. A missing key leaves key null, GetValue then throws and the catch
        /// returns null; an empty or absent value also gives null.
        /// </summary>
        static string GetOldCadLibLocation() {
            const string regPath = @"SOFTWARE\WOW6432Node\CSoft\Model Studio CS\Viewer";
            try {
                using (var key = Registry.LocalMachine.OpenSubKey(regPath, false)) {
                    var value = key.GetValue("Client64") as string;
                    if (!string.IsNullOrEmpty(value)) {
                        return Path.GetDirectoryName(value);
                    }
                }
            } catch {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetOldCadLibLocation, but against a fixed Windows Installer component key
        /// and value name.
        /// </summary>
        static string GetNewCadLibLocation() {
            const string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\AE084E72D0D8324599714ECA3326428B";
            try {
                using (var key = Registry.LocalMachine.OpenSubKey(regPath, false)) {
                    var value = key.GetValue("2BBFFFB21D0DA5E4595A7068C67E8022") as string;
                    if (!string.IsNullOrEmpty(value)) {
                        return Path.GetDirectoryName(value);
                    }
                }
            } catch {
                return null;
            }
            return null;
        }
    }
}
