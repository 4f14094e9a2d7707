/*
 * Reads and writes the application's per-user settings under HKEY_CURRENT_USER, using the 64-bit
 * registry view where it opens the hive itself: flag and text values under a Settings key, and a
 * Tolerances key with one RowN subkey per tolerance band. Flag reads fall back to a default and
 * store it when the value is absent, while text reads return an empty string on any failure.
 * Tolerance rows are saved by replacing the whole Tolerances tree and read back in row order, and
 * the model's default table is used when nothing usable is stored. Export writes the Settings key
 * and, for a valid license, the Tolerances key and each row as sections of one Unicode .reg file,
 * while import passes a chosen .reg file to reg.exe.
 */
using DimIQ.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Log = System.Diagnostics.Trace;

namespace DimIQ
{
    public static class AppSettings
    {
        public const string APPNAME = "Dim IQ";
       
        /// <summary>
        /// The three paths nest, but GetRegValueString and SetRegValue rebuild the Settings path as
        /// APP_KEY_PATH plus \Settings, so the paths and SETTINGS_KEY_PATH only agree while they
        /// are changed together.
        /// </summary>
        public static string APP_KEY_PATH = @"SOFTWARE\DordaFen\Dim IQ";
        public static string SETTINGS_KEY_PATH = @"SOFTWARE\DordaFen\Dim IQ\Settings";
        public static string TOLERANCE_KEY_PATH = @"SOFTWARE\DordaFen\Dim IQ\Settings\Tolerances";

       
        /// <summary>
        /// Value names under the Settings key. The stored text is what the registry and exported
        /// files contain, and it can differ from the constant's name, as AUTO_CHECK stores
        /// "NotifyOnSave".
        /// </summary>
        public const string DEBUG_MODE = "DebugMode";
        public const string USER_EMAIL = "UserEmail";
        public const string AUTO_CHECK = "NotifyOnSave";
        public const string SKIP_IO = "SkipIO";
        public const string FLAT_PATTERNS = "FlatPatternsOnly";
        public const string SPELL_CHECK = "SpellCheck";
        public const string LANGUAGE = "Language";
        public const string INSPECTION_ONLY = "InspDimsOnly";
        public const string OMIT_BASIC = "InspOmitBasic";
        public const string OMIT_REF = "InspOmitRef";
        public const string LOCAL_DICTIONARY = "Dictionary";
        public const string TOL_CHECK = "Tolerance";
        public const string BALLOON_OVERRIDES = "BalloonOverrides";
        public const string BALLOONS_MISSING = "BalloonsMissing";
        public const string BOM_SEQUENCE = "BomSequence";
        public const string DATUMS_DANGLING = "DatumsDangling";
        public const string DATUM_TARGETS_DANGLING = "DatumTargetsDangling";
        public const string DATUMS_MISSING_REF = "DatumsMissingRef";
        public const string DATUM_SEQUENCE = "DatumSequence";
        public const string DATUMS_ORPHANED = "DatumsOrphaned";
        public const string DATUM_TARGETS_ORPHANED = "DatumTargetsOrphaned";
        public const string DIM_OVERRIDES = "DimOverrides";
        public const string DIMS_DANGLING = "DanglingDims";
        public const string DIMS_HIDDEN = "HiddenDims";
        public const string VIEWS_HIDDEN = "HiddenViews";
        public const string VIEWS_MISMATCH_SCALE = "ViewsMismatchScale";
        public const string VIEW_SEQUENCE = "ViewSequence";
        
        /// <summary>
        /// Reads from the Settings subkey when settings is true, otherwise from the application key
        /// itself. It returns "" when the key or value is missing or any exception occurs. Other
        /// value kinds come back through ToString, so a DWORD of 1 returns "1".
        /// </summary>
        public static string GetRegValueString(string regKey, bool settings)
        {
            var output = "";
            string keyPath = APP_KEY_PATH;
            if (settings)
                keyPath += @"\Settings";

            try
            {
                RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                // OpenSubKey opens read-only and gives null for a missing key, which the check
                // below handles.
                using (hkcu = hkcu.OpenSubKey(keyPath))
                {
                    if (hkcu != null && hkcu.GetValue(regKey) != null)
                    {
                        output = hkcu?.GetValue(regKey).ToString();
                    }
                }
            }
            catch (Exception ex) { }


            return output;
        }

        /// <summary>
        /// Always reads from the Settings key. A missing value yields !defaultFalse, which is
        /// stored immediately, so GetRegValueBool(SPELL_CHECK) with nothing stored returns true and
        /// writes it. When the Settings key itself is absent the method returns false whatever the
        /// default. Text Convert.ToBoolean cannot parse, such as "1", throws, and the method then
        /// returns false.
        /// </summary>
        public static bool GetRegValueBool(string regKey, bool defaultFalse = false)
        {
            var output = false;

            try
            {
                RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using (hkcu = hkcu.OpenSubKey(SETTINGS_KEY_PATH))
                {
                    if (hkcu != null)
                    {
                        if (hkcu.GetValue(regKey) != null)
                            output = Convert.ToBoolean(hkcu.GetValue(regKey));
                        else
                        {
                            output = !defaultFalse;
                            SetRegValue(regKey, output);
                        }
                    }
                }
            }
            catch (Exception ex) { }


            return output;
        }

