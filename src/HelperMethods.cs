/*
 * Static helpers shared across the add-in. They escape strings and turn them into comma-separated
 * hex bytes, locate spelling dictionaries beside the add-in assembly, map the application language
 * to a locale code, test a tolerance against a size table, format dimension text and show toasts.
 * One NotificationManager serves every toast not routed to a VersaNote add-in.
 */
using DimIQ.Data;
using DimIQ.Models;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using VersaNote.Interop;

namespace DimIQ
{
    public static class HelperMethods
    {
        private static NotificationManager _notificationManager = new NotificationManager();
        private const string DEFAULT_LANGUAGE = "en_US";
        public static string EscapeRegString(string value)
        {
            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again: a"b\c becomes a\"b\\c.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        public static string StringToHex(string value)
        {
            // Encodes as UTF-16 little-endian with a terminating null character, so "A" becomes
            // 41,00,00,00.
            return BitConverter.ToString(System.Text.Encoding.Unicode.GetBytes(value + "\x0000")).Replace("-", ",");
        }

        public static string MultiStringToHex(string[] values)
        {
            List<byte> bytes = new List<byte>();
            foreach (var value in values)
            {
                bytes.AddRange(System.Text.Encoding.Unicode.GetBytes(value + "\x0000"));
            }
            // Each string already ends in a null character, and these two zero bytes add one more
            // UTF-16 null that ends the list, so {"A"} gives 41,00,00,00,00,00.
            bytes.Add(0x00);
            bytes.Add(0x00);
            return BitConverter.ToString(bytes.ToArray()).Replace("-", ",");
        }

        public static string[] GetAllSpellingDictionaries()
        {
            var dictPath = Path.Combine(Path.GetDirectoryName(typeof(SwAddin).Assembly.Location), "Dictionaries");
            return Directory.GetFiles(dictPath, "*.dic");
        }

        public static DictionaryPaths GetSpellingDictionaryPaths(ISldWorks swApp, string language)
        {
            var dictionaryPaths = new DictionaryPaths();

 
            var assemblyPath = Path.GetDirectoryName(typeof(SwAddin).Assembly.Location);
            dictionaryPaths.affPath = Path.Combine(assemblyPath, @"Dictionaries", language + ".aff");
            dictionaryPaths.dicPath = Path.Combine(assemblyPath, @"Dictionaries", language + ".dic");
            dictionaryPaths.dicPath_SwEng = Path.Combine(assemblyPath, @"Dictionaries", @"engineering.dic");
            return dictionaryPaths;
        }

        public static List<string> GetLocalDictionaryItems()
        {
            

            string[] dictItems = AppSettings.GetRegValueString("Dictionary", true).Split(';');
            List<string> dictItemList = new List<string>();
            
            if (dictItems.Length > 0)
            {
                dictItemList = dictItems.ToList();
            }
            
            // List.Remove drops only the first empty item, so "a;b;" yields a and b, and an empty
            // registry value yields an empty list.
            dictItemList.Remove("");

            return dictItemList;
        }

        public static string GetLanguage(ISldWorks swApp)
        {
            var lang = swApp.GetCurrentLanguage();
            if (lang == "english") return DEFAULT_LANGUAGE;
            if (lang == "french") return "fr_FR";
            if (lang == "italian") return "it_IT";
            if (lang == "polish") return "pl_PL";
            if (lang == "portuguese-brazilian") return "pt_PT";
            
            return DEFAULT_LANGUAGE;
        }

        public static bool IsOutOfTolerance(double featureSize, double fullTol, List<ToleranceModel> tolerances,
            string fitClass)
        {
            Enum.TryParse(fitClass, true, out ToleranceClass toleranceClass);

            // Sizes at or below the first row's MinSize use the first row, so the table must be
            // non-empty and ordered with its smallest range first.
            if (featureSize > 0 && featureSize <= tolerances[0].MinSize)
            {
                return fullTol < ToleranceModelHelper.GetToleranceValue(tolerances[0], toleranceClass);
            }

            foreach (var tolerance in tolerances)
            {
                if (featureSize > tolerance.MinSize && featureSize <= tolerance.MaxSize)
                {
                    // Out of tolerance means the full tolerance is narrower than the table value
                    // for that row and class: 0.1 against 0.2 returns true. Sizes of zero or
                    // below, or above every row, return false.
                    return fullTol < ToleranceModelHelper.GetToleranceValue(tolerance, toleranceClass);
                }
            }

            return false;
        }

        public static string GetDimTextWithTolerance(double minTol, double maxTol, double dimValue)
        {

            // Build the Dimension text to use in the report:
            string dimTextWithTol = dimValue.ToString() + " mm";

            if (minTol == maxTol)
            {
                // Equal limits give a symmetric form such as 10 mm±0.1; otherwise the text reads
                // like 10 mm+0.2 / -0.1 with a trailing space.
                dimTextWithTol += "±" + maxTol;
            }
            else
            {
                dimTextWithTol += "+" + maxTol + " / -" + minTol + " ";
            }

            return dimTextWithTol;
        }
        
        public static void DisplayDebugErrorToast(Exception ex)
        {
            // Shown only when the DebugMode registry setting is true; clicking the toast shows the
            // stack trace.
            if (AppSettings.GetRegValueBool("DebugMode", false, true))
            {
                Action onClickAction = () =>
                {
                    MessageBox.Show(
                        "Additional information on this error: " + Environment.NewLine +
                        Environment.NewLine + ex.StackTrace,
                        "Error Details", MessageBoxButton.OK, 
                        MessageBoxImage.Error);

                };
                ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message,
                    NotificationType.Error, onClickAction);
            }
        }

        public static bool IsSameUsageDate()
        {

            // An empty stored date counts as a different day.
            if (Properties.Settings.Default.UsageDate == "")
            {
                return false;
            }

            var lastUsageDate = Convert.ToDateTime(Properties.Settings.Default.UsageDate).Date;
            return lastUsageDate == DateTime.Today;

        }

        public static void ShowToast(string title, string message, NotificationType notificationType = NotificationType.Information, Action onClickAction = null, Addin versaNoteAddin = null, int delaySeconds = 4, bool windowArea = false)
        {
            string windowName = "";
            if (windowArea == true) windowName = "WindowArea";

            // A VersaNote add-in shows the toast only when windowArea is false. Otherwise the
            // shared manager shows it, in the WindowArea area or under an empty area name.
            if (versaNoteAddin is not null && windowArea == false)
            {
                versaNoteAddin.ShowToastNotification(title, message, notificationType, delaySeconds);
            }

            else
            {
                _notificationManager.Show(new NotificationContent
                {
                    Title = title,
                    Message = message,
                    Type = notificationType
                }, windowName, expirationTime: new TimeSpan(0, 0, delaySeconds), onClick: onClickAction);
            }
        }
    }
}
