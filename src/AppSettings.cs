using DimIQ.Models;
using Microsoft.Win32;
using Notification.Wpf;
using SolidWorksTools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Path = System.IO.Path;

namespace DimIQ {
    /// <summary>
    /// Static store for the add-in's settings under HKEY_CURRENT_USER. Every getter and setter
    /// except the tolerance and export methods swallows registry errors and falls back to a
    /// default.
    /// </summary>
    public static class AppSettings {
        //Setting App Specific values
        public const string APPNAME = "Dim IQ";

        //These constants are used to store the settings in the registry
        //Make sure to update these constants if you change the setting keys in ExportSettingsToRegFile
        public static string APP_KEY_PATH = @"SOFTWARE\DordaFen\" + APPNAME;
        public static string SETTINGS_KEY_PATH = APP_KEY_PATH + "\\Settings";
        public static string TOLERANCE_KEY_PATH = APP_KEY_PATH + "\\Settings\\Tolerances";

        /// <summary>
        /// A check's severity is stored under its setting name plus this suffix, so SpellCheck is
        /// kept as "SpellCheck_LVL".
        /// </summary>
        public const string SEVERITY_SUFFIX = "_LVL";

        #region MAKE SURE TO CHANGE IMPORT/EXPORT FUNCTION TO REFLECT CHANGES TO THE BELOW CONSTANTS
        public const string ADMIN_KEY = "Admin";
        /// <summary>
        /// GetRegValueBool never creates this value or STORE_CHECK_RESULTS when it is missing, so
        /// both read as false until written.
        /// </summary>
        public const string ADMIN_LOCK = "SetConfig";
        public const string EXPORT_CHECK_RESULTS = "ExportCheckResults";
        public const string STORE_CHECK_RESULTS = "StoreCheckResults";
        public const string MAX_IGNORE_LVL = "MaxIgnore";
        public const string DEBUG_MODE = "DebugMode";
        /// <summary>
        /// Base address of another cloud settings store, such as the replacement in stubs/; when it is
        /// missing, CloudAppSettings keeps its own addresses.
        /// </summary>
        public const string CLOUD_SETTINGS_URL = "CloudSettingsUrl";
        public const string USER_EMAIL = "UserEmail";
        public const string AUTO_CHECK = "NotifyOnSave";
        public const string SKIP_IO = "SkipIO";

        #region Checks [Check issue, Documentation issue]
        public const string BALLOON_OVERRIDES = "BalloonOverrides"; //sheetmetal flat pattern view dimension overrides [38167-17927]
        public const string BALLOONS_MISSING = "BalloonsMissing"; //index numbers not added to bom [2653-1623]
        public const string BOM_SEQUENCE = "BomSequence"; //bom sequence not continuous [1704-1623]
        public const string DATUMS_DANGLING = "DatumsDangling"; //datum referenced in a tol fs that has been detached [58310-29125]
        public const string DATUM_TARGETS_DANGLING = "DatumTargetsDangling"; //detached datum target [12558-11651]
        public const string DATUMS_MISSING_REF = "DatumsMissingRef"; //datum on flat edge with no datum ref [22627-14818]
        public const string DATUM_SEQUENCE = "DatumSequence"; //datum not sequential [17836-7164]
        public const string DATUMS_ORPHANED = "DatumsOrphaned"; //datum not referenced in tol fs or other datum fs [26963-23057] <--NOW MORE IMPORTANT THAN EVER BECAUSE OF PDF SECTIONAL VIEWS
        public const string DATUM_TARGETS_ORPHANED = "DatumTargetsOrphaned"; //unreferenced datum target [10017-7997]
        public const string DIM_OVERRIDES = "DimOverrides"; //dimension overrides [19187-26818]
        public const string DIMS_DANGLING = "DanglingDims"; //detached dimensions [43862-46263] <--NOW MORE IMPORTANT THAN EVER BECAUSE OF PDF SECTIONAL VIEWS
        public const string DIMS_HIDDEN = "HiddenDims"; //hidden dimensions [26195-19062]
        public const string VIEWS_DUPLICATE = "DuplicateViews"; //duplicate views [5034-10193] 
        public const string VIEWS_HIDDEN = "HiddenViews"; //invisible views [5158-5154]
        public const string VIEWS_MISMATCH_SCALE = "ViewsMismatchScale"; //view scales do not match their parent orientation [23440-4450]
        public const string VIEW_PROJECTIONS = "ViewProjections"; //orthographic views are not properly aligned [24783-11216]
        public const string VIEW_SEQUENCE = "ViewSequence"; //views not in correct order [21829-13719]
        #endregion
        #region Spell Checker
        public const string FLAT_PATTERNS = "FlatPatternsOnly"; //ignore spell check errors for jpegs in flat patterns
        public const string SPELL_CHECK = "SpellCheck";
        public const string LANGUAGE = "Language";
        #endregion
        #region Inspection
        public const string INSPECTION_ONLY = "InspDimsOnly";
        public const string OMIT_BASIC = "InspOmitBasic";
        public const string OMIT_REF = "InspOmitRef";
        #endregion
        #region Dimension Checker
        public const string LOCAL_DICTIONARY = "Dictionary";
        public const string TOL_CHECK = "Tolerance";
        #endregion
        #endregion


