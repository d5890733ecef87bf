/*
 * Stores the plugin's settings as XML in two files. A shared settings file sits in the registry
 * data folder, or beside the plugin assembly. A per-user file under local application data holds
 * only the current-view-only flag. The Settings property reads through a static cache, and each
 * successful save rewrites a file and clears that cache, so the next read parses both files again.
 * LoadPluginSettings merges the per-user flag into the shared settings through ApplyUserSettings.
 * The category and mapping helpers load, change one field and save, so fields they do not touch
 * are written back as they were read.
 */
using CadLib5dPlugin.WorkSchedule;
using Valbevel.Common.Xml;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.Common5d.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace CadLib5dPlugin.Settings
{
    [Serializable]
    [XmlRoot]
    public class Settings
    {
        [XmlAttribute]
        public NormsInteropType Interop5dType { get; set; }
        public Database5dType Db5dType { get; set; }
        public string Db5dConnectionString { get; set; }
        public string Db5dPwd { get; set; }
        /// <summary>
        /// Serialized as a DisabledCategories element with one Category child per entry;
        /// LoadDisabledCategories turns it into an Id-to-Name dictionary.
        /// </summary>
        [XmlArray("DisabledCategories")]
        [XmlArrayItem("Category")]
        public List<Category> DisabledCategories { get; set; }
        public bool TopLevelOnly { get; set; }
        public bool ModelStudioNorms { get; set; }
        public bool EnableDiagnosticLogging { get; set; }
        [XmlArray("WorkScheduleCostMappings")]
        [XmlArrayItem("WorkScheduleCostMappingSetting")]
        public List<WorkScheduleCostMappingSetting> WorkScheduleCostMappings { get; set; }
        /// <summary>
        /// Not written to the shared file; it is kept in UserSettings and copied in by
        /// ApplyUserSettings on every load, so each user keeps their own value.
        /// </summary>
        [XmlIgnore]
        public bool CurrentViewOnly { get; set; }

        /// <summary>
        /// Copies mappings from another instance only when this one has none, so mappings already
        /// present win. Each copied entry is a new object with its own CostNames list, so later
        /// edits here do not change existing. If existing or its list is null, the result is an
        /// empty list, not null.
        /// </summary>
        public void PreserveWorkScheduleCostMappingsFrom(Settings existing)
        {
            if (WorkScheduleCostMappings != null)
            {
                return;
            }

            WorkScheduleCostMappings = existing?.WorkScheduleCostMappings?
                .Select(mapping => new WorkScheduleCostMappingSetting
                {
                    Caption = mapping.Caption,
                    SysName = mapping.SysName,
                    Type = mapping.Type,
                    CostNames = mapping.CostNames?.ToList() ?? new List<string>()
                })
                .ToList() ?? new List<WorkScheduleCostMappingSetting>();
        }
    }

    /// <summary>
    /// Content of the per-user file; only the current-view-only flag is stored here.
    /// </summary>
    [Serializable]
    [XmlRoot]
    public class UserSettings
    {
        public bool CurrentViewOnly { get; set; }
    }

    [Serializable]
    public class WorkScheduleCostMappingSetting
    {
        public string Caption { get; set; }
        public string SysName { get; set; }
        public WorkScheduleColumnType Type { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new mapping can be filled without a null check.
        /// </summary>
        [XmlArray("CostNames")]
        [XmlArrayItem("CostName")]
        public List<string> CostNames { get; set; } = new List<string>();
    }

    class XmlSettings
    {
        private const string _settingsFileName = "settings_CadLib";
        private const string _userSettingsFileName = "user_settings_CadLib";
        private const string _settingsDirectoryName = "CadLib5dPlugin";
        /// <summary>
        /// Lazily filled cache shared by all callers; null means the next Settings read reloads
        /// from disk.
        /// </summary>
        static Settings _settings;

        public static Settings Settings
        {
            get { return _settings ?? (_settings = LoadPluginSettings()); }
        }

        public static bool IsDiagnosticLoggingEnabled
        {
            get { return Settings?.EnableDiagnosticLogging == true; }
        }

        public static string GetSettingsFilePath()
        {
            return GetLegacyFilePath(_settingsFileName + ".xml");
        }

        public static string GetUserSettingsFilePath()
        {
            return GetUserFilePath(_userSettingsFileName + ".xml");
        }

        static string GetUserFilePath(string fileXmlName)
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(localApplicationData))
            {
                return GetLegacyFilePath(fileXmlName);
            }

            return Path.Combine(
                Path.Combine(localApplicationData, "Valbevel", "5D Smeta", _settingsDirectoryName),
                fileXmlName);
        }

        /// <summary>
        /// Uses the data folder from the registry when it exists, otherwise the folder of the
        /// plugin assembly, so the result always has an existing directory part.
        /// </summary>
        static string GetLegacyFilePath(string fileXmlName)
        {
            string path = RegistryTools.GetDataPathFromRegistry();
            if (!Directory.Exists(path))
            {
                path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            return Path.Combine(path, fileXmlName);
        }

        /// <summary>
        /// Writes nothing when serialization yields null or the path is empty; the cache is cleared
        /// only after a write, so the next Settings read sees the new file.
        /// </summary>
        public static void SavePluginSettings(Settings settings)
        {
            string xmlStr = XmlUtils.SerializeToXml(settings);

            if (xmlStr != null)
            {
                string path = GetSettingsFilePath();

                if (!string.IsNullOrEmpty(path))
                {
                    File.WriteAllText(path, xmlStr);
                    _settings = null;
                }
            }
        }

        /// <summary>
        /// Reuses the stored user settings when they can be read, otherwise starts fresh. The
        /// per-user folder may not exist yet, hence the CreateDirectory call. Clearing the shared
        /// cache makes the next Settings read pick up the new flag.
        /// </summary>
        public static void SaveCurrentViewOnly(bool currentViewOnly)
        {
            UserSettings settings = LoadUserSettings() ?? new UserSettings();
            settings.CurrentViewOnly = currentViewOnly;

            string xmlStr = XmlUtils.SerializeToXml(settings);
            if (xmlStr != null)
            {
                string path = GetUserSettingsFilePath();

                if (!string.IsNullOrEmpty(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, xmlStr);
                    _settings = null;
                }
            }
        }

        /// <summary>
        /// Reads from disk every time, bypassing the cache, and never returns null: a missing or
        /// empty file, or XML that deserializes to null, yields defaults. In every case the
        /// per-user flag is applied afterwards.
        /// </summary>
        public static Settings LoadPluginSettings()
        {
            string path = GetSettingsFilePath();
            if (!File.Exists(path))
            {
                return ApplyUserSettings(new Settings());
            }

            string xmlStr = File.ReadAllText(path);

            if (string.IsNullOrEmpty(xmlStr))
            {
                return ApplyUserSettings(new Settings());
            }
            return ApplyUserSettings(XmlUtils.DeserializeFromXml<Settings>(xmlStr) ?? new Settings());
        }

        /// <summary>
        /// Leaves CurrentViewOnly at its default of false when no user file exists or it is empty.
        /// </summary>
        static Settings ApplyUserSettings(Settings settings)
        {
            UserSettings userSettings = LoadUserSettings();
            if (userSettings != null)
            {
                settings.CurrentViewOnly = userSettings.CurrentViewOnly;
            }

            return settings;
        }

        static UserSettings LoadUserSettings()
        {
            string path = GetUserSettingsFilePath();
            if (!File.Exists(path))
            {
                return null;
            }

            string xmlStr = File.ReadAllText(path);
            return string.IsNullOrEmpty(xmlStr) ? null : XmlUtils.DeserializeFromXml<UserSettings>(xmlStr);
        }

        /// <summary>
        /// Skips entries with an empty Id or Name; a repeated Id makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, string> LoadDisabledCategories()
        {
            var disabledCategories = new Dictionary<string, string>();

            var settings = LoadPluginSettings();
            var categories = settings?.DisabledCategories;
            if (categories?.Count > 0)
            {
                foreach (var category in categories)
                {
                    if (!string.IsNullOrEmpty(category.Id) && !string.IsNullOrEmpty(category.Name))
                    {
                        disabledCategories.Add(category.Id, category.Name);
                    }
                }
            }

            return disabledCategories;
        }

        /// <summary>
        /// Replaces the whole list with the dictionary contents, so categories missing from the
        /// argument become enabled again; other fields are reloaded from disk and saved unchanged.
        /// </summary>
        public static void SaveDisabledCategories(Dictionary<string, string> disabledCategories)
        {
            var settings = LoadPluginSettings() ?? new Settings();
            settings.DisabledCategories = new List<Category>();

            foreach (var category in disabledCategories)
            {
                settings.DisabledCategories.Add(new Category { Id = category.Key, Name = category.Value });
            }

            SavePluginSettings(settings);
        }

        public static List<WorkScheduleCostMappingSetting> LoadWorkScheduleCostMappings()
        {
            return LoadPluginSettings()?.WorkScheduleCostMappings ?? new List<WorkScheduleCostMappingSetting>();
        }

        /// <summary>
        /// A null argument stores an empty list rather than leaving the mappings unset.
        /// </summary>
        public static void SaveWorkScheduleCostMappings(List<WorkScheduleCostMappingSetting> mappings)
        {
            var settings = LoadPluginSettings() ?? new Settings();
            settings.WorkScheduleCostMappings = mappings ?? new List<WorkScheduleCostMappingSetting>();

            SavePluginSettings(settings);
        }

        /// <summary>
        /// Runs the same load, replace and save round trip as SaveWorkScheduleCostMappings.
        /// </summary>
        public static void SaveWorkScheduleTransferSettings(List<WorkScheduleCostMappingSetting> mappings)
        {
            var settings = LoadPluginSettings() ?? new Settings();
            settings.WorkScheduleCostMappings = mappings ?? new List<WorkScheduleCostMappingSetting>();

            SavePluginSettings(settings);
        }
    }
}