        /// <summary>
        /// CreateSubKey creates any missing part of the path and opens it writable. The value is
        /// always stored as REG_SZ, and all failures are swallowed.
        /// </summary>
        public static void SetRegValue(string regKey, string regValue, bool settings)
        {
            string keyPath = APP_KEY_PATH;
            if (settings)
                keyPath += @"\Settings";

            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
                   .CreateSubKey(keyPath))
                    key.SetValue(regKey, regValue, RegistryValueKind.String);
            }
            catch (Exception ex) { }
        }

        public static void WriteTols(IEnumerable<ToleranceModel> tolerances)
        {
            // The stored rows are replaced, so none from a longer table stays behind.
            Registry.CurrentUser.DeleteSubKeyTree(TOLERANCE_KEY_PATH, throwOnMissingSubKey: false);
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey(TOLERANCE_KEY_PATH, writable: true))
            {
                int index = 0;

                foreach (var t in tolerances)
                {
                    using (RegistryKey row =
                        root.CreateSubKey($"Row{index}", writable: true))
                    {
                        row.SetValue("MinSize", t.MinSize);
                        row.SetValue("MaxSize", t.MaxSize);
                        row.SetValue("Fine", t.Fine);
                        row.SetValue("Medium", t.Medium);
                        row.SetValue("Coarse", t.Coarse);
                        row.SetValue("VeryCoarse", t.VeryCoarse);
                    }

                    index++;
                }
            }
        }
        
        /// <summary>
        /// With resetTols the stored table is deleted and defaults follow. Without activePurch
        /// nothing is read and the defaults are returned but not stored. Only with activePurch are
        /// rows read, and then defaults are written back when none survive.
        /// </summary>
        public static List<ToleranceModel> ReadTols(bool activePurch, bool resetTols = false)
        {
            var result = new List<ToleranceModel>();

            
            if (resetTols)
            {
                Registry.CurrentUser.DeleteSubKeyTree(TOLERANCE_KEY_PATH, throwOnMissingSubKey: false);
            }
            else if (activePurch)
            {                
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(TOLERANCE_KEY_PATH))
                {
                    if (root != null)
                    {
                        // RowN by its number, so Row10 follows Row9 and not Row1.
                        foreach (var rowName in root.GetSubKeyNames().OrderBy(n => n.Length).ThenBy(n => n))
                        {
                            using (RegistryKey row = root.OpenSubKey(rowName))
                            {
                                if (row == null) continue;

                                var t = new ToleranceModel
                                {
                                    MinSize = ReadDouble(row, "MinSize"),
                                    MaxSize = ReadDouble(row, "MaxSize"),
                                    Fine = ReadDouble(row, "Fine"),
                                    Medium = ReadDouble(row, "Medium"),
                                    Coarse = ReadDouble(row, "Coarse"),
                                    VeryCoarse = ReadDouble(row, "VeryCoarse")
                                };

                                // A row whose six values are all zero, such as a row key with no
                                // values, is dropped.
                                if (!IsEmpty(t))
                                    result.Add(t);
                            }
                        }
                    }
                }
            }       

            // Reached when no rows were stored, all of them were empty, or the table was reset.
            if (result.Count == 0)
            {
                result.AddRange(ToleranceModel.InitializeDefaultTolerances());

                if (activePurch)
                    WriteTols(result);
            }

            return result;
        }
        private static bool IsEmpty(ToleranceModel t)
        {
            // Exact comparison with zero, so any nonzero field keeps the row.
            return t.MinSize == 0 &&
                   t.MaxSize == 0 &&
                   t.Fine == 0 &&
                   t.Medium == 0 &&
                   t.Coarse == 0 &&
                   t.VeryCoarse == 0;
        }
        private static double ReadDouble(RegistryKey key, string name)
        {
            var val = key.GetValue(name);
            // A missing value reads as 0. Text that is not a number throws out through ReadTols,
            // since nothing there catches it.
            return val == null ? 0 : Convert.ToDouble(val);
        }

        #region Import/Export Settings

        /// <summary>
        /// Writes only the values directly under registryPath, not its subkeys, which is why
        /// ExportSettings calls it once per tolerance row. It throws when the key does not exist.
        /// </summary>
        private static void ExportSettingsToRegFile(string registryPath, string regFilePath)
        {
            bool fileExists = File.Exists(regFilePath);

            using (RegistryKey key =
                Registry.CurrentUser.OpenSubKey(registryPath))
            {
                if (key == null)
                    throw new InvalidOperationException(
                        $"Registry key not found: {registryPath}");

                var sb = new StringBuilder();

                // The header goes only into a new file. The later calls from ExportSettings
                // append the Tolerances section and its rows to the same file after a blank line.
                if (!fileExists)
                {
                    sb.AppendLine("Windows Registry Editor Version 5.00");
                    sb.AppendLine();
                }
                else
                {
                    sb.AppendLine();
                }

                sb.AppendLine($@"[HKEY_CURRENT_USER\{registryPath}]");

                foreach (string name in key.GetValueNames())
                {
                    var kind = key.GetValueKind(name);
                    object value = key.GetValue(name);

                    sb.AppendLine(FormatRegValue(name, value, kind));
                }

                // Version 5.00 .reg files are UTF-16, which Encoding.Unicode writes.
                File.AppendAllText(regFilePath, sb.ToString(), Encoding.Unicode);
            }
        }

        /// <summary>
        /// Produces one .reg line per value. Quotes in the name are backslash-escaped. A DWORD is
        /// written as eight hex digits, so 1 becomes dword:00000001. QWORD and binary data become
        /// comma-separated hex bytes in memory order, so a QWORD of 1 becomes
        /// hex(b):01,00,00,00,00,00,00,00 on a little-endian machine. Any other kind throws
        /// NotSupportedException.
        /// </summary>
        private static string FormatRegValue(
    string name,
    object value,
    RegistryValueKind kind)
        {
            name = name.Replace("\"", "\\\"");

            switch (kind)
            {
                case RegistryValueKind.String:
                    return $"\"{name}\"=\"{HelperMethods.EscapeRegString(value.ToString())}\"";

                case RegistryValueKind.ExpandString:
                    return $"\"{name}\"=hex(2):{HelperMethods.StringToHex((string)value)}";

                case RegistryValueKind.DWord:
                    return $"\"{name}\"=dword:{((int)value):x8}";

                case RegistryValueKind.QWord:
                    return $"\"{name}\"=hex(b):{BitConverter.ToString(BitConverter.GetBytes((long)value)).Replace("-", ",")}";

                case RegistryValueKind.MultiString:
                    return $"\"{name}\"=hex(7):{HelperMethods.MultiStringToHex((string[])value)}";

                case RegistryValueKind.Binary:
                    return $"\"{name}\"=hex:{BitConverter.ToString((byte[])value).Replace("-", ",")}";

                default:
                    throw new NotSupportedException(
                        $"Unsupported registry type: {kind}");
            }
        }

        /// <summary>
        /// Returns false when the dialog yields no file name, as happens on cancel.
        /// </summary>
        public static bool ImportSettings()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import Settings",
                Filter = "Dim IQ Settings (*.reg)|*.reg",
                Multiselect = false
            };
            dlg.ShowDialog();

            if (dlg.FileName == "" || dlg.FileName == null)
                return false;

            try
            {
                // Process.Start does not wait, so true means reg.exe was started, not that its
                // import finished or succeeded.
                Process.Start("reg.exe", $"import \"{dlg.FileName}\"");
            }
            catch (Exception ex)
            {                
                throw;
            }

            return true;
        }

       /// <summary>
       /// Returns "" when the dialog is cancelled or gives no name. Otherwise it returns the folder
       /// of the written file. The suggested name carries the current date and time down to the
       /// minute.
       /// </summary>
       public static string ExportSettings(bool validLicense)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Dim IQ Settings",
                Filter = "Dim IQ Settings (*.reg)|*.reg",
                DefaultExt = "reg",
                FileName = $"DimIQ_Settings_{DateTime.Now:yyyyMMdd_HHmm}.reg",
                AddExtension = true
            };

            bool? accepted = dlg.ShowDialog();

            if (accepted != true || dlg.FileName == "" || dlg.FileName == null)
                return "";

            // A file chosen to be overwritten is replaced, so the first section writes the header.
            if (File.Exists(dlg.FileName))
                File.Delete(dlg.FileName);

            // standard settings apply to all purchases
            ExportSettingsToRegFile(SETTINGS_KEY_PATH, dlg.FileName);

            // The Tolerances key and its rows, which are subkeys of it, are exported only for a
            // valid license.
            if(validLicense)
            {
                ExportSettingsToRegFile(TOLERANCE_KEY_PATH, dlg.FileName);          
                // Rows follow the Tolerances section, each as its own key section, in the order
                // GetSubKeyNames returns them.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TOLERANCE_KEY_PATH))
                    foreach (string rowName in key.GetSubKeyNames())
                        ExportSettingsToRegFile($@"{TOLERANCE_KEY_PATH}\{rowName}", dlg.FileName);
            }

            return Path.GetDirectoryName(dlg.FileName);
        }
        #endregion
    }
}