        #region RegValues
        /// <summary>
        /// Never returns null. A missing key, a missing value or any registry error gives an empty
        /// string, and nothing is created.
        /// </summary>
        public static string GetRegValueString(string regKey, bool settings) {

            string regValue = "";
            string path = APP_KEY_PATH;
            if (settings) path += @"\Settings";

            try {
                RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (registryKey = registryKey.OpenSubKey(path))
                    if (registryKey != null && registryKey.GetValue(regKey) != null) {
                        regValue = registryKey?.GetValue(regKey).ToString();
                    }
            } catch (Exception) {
            }
            return regValue;

        }

        /// <summary>
        /// When defaultFalse is false, a missing value reads as true and 1 is written back. This
        /// only happens when the key already exists.
        /// </summary>
        public static bool GetRegValueBool(string regKey, bool defaultFalse = false, bool settings = true) {
            bool regValue = false;
            string path = APP_KEY_PATH;
            if (settings) path += @"\Settings";

            try {
                RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (registryKey = registryKey.OpenSubKey(path))
                    if (registryKey != null) {
                        if (registryKey.GetValue(regKey) != null) {   
                            // A DWord comes back as an int, so any non-zero value is true. A string
                            // must be "True" or "False", otherwise the exception is swallowed and the
                            // result is false.
                            regValue = Convert.ToBoolean(registryKey.GetValue(regKey));
                        } else if (regKey != ADMIN_LOCK && regKey != STORE_CHECK_RESULTS) {
                            //if the regKey does not exist, set it to the default value
                            regValue = !defaultFalse; //flip the default value to true
                            // The default goes into the key it was read from: a DWord in Settings,
                            // "True" or "False" in the app key.
                            if (settings) SetRegValue(regKey, Convert.ToInt32(regValue)); //set the default value in the registry
                            else SetRegValue(regKey, regValue.ToString(), false);
                        }
                    }
            } catch (Exception) {
            }
            return regValue;
        }

        /// <summary>
        /// A missing value is written back with the default, so later reads and exports find it.
        /// This only happens when the Settings key already exists.
        /// </summary>
        public static int GetRegValueInt(string regKey, int defaultValue) {

            int regValue = defaultValue; //default value if not found;

            try {
                RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (registryKey = registryKey.OpenSubKey(SETTINGS_KEY_PATH))
                    if (registryKey != null) {

                        if (registryKey.GetValue(regKey) != null)
                            regValue = Convert.ToInt32(registryKey.GetValue(regKey));
                        else //value not found in registry, write it
                            SetRegValue(regKey, regValue);
                    }
            } catch (Exception) {
            }
            return regValue;
        }

        public static CriticalityLevel_e GetCritFromRegistry(string appSetting) {
            // An undefined number passes through GetRegValueInt unchanged and is mapped to Medium
            // below. A missing severity is written with its default: None for the spelling and
            // tolerance checks, Medium for the rest.
            int i =  GetRegValueInt(appSetting + SEVERITY_SUFFIX, appSetting == SPELL_CHECK || appSetting == TOL_CHECK ? (int)CriticalityLevel_e.None : (int)CriticalityLevel_e.Medium);

            if (!Enum.IsDefined(typeof(CriticalityLevel_e), i)) return CriticalityLevel_e.Medium; //default value if not defined
            return (CriticalityLevel_e)i;
        }

