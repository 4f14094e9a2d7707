/*
 * Backs the WPF settings window of a SolidWorks add-in. Check toggles and criticality levels are
 * read from the registry at load, under a _loadSettings guard, and each is written back as it
 * changes. The tolerance table and the ignored-issue list are applied when the window closes. A
 * license section validates keys and switches panels. A purchase flow prices an order from cloud
 * data and a discount code, creates it over HTTP and completes it in a hosted WebView2 checkout
 * page. License info, tolerances, severity levels and the ReadingSheetData flag are shared with
 * the SwAddin instance.
 */
using DimIQ.AppSettingsDB;
using DimIQ.Licensing;
using DimIQ.Models;
using DimIQ.SwxMethods;
using DimIQ.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Notification.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Clipboard = System.Windows.Clipboard;

namespace DimIQ
{
    /// <summary>
    /// Most setters notify the view through OnPropertyChanged from ViewModelBase. Several plain
    /// properties do not: ValidLicense, AdminLockDisabled, Languages, Tolerances and the debug
    /// flags. Assigning new values to those is not pushed to bindings.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        private const string DEFAULT_BUTTON_TEXT = "Check Drawing";

        /// <summary>
        /// Base address for the order-creation POST in CreateOrderAsync, against which
        /// CREATE_ENDPOINT is resolved. The checkout page address in InitializeWebViewCommand is
        /// built separately from the same host and AUTHENTICATE_ENDPOINT.
        /// </summary>
        private const string API_BASE_URL = "https://payments.example/";
        private const string AUTHENTICATE_ENDPOINT = "pay";
        private const string CREATE_ENDPOINT = "create-order";

        /// <summary>
        /// Raised with null event args as the last step of ExecuteCloseWindow. It is invoked
        /// without a null check, so the view must subscribe before the close command can run.
        /// </summary>
        public event EventHandler OnRequestClose;

        /// <summary>
        /// Maps each discount code to a whole-number percentage. It is filled in the constructor
        /// from the add-in's cached cloud settings and replaced by UpdateCloudProps after a fresh
        /// fetch. CalculateTotalCost matches codes against it without regard to case.
        /// </summary>
        private Dictionary<string, int> _discountCodes;
        private string _appName;
        /// <summary>
        /// Row index waiting for removal, captured from SelectedRowIndex by ExecuteRemoveRow. A
        /// value of -1 means nothing is pending, and RemoveItem resets it to -1 after every
        /// attempt.
        /// </summary>
        private int _removeIndex = -1;
        private bool _adminLock;
        /// <summary>
        /// The running add-in, held by reference. This class reads its cloud settings and license
        /// info and replaces its DimIqLicenseInfo during validation. On close it overwrites the
        /// add-in's Tolerances and SeverityLevels, and it uses the ReadingSheetData flag to take
        /// turns on the drawing data.
        /// </summary>
        private SwAddin _swAddin;
        /// <summary>
        /// Order id returned by CreateOrderAsync. It must be set before InitializeWebViewCommand
        /// runs, because the checkout page receives it in the message posted after navigation.
        /// </summary>
        private string _orderId;
        /// <summary>
        /// Purchased days still left on the current license. A successful payment creates a key for
        /// this many days plus 365, so 40 remaining days become 405.
        /// </summary>
        private int _licenseDaysRemaining;
        /// <summary>
        /// The drawing the window was opened for. It may be null, in which case
        /// RemoveIgnoredFromDrawingData and ClearAllDrawingData return without touching any data.
        /// </summary>
        private ModelDoc2 _swDwg;
        /// <summary>
        /// Drawing-data cache handed in by the caller. The removal, clear and clipboard methods
        /// pass this field by ref to ThirdPartyStorage. If a call replaces the dictionary, only
        /// this field sees the new instance, not the caller's variable.
        /// </summary>
        private Dictionary<string, string> _xmlDrawingData;
        /// <summary>
        /// True only while LoadSettingsFromRegistry runs. The toggle setters check it so that
        /// values just read from the registry are not written back.
        /// </summary>
        private bool _loadSettings;

        /// <summary>
        /// Tooltip texts bound by the view; they carry no logic and are not persisted.
        /// </summary>
        public string AutoCheckTip { get; set; } = "Automatically check drawings and notify on save";

        public string AutoZoomTip { get; set; } = "Automatically zoom the current sheet to fit when the drawing is saved.";

        public string SkipIandOTip { get; set; } = "For datum or view sequence checks, ignore missing letters I, O & Q (per ASME Y14.5)";

        public string SpellCheckTip { get; set; } = "Notify of spelling errors on any drawing annotations";

        public string BalloonOverridesTip { get; set; } = "Notify if a balloon does not contain an item number, which could indicate that the value has been manually overridden";

        public string BalloonsMissingTip { get; set; } = "Notify if any items do not have a corresponding balloon on the drawing";

        public string BomSequenceTip { get; set; } = "Notify if any item numbers are skipped in the table sequence";

        public string MissingRefDatumsTip { get; set; } = "Notify if a datum referenced in any feature control frame has not been defined any drawing sheet";

        public string DatumSequenceTip { get; set; } = "Notify if a datum letter is skipped, resulting in a non-consecutive datum letter sequence";

        public string OrphanedDatumTip { get; set; } = "Notify if a specified datum is not referenced in any feature control frame";

        public string OrphanedDatumTargetTip { get; set; } = "Notify if a datum symbol does not exist for a specified datum target";

        public string DatumTargetsDanglingTip { get; set; } = "Notify if a datum target is not associated with a model face or edge";

        public string DanglingDimsTip { get; set; } = "Notify of dangling dimensions (multi-sheet drawings requires Full Check)";

        public string DimensionOverridesTip { get; set; } = "Notify if any dimension has been overriddeen or has been modified and is no longer parametrically linked";

        public string HiddenDimsTip { get; set; } = "Notify if hidden drawing dimensions are found";

        public string DuplicateViewsTip { get; set; } = "Notify if multiple labaelled drawing views (aux/detail/section) are found with the same view label";

        public string HiddenViewsTip { get; set; } = "Notify if hidden drawing views are found";

        public string InvalidViewProjectionsTip { get; set; } = "Notify if any view projections do not match the selected drawing projection angle";

        public string ViewScaleTip { get; set; } = "Notify if any drawing view scale is not linked to the sheet or parent view scale";

        public string ViewSequenceTip { get; set; } = "Notify if a detail/section view letter is skipped, resulting in a non-consecutive view letter sequence";

        public string FlatPatternTip { get; set; } = "Only show view scale notifications for offending flat pattern views";

