using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Valbevel.Common5d.Utils
{
    /// <summary>
    /// The 5D ZIP package: at its root the control file project.5D and the main 5D XML, the
    /// additional files in the folder Files.
    /// </summary>
    public static class ZipExportUtils
    {
        private const string ProjectFileName = "project.5D";
        private const string FilesFolder = "Files";

        /// <summary>
        /// Builds the package in the temporary folder and returns its path. The XML is written as
        /// windows-1251, in a file named after the export. project.5D (windows-1251) holds, a line
        /// each: the export name, the main XML's file name, the description, then one line per
        /// additional file: its path in the package, a tab, its description.
        /// </summary>
        public static string CreateZipPackage(string xml5d, string exportName, string description,
            IEnumerable<(string FilePath, string Description)> additionalFiles)
        {
            var encoding = Xml5dInterop.Xml5dEncoding;
            // Named as project.5D can name it: in characters that windows-1251 holds.
            var mainFileName = ToFileName(encoding.GetString(encoding.GetBytes(exportName ?? string.Empty))) + ".xml";
            var lines = new List<string> { OneLine(exportName), mainFileName, OneLine(description) };

            var zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                AddText(archive, mainFileName, xml5d, encoding);

                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in additionalFiles ?? Enumerable.Empty<(string, string)>())
                {
                    // Files of the same name from different folders are kept apart: name (2).ext
                    var name = Path.GetFileName(file.FilePath);
                    for (var i = 2; !names.Add(name); i++)
                        name = $"{Path.GetFileNameWithoutExtension(file.FilePath)} ({i}){Path.GetExtension(file.FilePath)}";

                    var entryName = FilesFolder + "/" + name;
                    archive.CreateEntryFromFile(file.FilePath, entryName);
                    lines.Add(entryName + "\t" + OneLine(file.Description));
                }

                AddText(archive, ProjectFileName, string.Join("\r\n", lines), encoding);
            }

            return zipPath;
        }

        /// <summary>
        /// The file's bytes as hexadecimal text, two digits a byte.
        /// </summary>
        public static string ZipToHex(string zipPath)
        {
            var bytes = File.ReadAllBytes(zipPath);
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Writes the bytes that ZipToHex turned into text back to a file.
        /// </summary>
        public static void HexToZip(string hex, string zipPath)
        {
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            File.WriteAllBytes(zipPath, bytes);
        }

        private static void AddText(ZipArchive archive, string entryName, string text, Encoding encoding)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), encoding))
                writer.Write(text);
        }

        private static string ToFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var fileName = new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrEmpty(fileName) ? "project" : fileName;
        }

        private static string OneLine(string text)
        {
            return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }
}