        /// <summary>
        /// Creates the key path if it is missing. The value is always stored as REG_SZ.
        /// </summary>
        public static void SetRegValue(string regKey, string regValue, bool settings) {
            string path = APP_KEY_PATH;
            if (settings) path += @"\Settings";

            try {
                RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (registryKey = registryKey.CreateSubKey(path))
                    registryKey.SetValue(regKey, regValue, RegistryValueKind.String);
            }
            catch (Exception) {
            }
        }

        public static void SetRegValue(string regKey, int regValue) {
            try {
                RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (registryKey = registryKey.CreateSubKey(SETTINGS_KEY_PATH))
                    // Convert.ToInt16 throws for values outside -32768..32767. The exception is
                    // swallowed, so nothing is written for those values.
                    registryKey.SetValue(regKey, Convert.ToInt16(regValue), RegistryValueKind.DWord);
            }
            catch (Exception) {
            }
        }

        public static void SetRegValue(string regKey, bool regValue) {
            SetRegValue(regKey, Convert.ToInt32(regValue));
        }

        /// <summary>
        /// Rows are named Row0, Row1, ... in enumeration order. The stored rows are replaced, so
        /// none from a longer table stays behind. Errors here are not caught.
        /// </summary>
        public static void WriteTols(IEnumerable<ToleranceModel> tolerances) {
            Registry.CurrentUser.DeleteSubKeyTree(TOLERANCE_KEY_PATH, false);
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey(TOLERANCE_KEY_PATH, true)) {
                int rowIndex = 0;

                foreach (var t in tolerances) {
                    using (RegistryKey row = root.CreateSubKey($"Row{rowIndex}", true)) {

                        row.SetValue(nameof(t.MinSize), t.MinSize);
                        row.SetValue(nameof(t.MaxSize), t.MaxSize);
                        row.SetValue(nameof(t.Fine), t.Fine);
                        row.SetValue(nameof(t.Medium), t.Medium);
                        row.SetValue(nameof(t.Coarse), t.Coarse);
                        row.SetValue(nameof(t.VeryCoarse), t.VeryCoarse);
                    }

                    rowIndex++;
                }
            }
        }

        /// <summary>
        /// With resetTols the stored tables are deleted and defaults are returned. Stored rows are
        /// only read when activePurch is true.
        /// </summary>
        public static List<ToleranceModel> ReadTols(bool activePurch, bool resetTols = false) {
            var list = new List<ToleranceModel>();
            if (resetTols) {
                Registry.CurrentUser.DeleteSubKeyTree(TOLERANCE_KEY_PATH, false);
            } else if (activePurch) {
                using (var root = Registry.CurrentUser.OpenSubKey(TOLERANCE_KEY_PATH)) {
                    if (root != null) {
                        // RowN by its number, so Row10 follows Row9 and not Row1.
                        foreach (var rowName in root.GetSubKeyNames().OrderBy(n => n.Length).ThenBy(n => n)) {
                            using (var row = root.OpenSubKey(rowName)) {
                                if (row == null) continue;

                                var t = new ToleranceModel {
                                    MinSize = ReadDouble(row, nameof(ToleranceModel.MinSize)),
                                    MaxSize = ReadDouble(row, nameof(ToleranceModel.MaxSize)),
                                    Fine = ReadDouble(row, nameof(ToleranceModel.Fine)),
                                    Medium = ReadDouble(row, nameof(ToleranceModel.Medium)),
                                    Coarse = ReadDouble(row, nameof(ToleranceModel.Coarse)),
                                    VeryCoarse = ReadDouble(row, nameof(ToleranceModel.VeryCoarse))
                                };

                                if (!IsEmpty(t)) list.Add(t);
                            }
                        }
                    }
                }
            }
            // An empty or unreadable table falls back to the defaults. The defaults are persisted
            // only for an active purchase.
            if (list.Count == 0) {
                list.AddRange(ToleranceModel.InitializeDefaultTolerances());
                if (activePurch) WriteTols(list);
            }
            return list;
        }

        /// <summary>
        /// A row with no values at all reads as all zeros and is dropped by this test.
        /// </summary>
        private static bool IsEmpty(ToleranceModel t) =>
            t.MinSize == 0 && t.MaxSize == 0 && t.Fine == 0 && t.Medium == 0 && t.Coarse == 0 && t.VeryCoarse == 0;