        /// <summary>
        /// Order matters here. _appName must be set before LicenseKey is assigned, since that
        /// setter stores the key under the app name. The registry load runs before the command
        /// objects exist. CheckLicenseAndUpdateLicenseTab runs before LoadTolerances because
        /// ReadTols is passed the resulting _validLicense. Opening on tab index 2 selects the
        /// premium tab, whose setter starts a cloud refresh.
        /// </summary>
        public SettingsViewModel(int activeTabIndex, SwAddin swAddin, ModelDoc2 activeFile, 
                                    ref Dictionary<string, string> xmlDrawingData)
        {
            _swAddin = swAddin;
            _swDwg = activeFile;
            _activeTabIndex = activeTabIndex;

            _appName = swAddin.APPNAME;
            
            //update cloud settings data
            _annualCost = swAddin.AppSettingsFromCloud.annualCost;            
            // Price and codes start from whatever cloud settings the add-in already holds. The
            // price goes into the field, not the AnnualCost property. So no change notice is
            // raised and the order button stays disabled until UpdateCloudProps assigns a price.
            _discountCodes = swAddin.AppSettingsFromCloud.discountCodes;
            
            // A license counts as valid when either a purchase or a trial is active.
            // CheckLicenseAndUpdateLicenseTab can replace this value once a stored key is
            // revalidated.
            _validLicense = swAddin.DimIqLicenseInfo.ActivePurch || swAddin.DimIqLicenseInfo.ActiveTrial;
            _licenseDaysRemaining = swAddin.DimIqLicenseInfo.PurchDaysRemaining;

            _xmlDrawingData = xmlDrawingData;

            // Formatted as year-month-day text for display only. ExpiryDate raises no change
            // notice, so later license changes do not update it.
            ExpiryDate = swAddin.DimIqLicenseInfo.LicenseResponseInfo.ExpiryDate.ToString("yyyy-MM-dd");
            // Assigning through the property writes any non-empty key back via
            // DimIqLicenseManager.SetLicenseKey, so opening the window re-stores the current key.
            LicenseKey = swAddin.DimIqLicenseInfo.LicenseResponseInfo.LicenseKey;
            LicenseMessage = swAddin.DimIqLicenseInfo.LicenseResponseInfo.LicenseResponseMessage;

            LoadSettingsFromRegistry();

            //commands
            ImportSettingsCommand = new ViewModelCommand(ExecuteImportSettings);
            ExportSettingsCommand = new ViewModelCommand(ExecuteExportSettings);           
            AddRowCommand = new ViewModelCommand(ExecuteAddRow);
            RemoveRowCommand = new ViewModelCommand(ExecuteRemoveRow);
            ResetTolCommand = new ViewModelCommand(ExecuteResetTols);
            CreateOrderCommand = new ViewModelCommand(ExecuteCreateOrder);
            ShowLicenseTabCommand = new ViewModelCommand(ExecuteShowLicenseTab);
            ActivateLicenseCommand = new ViewModelCommand(ExecuteActivateLicense);
            DeactivateLicenseCommand = new ViewModelCommand(ExecuteDeactivateLicense);
            CloseWindowCommand = new ViewModelCommand(ExecuteCloseWindow);
            // Each cycle command passes its backing field by ref together with the registry stem
            // that LoadSettingsFromRegistry reads. Some stems differ from the property names, such
            // as ViewProjections, ViewsMismatchScale and Tolerance. They must stay in step with
            // the keys used elsewhere.
            CycleSpellCheckCritCommand = new ViewModelCommand(_ => CycleCrit(ref _spellCheckCrit, nameof(SpellCheckCrit), "SpellCheck"));
            CycleBalloonOverridesCritCommand = new ViewModelCommand(_ => CycleCrit(ref _balloonOverridesCrit, nameof(BalloonOverridesCrit), "BalloonOverrides"));
            CycleBalloonsMissingCritCommand = new ViewModelCommand(_ => CycleCrit(ref _balloonsMissingCrit, nameof(BalloonsMissingCrit), "BalloonsMissing"));
            CycleBomSequenceCritCommand = new ViewModelCommand(_ => CycleCrit(ref _bomSequenceCrit, nameof(BomSequenceCrit), "BomSequence"));
            CycleDanglingDimsCritCommand = new ViewModelCommand(_ => CycleCrit(ref _danglingDimsCrit, nameof(DanglingDimsCrit), "DanglingDims"));
            CycleDimOverridesCritCommand = new ViewModelCommand(_ => CycleCrit(ref _dimOverridesCrit, nameof(DimOverridesCrit), "DimOverrides"));
            CycleHiddenDimsCritCommand = new ViewModelCommand(_ => CycleCrit(ref _hiddenDimsCrit, nameof(HiddenDimsCrit), "HiddenDims"));
            CycleDatumsMissingRefCritCommand = new ViewModelCommand(_ => CycleCrit(ref _datumsMissingRefCrit, nameof(DatumsMissingRefCrit), "DatumsMissingRef"));
            CycleDatumSequenceCritCommand = new ViewModelCommand(_ => CycleCrit(ref _datumSequenceCrit, nameof(DatumSequenceCrit), "DatumSequence"));
            CycleDatumsOrphanedCritCommand = new ViewModelCommand(_ => CycleCrit(ref _datumsOrphanedCrit, nameof(DatumsOrphanedCrit), "DatumsOrphaned"));
            CycleDatumTargetsOrphanedCritCommand = new ViewModelCommand(_ => CycleCrit(ref _datumTargetsOrphanedCrit, nameof(DatumTargetsOrphanedCrit), "DatumTargetsOrphaned"));
            CycleDatumTargetsDanglingCritCommand = new ViewModelCommand(_ => CycleCrit(ref _datumTargetsDanglingCrit, nameof(DatumTargetsDanglingCrit), "DatumTargetsDangling"));
            CycleDuplicateViewsCritCommand = new ViewModelCommand(_ => CycleCrit(ref _duplicateViewsCrit, nameof(DuplicateViewsCrit), "DuplicateViews"));
            CycleHiddenViewsCritCommand = new ViewModelCommand(_ => CycleCrit(ref _hiddenViewsCrit, nameof(HiddenViewsCrit), "HiddenViews"));
            CycleInvalidViewProjectionsCritCommand = new ViewModelCommand(_ => CycleCrit(ref _invalidViewProjectionsCrit, nameof(InvalidViewProjectionsCrit), "ViewProjections"));
            CycleViewSequenceCritCommand = new ViewModelCommand(_ => CycleCrit(ref _viewSequenceCrit, nameof(ViewSequenceCrit), "ViewSequence"));
            CycleViewScaleMismatchCritCommand = new ViewModelCommand(_ => CycleCrit(ref _viewScaleMismatchCrit, nameof(ViewScaleMismatchCrit), "ViewsMismatchScale"));
            CycleTolCheckCritCommand = new ViewModelCommand(_ => CycleCrit(ref _tolCheckCrit, nameof(TolCheckCrit), "Tolerance"));

            // Revalidates any stored key and sets the panel visibilities before the tolerances
            // load, since LoadTolerances passes the resulting _validLicense to ReadTols.
            CheckLicenseAndUpdateLicenseTab();
            LoadTolerances();
            // Fills IgnoreItems from the drawing's stored data. The user's checkmarks on these
            // entries are applied only when the window closes.
            PopulateIgnoredItems();
            
            // Setting PremiumTabSelected here, not just ActiveTabIndex, is what starts the cloud
            // price refresh when the window opens on the premium tab.
            if (_activeTabIndex == 2)
            {
                PremiumTabSelected = true;
            }
                      
            // Each spelling dictionary file contributes its name without extension as a language
            // choice. A name containing engineering in any letter case is skipped, so a file named
            // Engineering_US would not be offered.
            foreach (var path in HelperMethods.GetAllSpellingDictionaries())
            {
                string fileName = Path.GetFileNameWithoutExtension(path);

                if (!fileName.ToLower().Contains("engineering"))
                {
                    Languages.Add(fileName);
                }
            }

            // This runs after LoadSettingsFromRegistry has cleared _loadSettings, so the setter
            // writes the value just read straight back to the registry.
            SelectedLanguage = AppSettings.GetRegValueString("Language", true);

            //check for debug config
            if (AppSettings.GetRegValueBool("DebugMode"))
            {
                // The debug options stay collapsed unless the DebugMode registry value is true; it
                // is checked once, at construction.
                DebugOptionVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads every toggle and criticality level from the registry into the bound properties. It
        /// is called by the constructor and again after a successful import. _loadSettings is
        /// raised for the whole run so the setters skip their registry writes. It must be cleared
        /// at the end, or later user changes would not be saved.
        /// </summary>
        private void LoadSettingsFromRegistry()
        {
            _loadSettings = true;

            // A true SetConfig value means an administrator has locked settings, so
            // AdminLockDisabled is its inverse. It is set first because the EnableFlatPatternsOnly
            // setter, reached through ViewScaleMismatch below, reads it.
            AdminLockDisabled = !AppSettings.GetRegValueBool("SetConfig");

            //notify of admin lock
            if (!AdminLockDisabled)
            {
                // The toast appears on every load while locked, including the reload after an
                // import.
                HelperMethods.ShowToast("Admin Control Enabled", "Settings have been locked by your administrator", NotificationType.Information);
            }

            AutoCheck = AppSettings.GetRegValueBool("NotifyOnSave");
            SkipIandO = AppSettings.GetRegValueBool("SkipIO");
            SpellCheck = AppSettings.GetRegValueBool("SpellCheck");

            BalloonsMissing = AppSettings.GetRegValueBool("BalloonsMissing");
            BalloonOverrides = AppSettings.GetRegValueBool("BalloonOverrides");

            BomSequence = AppSettings.GetRegValueBool("BomSequence");

            DatumsMissingRef = AppSettings.GetRegValueBool("DatumsMissingRef");
            DatumSequence = AppSettings.GetRegValueBool("DatumSequence");
            DatumsOrphaned = AppSettings.GetRegValueBool("DatumsOrphaned");
            DatumTargetsOrphaned = AppSettings.GetRegValueBool("DatumTargetsOrphaned");
            DatumTargetsDangling = AppSettings.GetRegValueBool("DatumTargetsDangling");

            DanglingDims = AppSettings.GetRegValueBool("DanglingDims");
            DimOverrides = AppSettings.GetRegValueBool("DimOverrides");
            HiddenDims = AppSettings.GetRegValueBool("HiddenDims");

            DuplicateViews = AppSettings.GetRegValueBool("DuplicateViews");
            HiddenViews = AppSettings.GetRegValueBool("HiddenViews");
            // Property names and registry keys differ for some checks. InvalidViewProjections is
            // stored as ViewProjections, and ViewScaleMismatch as ViewsMismatchScale.
            InvalidViewProjections = AppSettings.GetRegValueBool("ViewProjections");
            ViewSequence = AppSettings.GetRegValueBool("ViewSequence");
            // The ViewScaleMismatch setter also enables or disables the flat-pattern checkbox, and
            // clears FlatPatternsOnly when false. FlatPatternsOnly is read afterwards, so its
            // stored value is what ends up shown even when the view scale check is off.
            ViewScaleMismatch = AppSettings.GetRegValueBool("ViewsMismatchScale");
            FlatPatternsOnly = AppSettings.GetRegValueBool("FlatPatternsOnly");

            //tolerances
            EnableToleranceCheck = AppSettings.GetRegValueBool("Tolerance");

            //Criticalities
            SpellCheckCrit = AppSettings.GetCritFromRegistry("SpellCheck");
            // Criticality setters only store and notify, so nothing here writes levels back; only
            // CycleCrit persists them. EnableToleranceCheck, set just before, has no _loadSettings
            // guard, so its stored value is rewritten on every load.
            BalloonOverridesCrit = AppSettings.GetCritFromRegistry("BalloonOverrides");
            BalloonsMissingCrit = AppSettings.GetCritFromRegistry("BalloonsMissing");
            BomSequenceCrit = AppSettings.GetCritFromRegistry("BomSequence");
            DanglingDimsCrit = AppSettings.GetCritFromRegistry("DanglingDims");
            DimOverridesCrit = AppSettings.GetCritFromRegistry("DimOverrides");
            HiddenDimsCrit = AppSettings.GetCritFromRegistry("HiddenDims");
            DatumsMissingRefCrit = AppSettings.GetCritFromRegistry("DatumsMissingRef");
            DatumSequenceCrit = AppSettings.GetCritFromRegistry("DatumSequence");
            DatumsOrphanedCrit = AppSettings.GetCritFromRegistry("DatumsOrphaned");
            DatumTargetsOrphanedCrit = AppSettings.GetCritFromRegistry("DatumTargetsOrphaned");
            DatumTargetsDanglingCrit = AppSettings.GetCritFromRegistry("DatumTargetsDangling");
            DuplicateViewsCrit = AppSettings.GetCritFromRegistry("DuplicateViews");
            HiddenViewsCrit = AppSettings.GetCritFromRegistry("HiddenViews");
            InvalidViewProjectionsCrit = AppSettings.GetCritFromRegistry("ViewProjections");
            ViewSequenceCrit = AppSettings.GetCritFromRegistry("ViewSequence");
            ViewScaleMismatchCrit = AppSettings.GetCritFromRegistry("ViewsMismatchScale");
            TolCheckCrit = AppSettings.GetCritFromRegistry("Tolerance");

            // Clearing the guard re-enables registry writes for user changes.
            _loadSettings = false;
        }

        /// <summary>
        /// Applies the window's pending work before closing. Checked ignored items are removed from
        /// the drawing data first. A requested clear then wipes the data, and the clipboard copy
        /// runs last, so it shows the data after both steps. Tolerances are saved only for a valid
        /// license, yet the add-in always receives the rows on screen.
        /// </summary>
        private void ExecuteCloseWindow(object obj)
        {
            RemoveIgnoredFromDrawingData();

            if (ClearAllData)
            {
                ClearAllDrawingData();
            }

            if (CopyDataToClipboard)
            {
                CopyXmlDataToClipboard();
            }

            if (_validLicense)
            {
                AppSettings.WriteTols(Tolerances);
            }
            
            //update toleance settings in swAddin to match registry
            _swAddin.Tolerances = Tolerances.ToList();
            // The add-in's Tolerances becomes a new List holding the current rows. After the task
            // pane is refreshed, severity levels are reloaded from the registry, where CycleCrit
            // has already written each change.
            _swAddin.UpdateTaskPane(false);
            _swAddin.SeverityLevels = AppSettings.GetAllSeverityLevelSettings();         

            OnRequestClose(this, null);
        }

        public ICommand CloseWindowCommand
        {
            get;
            private set;
        }
        
        public ICommand ImportSettingsCommand { get; set; }
        public ICommand ExportSettingsCommand { get; set; }

        private bool _autoCheck = true;
        /// <summary>
        /// Template for the boolean check toggles that follow. The setter stores the value, writes
        /// it to its registry key as 0 or 1 via Convert.ToInt32 unless _loadSettings is set, then
        /// notifies the view. The field default of true is always overwritten in
        /// LoadSettingsFromRegistry.
        /// </summary>
        public bool AutoCheck
        {
            get
            {
                return _autoCheck;
            }
            set
            {
                _autoCheck = value;

                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("NotifyOnSave", Convert.ToInt32(_autoCheck));
                }
                
                OnPropertyChanged("AutoCheck");
            }
        }

        private bool _skipIandO;
        /// <summary>
        /// Stored under the registry key SkipIO, which differs from the property name.
        /// </summary>
        public bool SkipIandO
        {
            get
            {
                return _skipIandO;
            }
            set
            {
                _skipIandO = value;

                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("SkipIO", Convert.ToInt32(_skipIandO));
                }

                OnPropertyChanged("SkipIandO");
            }
        }

