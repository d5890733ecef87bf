using System;
using System.IO;
using Serilog;

namespace Valbevel.Common.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Deletes the file if it exists; a failure is logged, not thrown.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, $"Could not delete file {path}");
                return false;
            }
        }
    }
}