        private static double ReadDouble(RegistryKey key, string name) {
            var o = key.GetValue(name);
            if (o == null) return 0;
            return Convert.ToDouble(o);
        }
        #endregion

        #region Import and Export Settings
        // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-key-security-and-access-rights

        private static void ExportSettingsToRegFile(string registryPath, string regFilePath) {
            // The first call on a new file writes the .reg header. Later calls append a blank line
            // and another key section, which is how the tolerance key and its rows join the
            // settings export.
            bool fileWithKeysExists = File.Exists(regFilePath);

            using (RegistryKey srcKey = Registry.CurrentUser.OpenSubKey(registryPath)) {
                if (srcKey == null) {
                    throw new InvalidOperationException("Registry key not found: " + registryPath);
                }

                StringBuilder regContent = new StringBuilder();
                if (!fileWithKeysExists) {
                    // Add header and blank line
                    regContent.AppendLine("Windows Registry Editor Version 5.00");
                    regContent.AppendLine();
                }
                else regContent.AppendLine();

                // Write the key header: [HKEY_CURRENT_USER\SOFTWARE\YourApp]
                regContent.AppendLine("[HKEY_CURRENT_USER\\" + registryPath + "]");

                // Enumerate and format each value
                foreach (string name in srcKey.GetValueNames()) {
                    RegistryValueKind kind = srcKey.GetValueKind(name);
                    object value = srcKey.GetValue(name);

                    string formatted = FormatRegValue(name, value, kind);
                    regContent.AppendLine(formatted);
                }
                // Admin is read from the app key, not Settings. When it is missing this reads as
                // true, because defaultFalse is false. In that case the export adds SetConfig=1
                // and MaxIgnore=0 after the Settings key's own values.
                if (registryPath == SETTINGS_KEY_PATH && GetRegValueBool(ADMIN_KEY, false, false)) {
                    regContent.AppendLine(FormatRegValue(ADMIN_LOCK, 1, RegistryValueKind.DWord));
                    regContent.AppendLine(FormatRegValue(MAX_IGNORE_LVL, 0, RegistryValueKind.DWord));
                }
                // As with Admin, a missing ExportCheckResults reads as true here, so
                // StoreCheckResults=1 is added.
                if (registryPath == SETTINGS_KEY_PATH && GetRegValueBool(EXPORT_CHECK_RESULTS, false, false)) {
                    regContent.AppendLine(FormatRegValue(STORE_CHECK_RESULTS, 1, RegistryValueKind.DWord));                
                }

                // Write to file
                File.AppendAllText(regFilePath, regContent.ToString(), Encoding.Unicode); //all the registry values use Unicode encoding
            }
        }

        /// <summary>
        /// Formats a registry value in the style of Windows .reg export (UTF-16 output, hex encoding).
        /// </summary>
        private static string FormatRegValue(string name, object value, RegistryValueKind kind) {
            // Only quotes are escaped in the name.
            name = name.Replace("\"", "\\\""); // escape quotes in name

            switch (kind) {
                case RegistryValueKind.String:
                    return $"\"{name}\"=\"{HelperMethods.EscapeRegString(value.ToString())}\"";

                case RegistryValueKind.ExpandString:
                    return $"\"{name}\"=hex(2):{HelperMethods.StringToHex((string)value)}";

                case RegistryValueKind.DWord:
                    // The value must be a boxed int. The result is eight lowercase hex digits, so
                    // 1 becomes dword:00000001 and -1 becomes dword:ffffffff.
                    return $"\"{name}\"=dword:{((int)value):x8}";

                case RegistryValueKind.QWord:
                    // The bytes are little-endian, so 1 becomes hex(b):01,00,00,00,00,00,00,00.
                    return $"\"{name}\"=hex(b):{BitConverter.ToString(BitConverter.GetBytes((long)value)).Replace("-", ",")}";

                case RegistryValueKind.MultiString:
                    return $"\"{name}\"=hex(7):{HelperMethods.MultiStringToHex((string[])value)}";

                case RegistryValueKind.Binary:
                    return $"\"{name}\"=hex:{BitConverter.ToString((byte[])value).Replace("-", ",")}";

                default:
                    // This propagates out of ExportSettingsToRegFile and ExportSettings uncaught,
                    // leaving a partly written file.
                    throw new NotSupportedException("Unsupported registry type: " + kind.ToString());
            }
        }