        private bool _spellCheck;
        public bool SpellCheck
        {
            get
            {
                return _spellCheck;
            }
            set
            {
                _spellCheck = value;

                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("SpellCheck", Convert.ToInt32(_spellCheck));
                }

                OnPropertyChanged("SpellCheck");
            }
        }

        private ObservableCollection<string> _languages = new ObservableCollection<string>();
        /// <summary>
        /// Filled once in the constructor from the spelling dictionary files. The setter raises no
        /// change notice, so the collection is meant to be changed in place rather than replaced.
        /// </summary>
        public ObservableCollection<string> Languages
        {
            get
            {
                return _languages;
            }
            set
            {
                _languages = value;
            }
        }
        private string _selectedLanguage;
        /// <summary>
        /// Unlike the boolean toggles, the language is stored as text. It uses the same extra true
        /// argument that the constructor passes when reading it back.
        /// </summary>
        public string SelectedLanguage
        {
            get
            {
                return _selectedLanguage;
            }
            set
            {
                _selectedLanguage = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("Language", _selectedLanguage, true);
                }

                OnPropertyChanged("SelectedLanguage");
            }
        }

        private bool _balloonOverrides;
        public bool BalloonOverrides
        {
            get
            {
                return _balloonOverrides;
            }
            set
            {
                _balloonOverrides = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("BalloonOverrides", Convert.ToInt32(_balloonOverrides));
                }

                OnPropertyChanged("BalloonOverrides");
            }
        }

        private bool _balloonsMissing;
        public bool BalloonsMissing
        {
            get
            {
                return _balloonsMissing;
            }
            set
            {
                _balloonsMissing = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("BalloonsMissing", Convert.ToInt32(_balloonsMissing));
                }

                OnPropertyChanged("BalloonsMissing");
            }
        }

        private bool _bomSequence;
        public bool BomSequence
        {
            get
            {
                return _bomSequence;
            }
            set
            {
                _bomSequence = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("BomSequence", Convert.ToInt32(_bomSequence));
                }

                OnPropertyChanged("BomSequence");
            }
        }

        private bool _datumsMissingRef = true;
        public bool DatumsMissingRef
        {
            get
            {
                return _datumsMissingRef;
            }
            set
            {
                _datumsMissingRef = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DatumsMissingRef", Convert.ToInt32(_datumsMissingRef));
                }

                OnPropertyChanged("DatumsMissingRef");
            }
        }

        private bool _datumTargetsDangling;
        public bool DatumTargetsDangling
        {
            get
            {
                return _datumTargetsDangling;
            }
            set
            {
                _datumTargetsDangling = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DatumTargetsDangling", Convert.ToInt32(_datumTargetsDangling));
                }

                OnPropertyChanged("DatumTargetsDangling");
            }
        }

        private bool _datumSequence = true;
        public bool DatumSequence
        {
            get
            {
                return _datumSequence;
            }
            set
            {
                _datumSequence = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DatumSequence", Convert.ToInt32(_datumSequence));
                }

                OnPropertyChanged("DatumSequence");
            }
        }

        private bool _datumsOrphaned = true;
        public bool DatumsOrphaned
        {
            get
            {
                return _datumsOrphaned;
            }
            set
            {
                _datumsOrphaned = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DatumsOrphaned", Convert.ToInt32(_datumsOrphaned));
                }

                OnPropertyChanged("DatumsOrphaned");
            }
        }

        private bool _datumTargetsOrphaned = true;
        public bool DatumTargetsOrphaned
        {
            get
            {
                return _datumTargetsOrphaned;
            }
            set
            {
                _datumTargetsOrphaned = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DatumTargetsOrphaned", Convert.ToInt32(_datumTargetsOrphaned));
                }

                OnPropertyChanged("DatumTargetsOrphaned");
            }
        }

        private bool _danglingDims;
        public bool DanglingDims
        {
            get
            {
                return _danglingDims;
            }
            set
            {
                _danglingDims = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DanglingDims", Convert.ToInt32(_danglingDims));
                }

                OnPropertyChanged("DanglingDims");
            }
        }

        private bool _dimOverrides;
        public bool DimOverrides
        {
            get
            {
                return _dimOverrides;
            }
            set
            {
                _dimOverrides = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DimOverrides", Convert.ToInt32(_dimOverrides));
                }

                OnPropertyChanged("DimOverrides");
            }
        }

        private bool _hiddenDims;
        public bool HiddenDims
        {
            get
            {
                return _hiddenDims;
            }
            set
            {
                _hiddenDims = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("HiddenDims", Convert.ToInt32(_hiddenDims));
                }

                OnPropertyChanged("HiddenDims");
            }
        }

        private bool _duplicateViews;
        public bool DuplicateViews
        {
            get
            {
                return _duplicateViews;
            }
            set
            {
                _duplicateViews = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("DuplicateViews", Convert.ToInt32(_duplicateViews));
                }

                OnPropertyChanged("DuplicateViews");
            }
        }

        private bool _hiddenViews;
        public bool HiddenViews
        {
            get
            {
                return _hiddenViews;
            }
            set
            {
                _hiddenViews = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("HiddenViews", Convert.ToInt32(_hiddenViews));
                }

                OnPropertyChanged("HiddenViews");
            }
        }

        private bool _invalidViewProjections;
        public bool InvalidViewProjections
        {
            get
            {
                return _invalidViewProjections;
            }
            set
            {
                _invalidViewProjections = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("ViewProjections", Convert.ToInt32(_invalidViewProjections));
                }

                OnPropertyChanged("InvalidViewProjections");
            }
        }

        private bool _viewSequence = true;
        public bool ViewSequence
        {
            get
            {
                return _viewSequence;
            }
            set
            {
                _viewSequence = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("ViewSequence", Convert.ToInt32(_viewSequence));
                }

                OnPropertyChanged("ViewSequence");
            }
        }

        private bool _viewScaleMismatch = true;
        /// <summary>
        /// Besides persisting itself, this setter drives two other properties. It enables the
        /// flat-pattern checkbox exactly when the check is on, and turning the check off also
        /// clears FlatPatternsOnly.
        /// </summary>
        public bool ViewScaleMismatch
        {
            get
            {
                return _viewScaleMismatch;
            }
            set
            {
                _viewScaleMismatch = value;

                //enable flat pattern notification box if the view scale notification is checked
                EnableFlatPatternsOnly = _viewScaleMismatch;

                //uncheck flat pattern notification box if the view scale notification is unchecked
                if (!_viewScaleMismatch)
                {
                    // This goes through the FlatPatternsOnly setter, so outside loading the
                    // cleared flag is written to the registry before this property's own key.
                    FlatPatternsOnly = false;
                }

                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("ViewsMismatchScale", Convert.ToInt32(_viewScaleMismatch));
                }

                OnPropertyChanged("ViewScaleMismatch");
            }
        }

        private bool _enableFlatPatternsOnly;
        /// <summary>
        /// While settings are admin-locked, the stored value is forced to false whatever is
        /// assigned, so the flat-pattern checkbox stays disabled.
        /// </summary>
        public bool EnableFlatPatternsOnly
        {
            get
            {
                return _enableFlatPatternsOnly;
            }
            set
            {
                _enableFlatPatternsOnly = value;

                if (!AdminLockDisabled)
                {
                    _enableFlatPatternsOnly = false;
                }

                OnPropertyChanged("EnableFlatPatternsOnly");
            }
        }

        private bool _flatPatternsOnly = true;
        public bool FlatPatternsOnly
        {
            get
            {
                return _flatPatternsOnly;
            }
            set
            {
                _flatPatternsOnly = value;
                if (!_loadSettings)
                {
                    AppSettings.SetRegValue("FlatPatternsOnly", Convert.ToInt32(_flatPatternsOnly));
                }

                OnPropertyChanged("FlatPatternsOnly");
            }
        }

        private bool _validLicense;
        /// <summary>
        /// Mirrors _validLicense for binding but raises no change notice; internal updates write
        /// the field directly.
        /// </summary>
        public bool ValidLicense
        {
            get
            {
                return _validLicense;
            }
            set
            {
                _validLicense = value;
            }
        }

        public ICommand CycleSpellCheckCritCommand { get; set; }
        public ICommand CycleBalloonOverridesCritCommand { get; set; }
        public ICommand CycleBalloonsMissingCritCommand { get; set; }
        public ICommand CycleBomSequenceCritCommand { get; set; }
        public ICommand CycleDanglingDimsCritCommand { get; set; }
        public ICommand CycleDimOverridesCritCommand { get; set; }
        public ICommand CycleHiddenDimsCritCommand { get; set; }
        public ICommand CycleDatumsMissingRefCritCommand { get; set; }
        public ICommand CycleDatumSequenceCritCommand { get; set; }
        public ICommand CycleDatumsOrphanedCritCommand { get; set; }
        public ICommand CycleDatumTargetsOrphanedCritCommand { get; set; }
        public ICommand CycleDatumTargetsDanglingCritCommand { get; set; }
        public ICommand CycleDuplicateViewsCritCommand { get; set; }
        public ICommand CycleHiddenViewsCritCommand { get; set; }
        public ICommand CycleInvalidViewProjectionsCritCommand { get; set; }
        public ICommand CycleViewSequenceCritCommand { get; set; }
        public ICommand CycleViewScaleMismatchCritCommand { get; set; }
        public ICommand CycleTolCheckCritCommand { get; set; }

        /// <summary>
        /// Advances a criticality to the next enum value, wrapping around, and stores its position.
        /// Enum.GetValues returns the members sorted by underlying value, so with three members the
        /// position goes 0, 1, 2, then back to 0. A field holding a value outside the enum gives
        /// IndexOf -1, so it moves to position 0. The position, not the enum value, is written
        /// under the setting name plus _LVL, such as SpellCheck_LVL, with no admin-lock or
        /// _loadSettings check.
        /// </summary>
        private void CycleCrit(ref CriticalityLevel_e field, string propertyName, string appSetting)
        {
            var values = (CriticalityLevel_e[])Enum.GetValues(typeof(CriticalityLevel_e));
            int index = Array.IndexOf(values, field);
            index = (index + 1) % values.Length;
            // Assigning through the ref updates the backing field directly and bypasses the
            // property setter, which is why the change notice is raised by hand below.
            field = values[index];

            // Persist
            AppSettings.SetRegValue(appSetting + "_LVL", index);

            // Notify binding
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// True means settings are editable; LoadSettingsFromRegistry sets it from SetConfig. It
        /// raises no change notice, so reassigning it later is not pushed to the view.
        /// </summary>
        private bool _adminLockDisabled = true;
        public bool AdminLockDisabled
        {
            get
            {
                return _adminLockDisabled;
            }
            set
            {
                _adminLockDisabled = value;
            }
        }

        /// <summary>
        /// Each criticality starts at Medium and is replaced from the registry at load. The setter
        /// only stores and notifies, so assigning one does not persist it.
        /// </summary>
        private CriticalityLevel_e _spellCheckCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e SpellCheckCrit
        {
            get
            {
                return _spellCheckCrit;
            }
            set
            {
                _spellCheckCrit = value;
                OnPropertyChanged(nameof(SpellCheckCrit));
            }
        }
        private CriticalityLevel_e _balloonOverridesCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e BalloonOverridesCrit
        {
            get
            {
                return _balloonOverridesCrit;
            }
            set
            {
                _balloonOverridesCrit = value;
                OnPropertyChanged(nameof(BalloonOverridesCrit));
            }
        }
        private CriticalityLevel_e _balloonsMissingCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e BalloonsMissingCrit
        {
            get
            {
                return _balloonsMissingCrit;
            }
            set
            {
                _balloonsMissingCrit = value;
                OnPropertyChanged(nameof(BalloonsMissingCrit));
            }
        }
        private CriticalityLevel_e _bomSequenceCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e BomSequenceCrit
        {
            get
            {
                return _bomSequenceCrit;
            }
            set
            {
                _bomSequenceCrit = value;
                OnPropertyChanged(nameof(BomSequenceCrit));
            }
        }
        private CriticalityLevel_e _danglingDimsCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DanglingDimsCrit
        {
            get
            {
                return _danglingDimsCrit;
            }
            set
            {
                _danglingDimsCrit = value;
                OnPropertyChanged(nameof(DanglingDimsCrit));
            }
        }
        private CriticalityLevel_e _dimOverridesCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DimOverridesCrit
        {
            get
            {
                return _dimOverridesCrit;
            }
            set
            {
                _dimOverridesCrit = value;
                OnPropertyChanged(nameof(DimOverridesCrit));
            }
        }
        private CriticalityLevel_e _hiddenDimsCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e HiddenDimsCrit
        {
            get
            {
                return _hiddenDimsCrit;
            }
            set
            {
                _hiddenDimsCrit = value;
                OnPropertyChanged(nameof(HiddenDimsCrit));
            }
        }
        private CriticalityLevel_e _datumsMissingRefCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DatumsMissingRefCrit
        {
            get
            {
                return _datumsMissingRefCrit;
            }
            set
            {
                _datumsMissingRefCrit = value;
                OnPropertyChanged(nameof(DatumsMissingRefCrit));
            }
        }
        private CriticalityLevel_e _datumSequenceCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DatumSequenceCrit
        {
            get
            {
                return _datumSequenceCrit;
            }
            set
            {
                _datumSequenceCrit = value;
                OnPropertyChanged(nameof(DatumSequenceCrit));
            }
        }
        private CriticalityLevel_e _datumsOrphanedCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DatumsOrphanedCrit
        {
            get
            {
                return _datumsOrphanedCrit;
            }
            set
            {
                _datumsOrphanedCrit = value;
                OnPropertyChanged(nameof(DatumsOrphanedCrit));
            }
        }
        private CriticalityLevel_e _datumTargetsOrphanedCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DatumTargetsOrphanedCrit
        {
            get
            {
                return _datumTargetsOrphanedCrit;
            }
            set
            {
                _datumTargetsOrphanedCrit = value;
                OnPropertyChanged(nameof(DatumTargetsOrphanedCrit));
            }
        }
        private CriticalityLevel_e _datumTargetsDanglingCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DatumTargetsDanglingCrit
        {
            get
            {
                return _datumTargetsDanglingCrit;
            }
            set
            {
                _datumTargetsDanglingCrit = value;
                OnPropertyChanged(nameof(DatumTargetsDanglingCrit));
            }
        }
        private CriticalityLevel_e _duplicateViewsCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e DuplicateViewsCrit
        {
            get
            {
                return _duplicateViewsCrit;
            }
            set
            {
                _duplicateViewsCrit = value;
                OnPropertyChanged(nameof(DuplicateViewsCrit));
            }
        }
        private CriticalityLevel_e _hiddenViewsCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e HiddenViewsCrit
        {
            get
            {
                return _hiddenViewsCrit;
            }
            set
            {
                _hiddenViewsCrit = value;
                OnPropertyChanged(nameof(HiddenViewsCrit));
            }
        }
        private CriticalityLevel_e _invalidViewProjectionsCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e InvalidViewProjectionsCrit
        {
            get
            {
                return _invalidViewProjectionsCrit;
            }
            set
            {
                _invalidViewProjectionsCrit = value;
                OnPropertyChanged(nameof(InvalidViewProjectionsCrit));
            }
        }
        private CriticalityLevel_e _viewSequenceCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e ViewSequenceCrit
        {
            get
            {
                return _viewSequenceCrit;
            }
            set
            {
                _viewSequenceCrit = value;
                OnPropertyChanged(nameof(ViewSequenceCrit));
            }
        }
        private CriticalityLevel_e _viewScaleMismatchCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e ViewScaleMismatchCrit
        {
            get
            {
                return _viewScaleMismatchCrit;
            }
            set
            {
                _viewScaleMismatchCrit = value;
                OnPropertyChanged(nameof(ViewScaleMismatchCrit));
            }
        }

        private CriticalityLevel_e _tolCheckCrit = CriticalityLevel_e.Medium;
        public CriticalityLevel_e TolCheckCrit
        {
            get
            {
                return _tolCheckCrit;
            }
            set
            {
                _tolCheckCrit = value;
                OnPropertyChanged(nameof(TolCheckCrit));
            }
        }

        /// <summary>
        /// Edited in place by the add, remove and reset commands, so bindings keep tracking the
        /// same instance. This class replaces it only when ExecuteAddRow finds it null.
        /// </summary>
        private ObservableCollection<ToleranceModel> _tolerances = new ObservableCollection<ToleranceModel>();
        
        public ICommand AddRowCommand { get; set; }

        public ICommand RemoveRowCommand { get; set; }

        public ICommand ResetTolCommand { get; set; }

        private bool _tolTabActive;
        /// <summary>
        /// The read-only notice appears each time the tolerance tab becomes active without a valid
        /// license.
        /// </summary>
        public bool TolTabActive
        {
            get
            {
                return _tolTabActive;
            }
            set
            {
                _tolTabActive = value;

                if (_tolTabActive && !_validLicense)
                {
                    HelperMethods.ShowToast("Read-only Tolerances", "Standard tolerance notifications are based on ISO 2768-1. To modify tolerance limits, upgrade to Dim IQ Premium", NotificationType.Information, null, null, 6, true);
                }

                OnPropertyChanged("TolTabActive");
            }
        }

        private bool _enableToleranceCheck;
        /// <summary>
        /// Unlike the other toggles, this setter has no _loadSettings check, so it writes to the
        /// registry even while settings are being loaded.
        /// </summary>
        public bool EnableToleranceCheck
        {
            get
            {
                return _enableToleranceCheck;
            }
            set
            {
                _enableToleranceCheck = value;
                AppSettings.SetRegValue("Tolerance", Convert.ToInt32(_enableToleranceCheck));

                OnPropertyChanged("EnableToleranceCheck");
            }
        }

        public ObservableCollection<ToleranceModel> Tolerances
        {
            get
            {
                return _tolerances;
            }
            set
            {
                _tolerances = value;
            }
        }

        private int _selectedRowIndex;
        /// <summary>
        /// A value of -1 means no row is selected, and ConfirmRemoveItem does nothing in that case.
        /// </summary>
        public int SelectedRowIndex
        {
            get
            {
                return _selectedRowIndex;
            }
            set
            {
                _selectedRowIndex = value;
                OnPropertyChanged("SelectedRowIndex");
            }
        }

        /// <summary>
        /// Each entry's Checked flag marks an ignored issue to be removed from the drawing data
        /// when the window closes. Unchecked entries stay ignored.
        /// </summary>
        private ObservableCollection<IgnoredIssueModel> _ignoreItems = new ObservableCollection<IgnoredIssueModel>();
        public ObservableCollection<IgnoredIssueModel> IgnoreItems
        {
            get
            {
                return _ignoreItems;
            }
            set
            {
                _ignoreItems = value;
            }
        }

        private Visibility _debugOptionVisibility = Visibility.Collapsed;
        public Visibility DebugOptionVisibility
        {
            get
            {
                return _debugOptionVisibility;
            }
            set
            {
                _debugOptionVisibility = value;
            }
        }

        private bool _clearAllData;
        /// <summary>
        /// Read only when the window closes. When true, the drawing's stored data is replaced with
        /// an empty data set after the ignored items are processed.
        /// </summary>
        public bool ClearAllData
        {
            get
            {
                return _clearAllData;
            }
            set
            {
                _clearAllData = value;
            }
        }

        private bool _copyDataToClipboard;
        /// <summary>
        /// Read only when the window closes. When true, the drawing data, as left by the earlier
        /// close steps, is serialized to the clipboard.
        /// </summary>
        public bool CopyDataToClipboard
        {
            get
            {
                return _copyDataToClipboard;
            }
            set
            {
                _copyDataToClipboard = value;
            }
        }

        public ICommand CreateOrderCommand { get; set; }
        public ICommand ReloadWebViewCommand { get; set; }
        public string ExpiryDate 
        {
            get {
                return _expiryDate;
            }
            set {
                _expiryDate = value;
            }
        }

        private string _expiryDate;
        private int _activeTabIndex;

        /// <summary>
        /// Index of the selected tab; index 2 is the premium tab, as the constructor's check shows.
        /// </summary>
        public int ActiveTabIndex
        {
            
            get {
                return _activeTabIndex;
            }
            set {
                _activeTabIndex = value;
                OnPropertyChanged("ActiveTabIndex");
            }
        }

        private bool _premiumTabSelected;
        /// <summary>
        /// Each time this is set to true, a cloud settings fetch starts on a pool thread.
        /// ContinueWith runs UpdateCloudProps whether the fetch succeeds or fails. So the loading
        /// icon is cleared either way, and the price falls back to whatever AppSettingsFromCloud
        /// then holds. The property changes it raises come from that background thread.
        /// </summary>
        public bool PremiumTabSelected
        {
            get
            {
                return _premiumTabSelected;
            }
            set
            {
                _premiumTabSelected = value;

                if (_premiumTabSelected)
                {
                    Task.Run(() => CloudAppSettings.RetrieveAppSettings(_swAddin)
                    .ContinueWith(task => UpdateCloudProps()));
                }

                OnPropertyChanged("PremiumTabSelected");
            }
        }

        private bool _premiumValidSelected;

        public bool PremiumValidSelected
        {
            get
            {
                return _premiumValidSelected;
            }
            set
            {
                _premiumValidSelected = value;
            }
        }

        private Visibility _premiumPurchaseVisible = Visibility.Collapsed;
        /// <summary>
        /// CheckLicenseAndUpdateLicenseTab sets the purchase panel and the valid-license panel as
        /// opposites. Both start collapsed until it runs in the constructor.
        /// </summary>
        public Visibility PremiumPurchaseVisible
        {
            get
            {
                return _premiumPurchaseVisible;
            }
            set
            {
                _premiumPurchaseVisible = value;
                OnPropertyChanged("PremiumPurchaseVisible");
            }
        }

        private Visibility _premiumValidVisible = Visibility.Collapsed;
        public Visibility PremiumValidVisible
        {
            get
            {
                return _premiumValidVisible;
            }
            set
            {
                _premiumValidVisible = value;
                OnPropertyChanged("PremiumValidVisible");
            }
        }

        private bool _purchaseDetailsExpanded = true;
        public bool PurchaseDetailsExpanded
        {
            get
            {
                return _purchaseDetailsExpanded;
            }
            set
            {
                _purchaseDetailsExpanded = value;
                OnPropertyChanged("PurchaseDetailsExpanded");
            }
        }

        /// <summary>
        /// Starts true, so a loading icon shows until UpdateCloudProps has the cloud price.
        /// </summary>
        private bool _displayLoadingPriceIcon = true;
        public bool DisplayLoadingPriceIcon
        {
            get
            {
                return _displayLoadingPriceIcon;
            }
            set
            {
                _displayLoadingPriceIcon = value;
                OnPropertyChanged("DisplayLoadingPriceIcon");
            }
        }

        /// <summary>
        /// Set true while an order is being created, and cleared by DisableOrderControls once the
        /// checkout page finishes loading.
        /// </summary>
        private bool _displayLoadingCheckoutIcon;
        public bool DisplayLoadingCheckoutIcon
        {
            get
            {
                return _displayLoadingCheckoutIcon;
            }
            set
            {
                _displayLoadingCheckoutIcon = value;
                OnPropertyChanged("DisplayLoadingCheckoutIcon");
            }
        }

        private bool _isOpen = true;
        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }
            set
            {
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }
        private double? _annualCost;
        /// <summary>
        /// Having a price enables the order button, but a later null price does not disable it
        /// again. The constructor writes the field directly, so only UpdateCloudProps enables the
        /// button through here.
        /// </summary>
        public double? AnnualCost
        {
            get
            {
                return _annualCost;
            }
            set
            {
                _annualCost = value;

                if (_annualCost.HasValue)
                {
                    OrderButtonEnabled = true;
                }

                OnPropertyChanged("AnnualCost");
            }
        }

        private int _quantity = 1;
        /// <summary>
        /// Each change recalculates the total through CalculateTotalCost.
        /// </summary>
        public int Quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                _quantity = value;
                CalculateTotalCost();
                OnPropertyChanged("Quantity");
            }
        }
        private bool _quantityBoxEnabled = true;
        public bool QuantityBoxEnabled
        {
            get
            {
                return _quantityBoxEnabled;
            }
            set
            {
                _quantityBoxEnabled = value;
                OnPropertyChanged("QuantityBoxEnabled");
            }
        }

        private bool _discountCodeEnabled = true;
        public bool DiscountCodeEnabled
        {
            get
            {
                return _discountCodeEnabled;
            }
            set
            {
                _discountCodeEnabled = value;
                OnPropertyChanged("DiscountCodeEnabled");
            }
        }

        /// <summary>
        /// Hidden rather than collapsed by default, so the indicator keeps its layout space. It is
        /// reset to Hidden on every recalculation until a code matches.
        /// </summary>
        private Visibility _showValidCode = Visibility.Hidden;
        public Visibility ShowValidCode
        {
            get
            {
                return _showValidCode;
            }
            set
            {
                _showValidCode = value;
                OnPropertyChanged("ShowValidCode");
            }
        }

        private string _discountCode;
        /// <summary>
        /// Every assignment recalculates the total and rechecks the code against the current list.
        /// </summary>
        public string DiscountCode
        {
            get
            {
                return _discountCode;
            }
            set
            {
                _discountCode = value;
                CalculateTotalCost();
                OnPropertyChanged("DiscountCode");
            }
        }

        private string _discountText;
        public string DiscountText
        {
            get
            {
                return _discountText;
            }
            set
            {
                _discountText = value;
                OnPropertyChanged("DiscountText");
            }
        }

        /// <summary>
        /// Resets the discount display first. When a price exists and Quantity is positive, it
        /// looks up the code and sets TotalCost to price times quantity, minus the percentage. With
        /// a price of 120, quantity 3 and a code worth 25, the total is 360 minus 90, giving 270.
        /// With no matching code the discount stays 0 and the full 360 is used. When the price is
        /// null or Quantity is zero or less, TotalCost is left as it was.
        /// </summary>
        private void CalculateTotalCost()
        {
            ShowValidCode = Visibility.Hidden;
            DiscountText = "";

            if (AnnualCost != null && Quantity > 0)
            {
                int discount = 0;

                if (DiscountCode != null)
                {
                    // Both sides are lowercased, so SAVE10 and save10 match the same entry. If two
                    // keys differ only in case, the first in dictionary order wins.
                    var foundDiscount = _discountCodes
                            .FirstOrDefault(x => x.Key.ToLower() == DiscountCode.ToLower());

                    // When nothing matches, FirstOrDefault returns a default pair whose Key is
                    // null, which is how a miss is detected.
                    if (foundDiscount.Key != null)
                    {
                        discount = foundDiscount.Value;
                        DiscountText = string.Format("{0}% discount applied", discount);
                        ShowValidCode = Visibility.Visible;
                    }
                }

                try
                {
                    TotalCost = AnnualCost * Quantity;
                    TotalCost = TotalCost - (TotalCost * discount / 100);
                }
                catch (Exception)
                {
                }
            }
        }

        private double? _totalCost;
        public double? TotalCost
        {
            get
            {
                return _totalCost;
            }
            set
            {
                _totalCost = value;
                OnPropertyChanged("TotalCost");
            }
        }

        private bool _orderButtonEnabled;
        public bool OrderButtonEnabled
        {
            get
            {
                return _orderButtonEnabled;
            }
            set
            {
                _orderButtonEnabled = value;
                OnPropertyChanged("OrderButtonEnabled");
            }
        }

        /// <summary>
        /// Supplied by the view. ExecuteCreateOrder passes it to InitializeWebViewCommand, which
        /// creates a new WebView2 only if this is null.
        /// </summary>
        public WebView2 PaymentWebView { get; set; }

        private Visibility _webViewVisibility;
        public Visibility WebViewVisibility
        {
            get
            {
                return _webViewVisibility;
            }
            set
            {
                _webViewVisibility = value;
                OnPropertyChanged("WebViewVisibility");
            }
        }

        /// <summary>
        /// Shown by UpdatePaymentResult after a successful payment; nothing in this class hides it
        /// again.
        /// </summary>
        private Visibility _paymentSuccessVisibiliy = Visibility.Hidden;
        public Visibility PaymentSuccessVisibiliy
        {
            get
            {
                return _paymentSuccessVisibiliy;
            }
            set
            {
                _paymentSuccessVisibiliy = value;
                OnPropertyChanged("PaymentSuccessVisibiliy");
            }
        }

        private Visibility _paymentFailedVisibiliy = Visibility.Hidden;
        public Visibility PaymentFailedVisibiliy
        {
            get
            {
                return _paymentFailedVisibiliy;
            }
            set
            {
                _paymentFailedVisibiliy = value;
                OnPropertyChanged("PaymentFailedVisibiliy");
            }
        }

        /// <summary>
        /// Set by HandlePayPalCaptureResponse. It is cleared at the start of each call and filled
        /// with a user-facing reason whenever that method returns false.
        /// </summary>
        private string _paymentFailedDetails;
        public string PaymentFailedDetails
        {
            get
            {
                return _paymentFailedDetails;
            }
            set
            {
                _paymentFailedDetails = value;
                OnPropertyChanged("PaymentFailedDetails");
            }
        }

        /// <summary>
        /// These are get-only, so they can be assigned only in the constructor.
        /// </summary>
        public ICommand ActivateLicenseCommand { get; }
        public ICommand DeactivateLicenseCommand { get; }

        public ICommand ShowLicenseTabCommand { get; set; }

        /// <summary>
        /// Stays hidden until ExecuteShowLicenseTab makes it visible and selects it.
        /// </summary>
        private Visibility _licenseTabVisible = Visibility.Hidden;
        public Visibility LicenseTabVisible
        {
            get
            {
                return _licenseTabVisible;
            }
            set
            {
                _licenseTabVisible = value;
                OnPropertyChanged("LicenseTabVisible");
            }
        }

        private bool _licenseTabSelected = false;
        public bool LicenseTabSelected
        {
            get
            {
                return _licenseTabSelected;
            }
            set
            {
                _licenseTabSelected = value;
                OnPropertyChanged("LicenseTabSelected");
            }
        }

        private string _licenseKey;
        /// <summary>
        /// Every non-empty assignment, from the constructor or the view, is stored at once through
        /// SetLicenseKey under the app name. Assigning null or empty text stores nothing, so the
        /// previously stored key stays in place.
        /// </summary>
        public string LicenseKey
        {
            get
            {
                return _licenseKey;
            }
            set
            {
                _licenseKey = value;
                if (_licenseKey != null && _licenseKey != "")
                {
                    DimIqLicenseManager.SetLicenseKey(_appName, _licenseKey, false);
                }

                OnPropertyChanged("LicenseKey");
            }
        }

        private string _licenseMessage;
        public string LicenseMessage
        {
            get
            {
                return _licenseMessage;
            }
            set
            {
                _licenseMessage = value;
                OnPropertyChanged("LicenseMessage");
            }
        }

        #region LicenseMethods

        /// <summary>
        /// Reveals and selects the license tab, which starts hidden.
        /// </summary>
        private void ExecuteShowLicenseTab(object obj)
        {
            LicenseTabVisible = Visibility.Visible;
            LicenseTabSelected = true;
        }

        /// <summary>
        /// Activates the key currently in LicenseKey, then revalidates it so the panels, icons and
        /// message show the new state.
        /// </summary>
        private void ExecuteActivateLicense(object obj)
        {
            DimIqLicenseManager.ActivateLicense(LicenseKey);
            CheckLicenseAndUpdateLicenseTab();
        }

        /// <summary>
        /// Deactivates the key in LicenseKey and revalidates. That switches the panels back to the
        /// purchase view if no active purchase or trial remains.
        /// </summary>
        private void ExecuteDeactivateLicense(object obj)
        {
            DimIqLicenseManager.DeactivateLicense(LicenseKey);
            CheckLicenseAndUpdateLicenseTab();
        }

        #endregion

        #region SettingsImportExport

        /// <summary>
        /// Errors from ImportSettings are shown as a toast and leave result false, so no reload
        /// follows. On success, LoadSettingsFromRegistry reloads the registry-backed toggles and
        /// levels under its guard. The tolerance rows and the language are not re-read here.
        /// </summary>
        public void ExecuteImportSettings(object obj)
        {
            bool result = false;
            try
            {
                result = AppSettings.ImportSettings();
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
            }

            if (result)
            {
                HelperMethods.ShowToast("Imported Dim IQ Settings", "Settings were successfully loaded from the selected file");
                LoadSettingsFromRegistry();
            }
        }

        /// <summary>
        /// Exceptions become a toast and leave result empty. ExportSettings is given _validLicense
        /// and returns the path written; a null or empty result produces no message.
        /// </summary>
        public void ExecuteExportSettings(object obj)
        {
            string result = "";
            try
            {
                result = AppSettings.ExportSettings(_validLicense);
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
            }

            if (result != "" && result != null)
            {
                HelperMethods.ShowToast("Exported Dim IQ Settings", "Settings were successfully exported to " + result);
            }
        }

        #endregion

        #region ToleranceMethods

        /// <summary>
        /// Reads the stored rows, passing _validLicense and false where ExecuteResetTols passes
        /// true. It copies them into the existing collection instead of replacing it, because the
        /// Tolerances setter raises no change notice.
        /// </summary>
        public void LoadTolerances()
        {
            var tolerances = AppSettings.ReadTols(_validLicense, false);

            Tolerances.Clear();
            foreach (var t in tolerances)
            {
                Tolerances.Add(t);
            }
        }

        /// <summary>
        /// Appends a tolerance row, and the first two rows are copies of the first two defaults.
        /// After that, the new row's MinSize is the last MaxSize and its MaxSize adds the last gap,
        /// so rows ending at 6 and 30 give 30 to 54. Each property from
        /// ToleranceModel.GetProperties then gets the last value plus the last step, so 0.1
        /// followed by 0.2 gives 0.3.
        /// </summary>
        public void ExecuteAddRow(object obj)
        {
            if (Tolerances == null)
            {
                Tolerances = new ObservableCollection<ToleranceModel>();
            }

            // At least two defaults must exist for the first two branches below to index them.
            var defaults = ToleranceModel.InitializeDefaultTolerances().ToArray();

            // Count == 0, Add the first default tolerance            
            if (Tolerances.Count == 0)
            {
                Tolerances.Add(Clone(defaults[0])); // Using the first default tolerance
                return;
            }

            if (Tolerances.Count == 1)
            {
                Tolerances.Add(Clone(defaults[1])); // Using the second default tolerance
                return;
            }

            // Get 2nd last and 1st last tolerance models to extrapolate value
            var secondLastModel = Tolerances[Tolerances.Count - 2];
            var lastModel = Tolerances[Tolerances.Count - 1];

            // Create a new ToleranceModel for the new row
            var newModel = new ToleranceModel();
            var diff = lastModel.MaxSize - secondLastModel.MaxSize;
            newModel.MinSize = lastModel.MaxSize;
            newModel.MaxSize = lastModel.MaxSize + diff;

            foreach (var property in ToleranceModel.GetProperties())
            {
                // Each property returned by GetProperties must hold a double, or these casts throw
                // InvalidCastException.
                var secondLastRowValue = (double)property.GetValue(secondLastModel);
                var lastRowValue = (double)property.GetValue(lastModel);

                //Extrapolate the new row value
                var inferredValue = lastRowValue + (lastRowValue - secondLastRowValue);

                property.SetValue(newModel, inferredValue);
            }

            Tolerances.Add(newModel);
        }

        /// <summary>
        /// Copies every public instance property that can be both read and written, so the added
        /// row is a separate object from the default it came from. Property values are assigned as
        /// they are, not deep-cloned.
        /// </summary>
        private static ToleranceModel Clone(ToleranceModel source)
        {
            var clone = new ToleranceModel();
            foreach (var p in typeof(ToleranceModel).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.CanRead && p.CanWrite)
                {
                    p.SetValue(clone, p.GetValue(source));
                }
            }
            return clone;
        }

        /// <summary>
        /// The index is captured before the confirmation dialog opens, and RemoveItem later uses
        /// this captured value.
        /// </summary>
        public void ExecuteRemoveRow(object obj)
        {
            _removeIndex = SelectedRowIndex;
            ConfirmRemoveItem(obj);
        }

        /// <summary>
        /// obj is expected to be the owning Window; anything else gives the dialog a null owner.
        /// Only a dialog result of true removes the row, while false or null leaves the table
        /// unchanged.
        /// </summary>
        public void ConfirmRemoveItem(object obj)
        {
            if (SelectedRowIndex > -1)
            {
                var window = obj as Window;
                var confirmWindow = new ConfirmationView("Remove selected row?", "", window);
                var result = confirmWindow.ShowDialog();

                if (result == true)
                {
                    RemoveItem();
                }
            }
        }

        /// <summary>
        /// After confirmation, reloads rows from storage with true as the second ReadTols argument
        /// and replaces the table contents. Nothing is written here; for a licensed user, the close
        /// command later saves whatever the table then holds.
        /// </summary>
        public void ExecuteResetTols(object obj)
        {
            var window = obj as Window;
            var confirmWindow = new ConfirmationView("Reset stored tolerances?", "This action cannot be undone", window);
            var result = confirmWindow.ShowDialog();

            if (result == true)
            {
                var tolerances = AppSettings.ReadTols(_validLicense, true);

                Tolerances.Clear();
                foreach (var t in tolerances)
                {
                    Tolerances.Add(t);
                }
            }
        }

        /// <summary>
        /// Removes the captured row if one is pending and clears the pending index. It then
        /// re-chains the minimum sizes so the row after the gap starts where the previous row ends.
        /// </summary>
        private void RemoveItem()
        {
            if (_removeIndex > -1)
            {
                Tolerances.RemoveAt(_removeIndex);
            }
            _removeIndex = -1;

            UpdateFromValues();
        }

        /// <summary>
        /// Makes the rows contiguous: the first row's MinSize becomes 0, and every later row's
        /// MinSize becomes the MaxSize of the row before it. Rows 0-6, 6-30 and 30-120 with the
        /// middle one removed become 0-6 and 6-120. The rowNum test fails only for the first row,
        /// which has no predecessor. MaxSize values are never changed, and an empty table returns
        /// at once.
        /// </summary>
        public void UpdateFromValues() // Min values
        {
            double newMin = 0;  // Start with 0 for the first row
            int previousIndex = 0;  // To track the previous row index

            if (Tolerances.Count == 0)
            {
                return;
            }

            Tolerances[0].MinSize = 0;

            int rowNum = 0;
            foreach (var row in Tolerances)
            {
                if (rowNum == (previousIndex + 1))
                {
                    row.MinSize = newMin;
                }

                newMin = row.MaxSize;
                previousIndex = rowNum;
                rowNum++;
            }
        }

        #endregion

        #region PopulateIgnoredItems

        /// <summary>
        /// Builds the ignored-issue list shown in the window from the drawing's stored data. This
        /// read passes the add-in's own _xmlDrawingData by ref, while the removal, clear and
        /// clipboard methods use this view model's field. A null list of ignored items yields an
        /// empty window list.
        /// </summary>
        private void PopulateIgnoredItems()
        {
            var xmlData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _swAddin._xmlDrawingData);
            var ignoredItems = xmlData.IgoredItemDetails;

            foreach (var item in ignoredItems?.ToList() ?? Enumerable.Empty<IgoredItemDetails>())
            {
                var ignoredItem = new IgnoredIssueModel {
                    IssueId = item.IssueId,
                    IssueText = item.Item,
                    ViewName = item.ViewName,
                    SheetName = item.SheetName,
                    IssueType = item.IssueType,
                    IssueTitle = item.IssueTitle
                };
                IgnoreItems.Add(ignoredItem);
            }
        }

        /// <summary>
        /// Removes every checked ignored issue from the drawing's stored data and writes the result
        /// back. It waits for the add-in to finish any sheet-data read, then holds ReadingSheetData
        /// itself until the finally block. With stored ids 1, 2 and 3 and only 2 checked, ids 1 and
        /// 3 are written back. Errors are shown as a toast, and the flag is always released.
        /// </summary>
        private void RemoveIgnoredFromDrawingData()
        {
            if (_swDwg == null)
            {
                return;
            }

            // Pumps pending window messages at least once, and keeps doing so while another reader
            // holds ReadingSheetData, so the UI keeps responding during the wait.
            do
            {
                System.Windows.Forms.Application.DoEvents();
            }
            while (_swAddin.ReadingSheetData);

            _swAddin.ReadingSheetData = true;
            try
            {
                var drawingData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _xmlDrawingData);
                // A drawing with no ignored items yet gets an empty array, so the list conversion
                // below has something to work on.
                if (drawingData.IgoredItemDetails == null)
                {
                    drawingData.IgoredItemDetails = new IgoredItemDetails[0];
                }
                var xmlDataList = drawingData.IgoredItemDetails.ToList();

                // Find item in xmlDataList that matches item in IgnoreItems and has checked = true
                foreach (IgnoredIssueModel ignoreItem in IgnoreItems)
                {
                    if (ignoreItem.Checked)
                    {
                        // Only the first stored entry with the matching IssueId is removed. When
                        // nothing matches, item is null and List.Remove simply returns false.
                        var item = xmlDataList.FirstOrDefault(x => x.IssueId == ignoreItem.IssueId);
                        try
                        {
                            xmlDataList.Remove(item);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // assign the modified list back to the drawing data
                drawingData.IgoredItemDetails = xmlDataList.ToArray();

                // write it to the doc
                string writeString = XmlData.SerializeXMLDrawingData(drawingData);
                // The whole drawing data, with the shortened ignored list, is serialized and
                // written back to the document.
                ThirdPartyStorage.WriteDataToDictionary(_swDwg, writeString, ref _xmlDrawingData);
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
            }
            finally
            {
                // reset the flag
                _swAddin.ReadingSheetData = false;
            }
        }

        #endregion
        #region DrawingDataCheckBoxes

        /// <summary>
        /// Replaces the drawing's stored data with a newly constructed, empty DrawingData. It waits
        /// until the add-in is neither reading sheet data nor checking sheet order, then holds
        /// ReadingSheetData during the write. A null drawing means nothing happens.
        /// </summary>
        private void ClearAllDrawingData()
        {
            if (_swDwg == null)
            {
                return;
            }

            do
            {
                System.Windows.Forms.Application.DoEvents();
            }
            while (_swAddin.ReadingSheetData || _swAddin.CheckingSheetOrder);

            _swAddin.ReadingSheetData = true;
            try
            {
                string writeString = XmlData.SerializeXMLDrawingData(new DrawingData());
                ThirdPartyStorage.WriteDataToDictionary(_swDwg, writeString, ref _xmlDrawingData);
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
            }
            finally
            {
                // reset the flag
                _swAddin.ReadingSheetData = false;
            }
        }

        /// <summary>
        /// Serializes the drawing data as it currently stands and puts the XML text on the
        /// clipboard.
        /// </summary>
        private void CopyXmlDataToClipboard()
        {
            var xmlData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _xmlDrawingData);
            var xmlDataString = XmlData.SerializeXMLDrawingData(xmlData);

            Clipboard.SetText(xmlDataString);
        }

        #endregion

        #region PurchaseKeyMethods

        /// <summary>
        /// Called after each cloud fetch attempt. AnnualCost goes through its property, so a price
        /// enables the order button. The codes are replaced before CalculateTotalCost, so a code
        /// entered earlier is rechecked against the fresh list.
        /// </summary>
        private void UpdateCloudProps()
        {
            AnnualCost = _swAddin.AppSettingsFromCloud.annualCost;
            _discountCodes = _swAddin.AppSettingsFromCloud.discountCodes;
            DisplayLoadingPriceIcon = false;
            CalculateTotalCost();
        }

        /// <summary>
        /// Creates the order, stores its id, then opens the checkout. The id has to be in _orderId
        /// before InitializeWebViewCommand runs, since the page receives it after navigation. The
        /// loading icon set first is cleared by DisableOrderControls once the page has loaded.
        /// </summary>
        private async void ExecuteCreateOrder(object obj)
        {
            DisplayLoadingCheckoutIcon = true;
            var (orderId, approveUrl) = await CreateOrderAsync();
            _orderId = orderId;

            // InitializeWebViewCommand builds a new command object each time it is read, so the
            // command itself keeps no state between checkouts.
            InitializeWebViewCommand?.Execute(PaymentWebView);
        }

        /// <summary>
        /// Posts a JSON body with the product name and the total rounded to two decimals, so
        /// 269.996 becomes 270.0. It returns the reply's id and approve_url fields, and a missing
        /// field yields null. TotalCost must have a value, or .Value throws before any request is
        /// made. A non-success status makes EnsureSuccessStatusCode throw HttpRequestException,
        /// which is rethrown to the caller.
        /// </summary>
        public async Task<(string orderId, string approveUrl)> CreateOrderAsync()
        {
            double amount = (double)_totalCost.Value;
            amount = Math.Round(amount, 2);

            //create API body            
            var orderPayload = new JObject
            {
                ["product"] = _appName,
                ["price"] = amount
            };

            try
            {
                StringContent content = new StringContent(orderPayload.ToString(), Encoding.UTF8, "application/json");

                // A client is created and disposed for each order, and the relative endpoint is
                // resolved against BaseAddress.
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(API_BASE_URL);
                    var response = await client.PostAsync(CREATE_ENDPOINT, content);

                    response.EnsureSuccessStatusCode();

                    var responseBody = JObject.Parse(await response.Content.ReadAsStringAsync());

                    return (responseBody.Value<string>("id"), responseBody.Value<string>("approve_url"));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Prepares the WebView2 checkout. On first use the control gets an environment whose user
        /// data folder is DimIQ\WebView2 under the local application data folder. Then cookies are
        /// cleared, the checkout page is loaded and two handlers are attached. One sends the order
        /// id once navigation completes; the other handles the page's payment result.
        /// </summary>
        public ICommand InitializeWebViewCommand => new RelayCommandPay<WebView2>(async (webView) =>
        {
            if (webView == null)
                webView = new WebView2();

            // CoreWebView2 stays null until EnsureCoreWebView2Async finishes, so the environment
            // is created only once per control.
            if (webView.CoreWebView2 == null)
            {
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DimIQ", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(environment);
            }

            //clear cookies
            webView.CoreWebView2.CookieManager.DeleteAllCookies();
            //load checkout            
            webView.Source = new Uri("https://payments.example" + "/" + AUTHENTICATE_ENDPOINT);

            //prepare order confirmation API call parameters            
            var messageToSend = new { orderId = _orderId };
            // Produces a JSON object with a single orderId property. _orderId is read now, when
            // the message is built, not when it is sent.
            var orderPayload = JsonConvert.SerializeObject(messageToSend);

            // Each completed navigation posts the order id to the page as a JSON message. It also
            // locks the quantity, code and order controls, so the total used for the order can no
            // longer be edited.
            webView.NavigationCompleted += (s, e) =>
            {
                //Send the order confirmation details once checkout page is generated
                webView.CoreWebView2.PostWebMessageAsJson(orderPayload);
                DisableOrderControls();
            };

            // Expects the page to post a JSON string. A top-level status of success leads to
            // HandlePayPalCaptureResponse, which must also confirm a COMPLETED payment before a
            // key is created. Any other status shows a failure toast, with the nested description
            // when present. Either way, the web view is hidden and a result panel is shown.
            webView.WebMessageReceived += (s, e) =>
            {
                string webResult = e.TryGetWebMessageAsString();
                dynamic result = JsonConvert.DeserializeObject(webResult);

                bool success = false;
                string payerEmail = "";

                //on paypal order captured, trigger license creation
                if (((dynamic)result).status == "success")
                {
                    string paypalId = ((dynamic)result).paypal.id;

                    //get payer's email address
                    payerEmail = ((dynamic)result).paypal.payer?.email_address;

                    //Handle Paypal payment and license creation                      
                    success = HandlePayPalCaptureResponse(webResult);

                    // The new key runs for the remaining purchased days plus 365. If the key is
                    // created, the activation is logged without awaiting; otherwise the license
                    // manager's own title and message are shown.
                    if (success)
                    {                        
                        var licenseInfo = DimIqLicenseManager.CreatePurchasedKey(_swAddin.APPNAME,
                                                                        _licenseDaysRemaining + 365,
                                                                        "", payerEmail, "");
                        if (licenseInfo.KeyCreated)
                        {
                            CloudAppSettings.LogActivationAsync(_swAddin.APPNAME, payerEmail);
                        }
                        else
                        {
                            HelperMethods.ShowToast(licenseInfo.NotifyTitle, licenseInfo.NotifyMessage, NotificationType.Error);
                        }
                    }
                }
                else
                {
                    // If reading the nested description throws, this default text stays. A paypal
                    // object without details leaves details null instead.
                    var details = "Unable to contact server";

                    try
                    {
                        // Try to get friendly PayPal message first
                        details = (string)((dynamic)result).paypal.details?.description;
                    }
                    catch (Exception)
                    { }

                    HelperMethods.ShowToast("Purchase Failed", details, NotificationType.Error);
                }

                // Runs on both paths, so the web view is always hidden once the page reports a
                // result.
                UpdatePaymentResult(success); // Hide webView                               
            };
        });

        public string PayPalDebugId { get; private set; }        
        /// <summary>
        /// Decides whether a payment reply shows a completed payment, and if not, fills
        /// PaymentFailedDetails with a reason. It returns true when paypal.status, or else the
        /// top-level status, is COMPLETED, or when any captures entry anywhere in the payload has
        /// status COMPLETED. Otherwise it searches capture status_details, then details, message,
        /// error_description and name, then maps a known status, and finally uses a generic
        /// sentence. Empty or non-JSON input returns false with a fixed message.
        /// </summary>
        public bool HandlePayPalCaptureResponse(string jsonBody)
        {            
            PaymentFailedDetails = null;
            PayPalDebugId = null;

            if (string.IsNullOrWhiteSpace(jsonBody))
            {
                PaymentFailedDetails = "Payment failed: empty response from PayPal.";
                return false;
            }

            try
            {
                var root = JObject.Parse(jsonBody);

                // Common PayPal shapes:
                // {"debug_id":"...","details":[{"issue":"DUPLICATE_INVOICE_ID","description":"..."}]}
                // {"paypal": {"status":"COMPLETED", "debug_id":"..."}}
                PayPalDebugId = (string)root.SelectToken("debug_id")
                                ?? (string)root.SelectToken("paypal.debug_id");

                // paypal.status takes priority. A reply carrying only the page's top-level success
                // status becomes SUCCESS here, which is not COMPLETED, so such a reply is accepted
                // only through a completed capture.
                string status = (string)root.SelectToken("paypal.status")
                                ?? (string)root.SelectToken("status");

                if (!string.IsNullOrEmpty(status))
                    status = status.ToUpperInvariant();

                // Collect all capture statuses anywhere in the payload, normalized
                var captureStatuses = root
                    .SelectTokens("$..captures[*].status")
                    .ToList()
                    .Select(t => t.ToString().ToUpperInvariant())
                    .ToList();

                // Immediately return true if status is COMPLETED
                if (string.Equals(status, "COMPLETED", StringComparison.OrdinalIgnoreCase) ||
                    captureStatuses.Any(s => string.Equals(s, "COMPLETED", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                // Try to extract a helpful error message
                string detail = null;

                // - capture status details: {"reason":"...", "description":"..."}
                JToken detailsToken = root.SelectToken("$..captures[*].status_details");
                // SelectToken throws when the path matches more than one token, so a reply where
                // several captures carry status_details ends in the outer catch with its fixed
                // message. A single match may be an array, whose first element supplies reason or
                // else description, or an object read the same way.
                if (detailsToken != null && detailsToken.Type == JTokenType.Array)
                {
                    var first = detailsToken.First;
                    if (first != null)
                    {
                        detail = (string)first["reason"] ?? (string)first["description"];    // e.g., ORDER_ALREADY_CAPTURED
                    }
                }
                else if (detailsToken != null && detailsToken.Type == JTokenType.Object)
                {
                    detail = (string)detailsToken["reason"] ?? (string)detailsToken["description"];
                }

                // - {"message": "..."} | {"error_description": "..."} | {"name": "error title"}
                if (string.IsNullOrEmpty(detail))
                {
                    // Falls back through common error fields in a fixed order. With a details
                    // array whose first entry has only an issue of X, detail becomes X.
                    detail = (string)root.SelectToken("details[0].description")
                             ?? (string)root.SelectToken("details[0].issue")
                             ?? (string)root.SelectToken("message")
                             ?? (string)root.SelectToken("error_description")
                             ?? (string)root.SelectToken("name");
                }

                // Last resort mapping from known status values                                
                if (string.IsNullOrEmpty(detail))
                {
                    // When several capture statuses exist, only the first is mapped. The top-level
                    // status is used only when there are no capture statuses.
                    if (captureStatuses.Count > 0)
                    {
                        var anyStatus = captureStatuses.First();
                        detail = MapStatusToUserMessage(anyStatus);
                    }
                    else if (!string.IsNullOrEmpty(status))
                    {
                        detail = MapStatusToUserMessage(status);
                    }
                }

                // Final polish
                if (string.IsNullOrEmpty(detail))
                    detail = "Payment could not be completed. Please try again.";

                PaymentFailedDetails = detail;
                return false;
            }
            catch
            {
                // non-JSON payload or unexpected error
                PaymentFailedDetails = "Payment failed: unable to process PayPal response.";
                return false;
            }
        }

        /// <summary>
        /// Turns a status into user text, ignoring case, so declined and DECLINED give the same
        /// message. Null, empty and unrecognised statuses, including COMPLETED or SUCCESS, fall to
        /// the generic default.
        /// </summary>
        private string MapStatusToUserMessage(string status)
        {
            if (string.IsNullOrEmpty(status)) return "Payment could not be completed. Please try again.";
            status = status.ToUpperInvariant();

            switch (status)
            {
                case "FAILED": return "Payment failed. Please try another payment method.";
                case "VOIDED": return "Payment was voided and could not be completed.";
                case "PAYER_ACTION_REQUIRED": return "Payment could not be completed. Please confirm your PayPal account or try another payment method.";
                case "PENDING": return "Payment is pending. Please check your account.";
                case "DECLINED": return "Payment was declined. Please try another payment method.";
                default: return "Payment could not be completed. Please try again.";
            }
        }

        /// <summary>
        /// Called when the checkout page finishes loading. The quantity box, discount code and
        /// order button are disabled, the purchase details collapse and the checkout loading icon
        /// is cleared.
        /// </summary>
        private void DisableOrderControls()
        {
            QuantityBoxEnabled = false;
            DiscountCodeEnabled = false;
            DisplayLoadingCheckoutIcon = false;
            OrderButtonEnabled = false;
            PurchaseDetailsExpanded = false;
        }

        /// <summary>
        /// Hides the web view and reveals exactly one result panel; the panel not chosen keeps
        /// whatever visibility it had.
        /// </summary>
        private void UpdatePaymentResult(bool success)
        {
            WebViewVisibility = Visibility.Hidden;

            if (success)
            {
                PaymentSuccessVisibiliy = Visibility.Visible;
            }
            else
            {
                PaymentFailedVisibiliy = Visibility.Visible;
            }
        }

        #endregion
        #region LicenseTabMethods

        /// <summary>
        /// Shown only when a non-empty key fails validation, and hidden again once a key validates.
        /// </summary>
        private Visibility _invalidLicenseIcon = Visibility.Hidden;
        public Visibility InvalidLicenseIcon
        {
            get
            {
                return _invalidLicenseIcon;
            }
            set
            {
                _invalidLicenseIcon = value;
                OnPropertyChanged("InvalidLicenseIcon");
            }
        }

        private Visibility _validLicenseIcon = Visibility.Hidden;
        public Visibility ValidLicenseIcon
        {
            get
            {
                return _validLicenseIcon;
            }
            set
            {
                _validLicenseIcon = value;
                OnPropertyChanged("ValidLicenseIcon");
            }
        }

        /// <summary>
        /// Revalidates the entered key, if there is one, and sets panels, icons and message to
        /// match. With an empty or null key, no validation happens and _validLicense keeps the
        /// value from the constructor or the previous call. Valid shows the valid panel and icon.
        /// Invalid shows the purchase panel, plus the invalid icon only when a key was entered,
        /// then recalculates the total against the loaded discount codes.
        /// </summary>
        private void CheckLicenseAndUpdateLicenseTab()
        {
            if (LicenseKey != "" && LicenseKey != null)
            {
                // The validation result replaces the add-in's shared DimIqLicenseInfo, so the
                // add-in sees the new license state at once, not only after the window closes.
                _swAddin.DimIqLicenseInfo = DimIqLicenseManager.ValidateLicenseKey(new LicenseKeys() { PurchKey = LicenseKey }, false, _appName);
                _validLicense = _swAddin.DimIqLicenseInfo.ActivePurch || _swAddin.DimIqLicenseInfo.ActiveTrial;
                LicenseMessage = _swAddin.DimIqLicenseInfo.LicenseResponseInfo.LicenseResponseMessage;
            }

            if (_validLicense)
            {
                PremiumValidVisible = Visibility.Visible;
                PremiumPurchaseVisible = Visibility.Collapsed;

                ValidLicenseIcon = Visibility.Visible;
                InvalidLicenseIcon = Visibility.Hidden;
            }
            else
            {
                PremiumValidVisible = Visibility.Collapsed;
                PremiumPurchaseVisible = Visibility.Visible;

                ValidLicenseIcon = Visibility.Hidden;

                if (LicenseKey != "" && LicenseKey != null)
                {
                    InvalidLicenseIcon = Visibility.Visible;
                }

                //reload discount codes if unlicensed
                CalculateTotalCost();
            }
        }

        #endregion
    }
}