        public static bool ImportSettings() {

            OpenFileDialog openFileDialog = new OpenFileDialog() {
                Title = "Import Settings",
                Filter = $"{APPNAME} Settings (*.reg)|*.reg",
                Multiselect = false
            };

            // A cancelled dialog leaves FileName empty.
            openFileDialog.ShowDialog();
            if (openFileDialog.FileName == "" || openFileDialog.FileName == null) return false;

            try {
                // reg.exe runs in a separate process that is not awaited. A true result means it
                // was started, not that the import succeeded.
                Process.Start("reg.exe", $"import \"{openFileDialog.FileName}\"")?.Dispose();
            } catch (Exception) {
                throw;
            }
            return true;
        }

        public static string ExportSettings(bool validLicense) {

            SaveFileDialog saveFileDialog = new SaveFileDialog() {
                Title = $"Export {APPNAME} Settings",
                Filter = $"{APPNAME} Settings (*.reg)|*.reg",
                DefaultExt = "reg",
                FileName = "DimIQ_Settings_" + $"{DateTime.Now:yyyyMMdd_HHmm}" + ".reg",
                AddExtension = true
            };

            // Cancelling keeps the preset FileName, so the dialog's result decides.
            if (saveFileDialog.ShowDialog() != true || saveFileDialog.FileName == "" || saveFileDialog.FileName == null) return "";

            // The file is deleted so the first section gets the header and the file starts with a
            // fresh UTF-16 byte-order mark.
            if (File.Exists(saveFileDialog.FileName)) File.Delete(saveFileDialog.FileName);
            ExportSettingsToRegFile(SETTINGS_KEY_PATH, saveFileDialog.FileName);
            // The tolerance section is appended to the same file, after the settings section, and
            // each row, a subkey of it, after that.
            if (validLicense) {
                ExportSettingsToRegFile(TOLERANCE_KEY_PATH, saveFileDialog.FileName); //apply only if license is valid//[33412-4851]//[33412-4851]
                using (RegistryKey tolKey = Registry.CurrentUser.OpenSubKey(TOLERANCE_KEY_PATH))
                    foreach (string rowName in tolKey.GetSubKeyNames()) ExportSettingsToRegFile(TOLERANCE_KEY_PATH + "\\" + rowName, saveFileDialog.FileName);
            }

            var desiredDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
            // Returns the folder of the exported file, or an empty string when the dialog was
            // cancelled.
            return desiredDirectory;
        }


        /// <summary>
        /// Keys keep their full names including the suffix, which is matched case-insensitively.
        /// Only values whose text parses as an integer are included. Errors give an empty or
        /// partial dictionary.
        /// </summary>
        public static Dictionary<string, CriticalityLevel_e> GetAllSeverityLevelSettings()
        {
            var result = new Dictionary<string, CriticalityLevel_e>();

            try
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(
                    RegistryHive.CurrentUser,
                    RegistryView.Registry64).OpenSubKey(SETTINGS_KEY_PATH))
                {
                    if (registryKey != null)
                    {
                        foreach (string valueName in registryKey.GetValueNames())
                        {
                            if (valueName.EndsWith(SEVERITY_SUFFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                object value = registryKey.GetValue(valueName);
                                if (value != null && int.TryParse(value.ToString(), out _))
                                {
                                    result[valueName] = Enum.TryParse(value.ToString(), out CriticalityLevel_e criticalityLevel) && Enum.IsDefined(typeof(CriticalityLevel_e), criticalityLevel)
                                        ? criticalityLevel
                                        : CriticalityLevel_e.Medium;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }


        #endregion
    }

    /// <summary>
    /// Severity to background brush. Null, None and any unlisted level give Transparent. Use it in
    /// one-way bindings only, because ConvertBack throws.
    /// </summary>
    public class CritToBrushConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value == null) return Brushes.Transparent;
            if (value is CriticalityLevel_e level) {

                switch (level) {

                    case CriticalityLevel_e.Low:
                        return new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#6495ED")); // hexadecimal representation of CornFlowerBlue
                    case CriticalityLevel_e.Medium:
                        return Brushes.Gold;
                    case CriticalityLevel_e.High:
                        return new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#E00000")); // hexadecimal representation of Red
                }
            }

            return Brushes.Transparent;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
