/*
 * Backs a settings window for a SolidWorks drawing-check add-in. It covers check toggles kept in
 * the registry, an editable tolerance table, a list of ignored issues stored in the active
 * drawing, license activation, and a paid upgrade that creates an order on a web service and
 * completes payment in an embedded WebView2 page. The constructor copies license and pricing data
 * from the SwAddin and loads registry values with writes suppressed. It then validates the
 * license, which decides whether stored or default tolerances load and which premium panel shows.
 * Most setters raise PropertyChanged and, outside loading, write straight to the registry. Drawing
 * edits, tolerance saving and the add-in refresh wait until the close command runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksTools;
using WPLMNET.FrameworkImplementation;
using DimIQ.SwxMethods;
using DimIQ.AppSettingsDB;
using DimIQ.Licensing;
using DimIQ.Models;
using Application = System.Windows.Forms.Application;
using DimIQ.Windows;

namespace DimIQ
{
    /// <summary>
    /// Holds all state for the window's tabs. Setting several properties triggers registry writes,
    /// cloud fetches, license calls or toasts as side effects, so assigning them from code acts the
    /// same as a user edit.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        // Tooltips
        private int _removeIndex = -1;
        private const string DEFAULT_BUTTON_TEXT = "Check Drawing";

        private const string API_BASE_URL = "https://cloud.vendor.example/";
        /// <summary>
        /// Both endpoints are relative paths joined to API_BASE_URL: the order is posted to
        /// CREATE_ENDPOINT, and AUTHENTICATE_ENDPOINT is the page loaded into the WebView2 to take
        /// payment.
        /// </summary>
        private const string AUTHENTICATE_ENDPOINT = "pay"; //the webview window
        private const string CREATE_ENDPOINT = "create-order"; //for creation of a paypal order
        /// <summary>
        /// Maps discount codes to whole-number percentages, matched case-insensitively in
        /// CalculateTotalCost and replaced whenever UpdateCloudProps runs.
        /// </summary>
        private Dictionary<string, int> _discountCodes;
        private string _appName;
        private SwAddin _swAddin;
        /// <summary>
        /// Order id returned by CreateOrderAsync; it is serialized and posted to the payment page
        /// once that page finishes loading.
        /// </summary>
        private string _orderId = null;
        /// <summary>
        /// Purchased days left when the window opened; this count plus 365 is passed when a
        /// purchased key is created after a successful payment.
        /// </summary>
        private int _licenseDaysRemaining;
        /// <summary>
        /// Plain text bound as tooltips for the options on the settings tab.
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
        public string HiddenViewsTip { get; set; } = "Notify if hidden drawing views are found";
        public string ViewScaleTip { get; set; } = "Notify if any drawing view scale is not linked to the sheet or parent view scale";
        public string ViewSequenceTip { get; set; } = "Notify if a detail/section view letter is skipped, resulting in a non-consecutive view letter sequence";
        public string FlatPatternTip { get; set; } = "Only show view scale notifications for offending flat pattern views";

        /// <summary>
        /// Initial values such as true here are overwritten by LoadSettingsFromRegistry, which the
        /// constructor always calls before the window is shown.
        /// </summary>
        private bool _autoCheck = true;
        private SolidWorks.Interop.sldworks.ModelDoc2 _swDwg;
        /// <summary>
        /// Passed by ref to the drawing storage reads and writes, so those calls can replace the
        /// reference held in this field.
        /// </summary>
        private Dictionary<string, string> _xmlDrawingData;
        /// <summary>
        /// While true, setters still update fields and raise PropertyChanged but skip the registry
        /// write, so loading does not write back each value it has just read.
        /// </summary>
        private bool _loadSettings = false; // Flag to indicate if settings are being loaded or applied

        public event EventHandler OnRequestClose;
        private bool _skipIandO;
        private bool _spellCheck;
        private ObservableCollection<string> _languages = new ObservableCollection<string>();
        private string _selectedLanguage;
        private bool _balloonOverrides;
        private bool _balloonsMissing;
        private bool _bomSequence;
        private bool _datumsMissingRef = true;
        private bool _datumSequence = true;
        private bool _datumsOrphaned = true;
        private bool _datumTargetsOrphaned = true;
        private bool _datumTargetsDangling;
        private bool _danglingDims;
        private bool _dimOverrides;
        private bool _hiddenDims;
        private bool _hiddenViews;
        private bool _viewSequence = true;
        private bool _viewScaleMismatch = true;
        private bool _enableFlatPatternsOnly;
        private bool _flatPatternsOnly = true;
        /// <summary>
        /// True when the add-in reports an active purchase or trial. It selects stored or default
        /// tolerances, gates saving them on close, and picks which premium panel is visible.
        /// </summary>
        private bool _validLicense;
        private bool _tolTabActive;
        private bool _enableToleranceCheck;
        private ObservableCollection<ToleranceModel> _tolerances = new ObservableCollection<ToleranceModel>();
        private int _selectedRowIndex;
        private ObservableCollection<IgnoredIssueModel> _ignoreItems = new ObservableCollection<IgnoredIssueModel>();
        private Visibility _debugOptionVisibility = System.Windows.Visibility.Collapsed;
        private bool _clearAllData;
        private bool _copyDataToClipboard;
        /// <summary>
        /// CheckLicenseAndUpdateLicenseTab makes exactly one of these two Visible and the other
        /// Collapsed.
        /// </summary>
        private Visibility _premiumPurchaseVisible = System.Windows.Visibility.Collapsed;
        private Visibility _premiumValidVisible = System.Windows.Visibility.Collapsed;
        private bool _premiumTabSelected;
        private bool _premiumValidSelected;
        private bool _purchaseDetailsExpanded = true;
        private bool _displayLoadingPriceIcon = true;
        private bool _displayLoadingCheckoutIcon;
        private string _expiryDate;
        private bool _isOpen = true;
        private int _activeTabIndex;
        /// <summary>
        /// Null until a price is known; CalculateTotalCost leaves TotalCost untouched while it is
        /// null.
        /// </summary>
        private double? _annualCost;
        private int _quantity = 1;
        private bool _quantityBoxEnabled = true;
        private bool _discountCodeEnabled = true;
        private Visibility _showValidCode = System.Windows.Visibility.Hidden;
        private string _discountCode;
        private string _discountText;
        private double? _totalCost;
        /// <summary>
        /// Turned on by the AnnualCost setter once a price exists, and off by DisableOrderControls
        /// after the payment page has loaded.
        /// </summary>
        private bool _orderButtonEnabled = false;
        /// <summary>
        /// Starts as Visible, the enum's zero value; UpdatePaymentResult hides it when a payment
        /// result arrives.
        /// </summary>
        private Visibility _webViewVisibility;
        private Visibility _paymentSuccessVisibiliy = System.Windows.Visibility.Hidden;
        private Visibility _paymentFailedVisibiliy = System.Windows.Visibility.Hidden;
        /// <summary>
        /// Filled by HandlePayPalCaptureResponse from debug_id at the top level or under paypal,
        /// and cleared at the start of each call.
        /// </summary>
        public string PayPalDebugId { get; private set; }
        private string _paymentFailedDetails;
        private bool _licenseTabSelected;
        private string _licenseKey;
        private string _licenseMessage;
        /// <summary>
        /// Hidden until ExecuteShowLicenseTab makes the license tab visible and selects it.
        /// </summary>
        private Visibility _licenseTabVisible = System.Windows.Visibility.Hidden;
        private Visibility _validLicenseIcon = System.Windows.Visibility.Hidden;
        private Visibility _invalidLicenseIcon = System.Windows.Visibility.Hidden;

        /// <summary>
        /// xmlDrawingData is taken by ref, but only the reference is stored, so later reassignment
        /// of _xmlDrawingData does not change the caller's variable. The add-in's
        /// AppSettingsFromCloud, DimIqLicenseInfo and its LicenseResponseInfo are dereferenced here
        /// and must already exist.
        /// </summary>
        public SettingsViewModel(int activeTabIndex, SwAddin swAddin, ModelDoc2 activeFile, ref Dictionary<string, string> xmlDrawingData)
        {
            _swAddin = swAddin;
            _swDwg = activeFile;
            _activeTabIndex = activeTabIndex;
            _appName = swAddin.APPNAME;
            // Price and codes may be stale at this point; selecting the premium tab refetches them
            // and UpdateCloudProps overwrites both.
            _annualCost = swAddin.AppSettingsFromCloud.annualCost;
            _discountCodes = swAddin.AppSettingsFromCloud.discountCodes;
            _validLicense = swAddin.DimIqLicenseInfo.ActivePurch || swAddin.DimIqLicenseInfo.ActiveTrial;
            _licenseDaysRemaining = swAddin.DimIqLicenseInfo.PurchDaysRemaining;
            _xmlDrawingData = xmlDrawingData;
            // Formatted as year-month-day text; ExpiryDate raises no PropertyChanged and is
            // assigned only here.
            ExpiryDate = swAddin.DimIqLicenseInfo.LicenseResponseInfo.ExpiryDate.ToString("yyyy-MM-dd");
            // A non-empty key is also stored through DimIqLicenseManager.SetLicenseKey by the
            // setter, and CheckLicenseAndUpdateLicenseTab below relies on LicenseKey being set
            // first.
            LicenseKey = swAddin.DimIqLicenseInfo.LicenseResponseInfo.LicenseKey;
            LicenseMessage = swAddin.DimIqLicenseInfo.LicenseResponseInfo.LicenseResponseMessage;

            // Runs before the license check because none of the registry flags depend on license
            // state.
            LoadSettingsFromRegistry();

            // Import/Export Commands
            ImportSettingsCommand = new ViewModelCommand(ExecuteImportSettings);
            ExportSettingsCommand = new ViewModelCommand(ExecuteExportSettings);

            // Tolerance Tab Commands
            AddRowCommand = new ViewModelCommand(ExecuteAddRow);
            RemoveRowCommand = new ViewModelCommand(ExecuteRemoveRow);
            ResetTolCommand = new ViewModelCommand(ExecuteResetTols);

            // Premium Tab Commands
            CreateOrderCommand = new ViewModelCommand(ExecuteCreateOrder);

            // License Tab Commands
            ShowLicenseTabCommand = new ViewModelCommand(ExecuteShowLicenseTab);
            ActivateLicenseCommand = new ViewModelCommand(ExecuteActivateLicense);
            DeactivateLicenseCommand = new ViewModelCommand(ExecuteDeactivateLicense);

            // Close Command
            CloseWindowCommand = new ViewModelCommand(ExecuteCloseWindow);


            // Must come before LoadTolerances, because the server check can change _validLicense,
            // which chooses between stored and default tolerances.
            CheckLicenseAndUpdateLicenseTab();
            LoadTolerances();
            // Reads the ignored issues stored in the active drawing so the list can be shown and
            // edited before close.
            PopulateIgnoredItems();

            // Going through PremiumTabSelected, rather than the field, makes its setter start the
            // cloud price fetch.
            if (_activeTabIndex == 2) { PremiumTabSelected = true; }

            // Each dictionary file whose name does not contain "engineering", in any letter case,
            // is listed by its file name without extension.
            foreach (string dictionary in HelperMethods.GetAllSpellingDictionaries())
            {
                string dictionaryName = Path.GetFileNameWithoutExtension(dictionary);
                if (!dictionaryName.ToLower().Contains("engineering"))
                {
                    Languages.Add(dictionaryName);
                }
            }

            // Load the saved language from registry
            SelectedLanguage = AppSettings.GetRegValueString("Language", true);

            // The debug-only options (clear data, copy data) are collapsed unless the DebugMode
            // registry value is true.
            if (AppSettings.GetRegValueBool("DebugMode"))
            {
                DebugOptionVisibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Called by the constructor and after a successful import. Order matters:
        /// ViewScaleMismatch can force FlatPatternsOnly to false, and FlatPatternsOnly is read
        /// afterward so its stored value is the one kept.
        /// </summary>
        private void LoadSettingsFromRegistry()
        {
            _loadSettings = true;
            // Step 1: Get the Settings from registry, set the bool property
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
            HiddenViews = AppSettings.GetRegValueBool("HiddenViews");
            ViewSequence = AppSettings.GetRegValueBool("ViewSequence");
            ViewScaleMismatch = AppSettings.GetRegValueBool("ViewsMismatchScale");
            FlatPatternsOnly = AppSettings.GetRegValueBool("FlatPatternsOnly");
            // This setter has no _loadSettings guard, so the value read here is written straight
            // back to the registry.
            EnableToleranceCheck = AppSettings.GetRegValueBool("Tolerance");
            _loadSettings = false;
        }

        /// <summary>
        /// Applies deferred work in a fixed order. Checked ignored items are removed from the
        /// drawing, then the whole store may be cleared, then the stored data can be copied to the
        /// clipboard. If both clearing and copying are chosen, the copy holds the cleared state.
        /// </summary>
        private void ExecuteCloseWindow(object obj)
        {
            RemoveIgnoredFromDrawingData();
            if (ClearAllData) ClearAllDrawingData();
            if (CopyDataToClipboard) CopyXmlDataToClipboard();

            // Only a licensed user's edits are persisted, yet the add-in always receives the
            // current table for the rest of the session.
            if (_validLicense)
                AppSettings.WriteTols(Tolerances);

            _swAddin.Tolerances = Tolerances.ToList();
            // Refreshes the task pane after the add-in's tolerance list has been replaced.
            _swAddin.UpdateTaskPane();

            // Raise the event to request the window to close
            OnRequestClose.Invoke(this, null);
        }

        public ICommand CloseWindowCommand { get; private set; }
        public ICommand ImportSettingsCommand { get; set; }
        public ICommand ExportSettingsCommand { get; set; }

        /// <summary>
        /// Settings Tab Properties
        /// </summary>
        public bool AutoCheck
        {
            // Each check option follows the same pattern: store the field, write its registry key
            // unless loading, then notify.
            get => _autoCheck;
            set
            {
                _autoCheck = value;
                // The registry key here is NotifyOnSave, not the property name; other options also
                // use keys that differ from their property names.
                if (!_loadSettings)
                {
                    // Save the new settings value to the registry
                    AppSettings.SetRegValue("NotifyOnSave", _autoCheck);
                }
                OnPropertyChanged(nameof(AutoCheck));
            }
        }
        public bool SkipIandO
        {
            get => _skipIandO;
            set
            {
                _skipIandO = value;
                // Stored under the key SkipIO.
                if (!_loadSettings) { AppSettings.SetRegValue("SkipIO", _skipIandO); }
                OnPropertyChanged(nameof(SkipIandO));
            }
        }
        public bool SpellCheck
        {
            get => _spellCheck;
            set
            {
                _spellCheck = value;
                if (!_loadSettings) { AppSettings.SetRegValue("SpellCheck", _spellCheck); }
                OnPropertyChanged(nameof(SpellCheck));
            }
        }
        /// <summary>
        /// Filled once in the constructor; the setter raises no PropertyChanged.
        /// </summary>
        public ObservableCollection<string> Languages { get => _languages; set => _languages = value; }
        public string SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                _selectedLanguage = value;
                // The extra true argument matches the one used when Language is read in the
                // constructor.
                if (!_loadSettings) { AppSettings.SetRegValue("Language", _selectedLanguage, true); }
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }
        public bool BalloonOverrides
        {
            get => _balloonOverrides;
            set
            {
                _balloonOverrides = value;
                if (!_loadSettings) { AppSettings.SetRegValue("BalloonOverrides", _balloonOverrides); }
                OnPropertyChanged(nameof(BalloonOverrides));
            }
        }
        public bool BalloonsMissing
        {
            get => _balloonsMissing;
            set
            {
                _balloonsMissing = value;
                if (!_loadSettings) { AppSettings.SetRegValue("BalloonsMissing", _balloonsMissing); }
                OnPropertyChanged(nameof(BalloonsMissing));
            }
        }
        public bool BomSequence
        {
            get => _bomSequence;
            set
            {
                _bomSequence = value;
                if (!_loadSettings) { AppSettings.SetRegValue("BomSequence", _bomSequence); }
                OnPropertyChanged(nameof(BomSequence));
            }
        }
        public bool DatumTargetsDangling
        {
            get => _datumTargetsDangling;
            set
            {
                _datumTargetsDangling = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DatumTargetsDangling", _datumTargetsDangling); }
                OnPropertyChanged(nameof(DatumTargetsDangling));
            }
        }
        public bool DatumsMissingRef
        {
            get => _datumsMissingRef;
            set
            {
                _datumsMissingRef = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DatumsMissingRef", _datumsMissingRef); }
                OnPropertyChanged(nameof(DatumsMissingRef));
            }
        }
        public bool DatumSequence
        {
            get => _datumSequence;
            set
            {
                _datumSequence = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DatumSequence", _datumSequence); }
                OnPropertyChanged(nameof(DatumSequence));
            }
        }
        public bool DatumsOrphaned
        {
            get => _datumsOrphaned;
            set
            {
                _datumsOrphaned = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DatumsOrphaned", _datumsOrphaned); }
                OnPropertyChanged(nameof(DatumsOrphaned));
            }
        }
        public bool DatumTargetsOrphaned
        {
            get => _datumTargetsOrphaned;
            set
            {
                _datumTargetsOrphaned = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DatumTargetsOrphaned", _datumTargetsOrphaned); }
                OnPropertyChanged(nameof(DatumTargetsOrphaned));
            }
        }
        public bool DanglingDims
        {
            get => _danglingDims;
            set
            {
                _danglingDims = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DanglingDims", _danglingDims); }
                OnPropertyChanged(nameof(DanglingDims));
            }
        }
        public bool DimOverrides
        {
            get => _dimOverrides;
            set
            {
                _dimOverrides = value;
                if (!_loadSettings) { AppSettings.SetRegValue("DimOverrides", _dimOverrides); }
                OnPropertyChanged(nameof(DimOverrides));
            }
        }
        public bool HiddenDims
        {
            get => _hiddenDims;
            set
            {
                _hiddenDims = value;
                if (!_loadSettings) { AppSettings.SetRegValue("HiddenDims", _hiddenDims); }
                OnPropertyChanged(nameof(HiddenDims));
            }
        }
        public bool HiddenViews
        {
            get => _hiddenViews;
            set
            {
                _hiddenViews = value;
                if (!_loadSettings) { AppSettings.SetRegValue("HiddenViews", _hiddenViews); }
                OnPropertyChanged(nameof(HiddenViews));
            }
        }
        public bool ViewSequence
        {
            get => _viewSequence;
            set
            {
                _viewSequence = value;
                if (!_loadSettings) { AppSettings.SetRegValue("ViewSequence", _viewSequence); }
                OnPropertyChanged(nameof(ViewSequence));
            }
        }
        public bool ViewScaleMismatch
        {
            get => _viewScaleMismatch;
            set
            {
                _viewScaleMismatch = value;
                // The flat-pattern option only affects view-scale checks, so its checkbox is
                // enabled exactly when ViewScaleMismatch is on.
                EnableFlatPatternsOnly = _viewScaleMismatch;
                // Turning the check off also clears FlatPatternsOnly, which, outside loading,
                // writes false for that key as well.
                if (!_viewScaleMismatch) FlatPatternsOnly = false;
                // Stored under the key ViewsMismatchScale.
                if (!_loadSettings) { AppSettings.SetRegValue("ViewsMismatchScale", _viewScaleMismatch); }

                OnPropertyChanged(nameof(ViewScaleMismatch));
            }
        }
        /// <summary>
        /// Enable state for the flat-pattern checkbox only; it is never written to the registry.
        /// </summary>
        public bool EnableFlatPatternsOnly
        {
            get => _enableFlatPatternsOnly;
            set
            {
                _enableFlatPatternsOnly = value;
                OnPropertyChanged(nameof(EnableFlatPatternsOnly));
            }
        }

        public bool FlatPatternsOnly
        {
            get => _flatPatternsOnly;
            set
            {
                _flatPatternsOnly = value;
                if (!_loadSettings) { AppSettings.SetRegValue("FlatPatternsOnly", _flatPatternsOnly); }
                OnPropertyChanged(nameof(FlatPatternsOnly));
            }
        }

        /// <summary>
        /// Tolerances Tab Properties
        /// </summary>
        public bool ValidLicense
        {
            // The setter raises no PropertyChanged; the rest of this class updates _validLicense
            // directly.
            get => _validLicense;
            set
            {
                _validLicense = value;
            }
        }
        public ICommand AddRowCommand { get; set; }
        public ICommand RemoveRowCommand { get; set; }
        public ICommand ResetTolCommand { get; set; }
        public bool TolTabActive
        {
            get => _tolTabActive;
            set
            {
                _tolTabActive = value;
                // Opening the tolerance tab without a license shows an information toast each time
                // the tab becomes active; the table is still shown.
                if (_tolTabActive && !_validLicense)
                {
                    HelperMethods.ShowToast("Read-only Tolerances",
                        "Standard tolerance notifications are based on ISO 2768-1. To modify tolerance limits, upgrade to Dim IQ Premium",
                        NotificationType.Information, null, null, 6, true);
                }
                OnPropertyChanged(nameof(TolTabActive));
            }
        }

        public bool EnableToleranceCheck
        {
            get => _enableToleranceCheck;
            set
            {
                _enableToleranceCheck = value;
                // Writes on every assignment, including the one made while settings are loading.
                AppSettings.SetRegValue("Tolerance", _enableToleranceCheck);
                OnPropertyChanged(nameof(EnableToleranceCheck));
            }
        }

        /// <summary>
        /// The setter raises no PropertyChanged, so this class clears and refills the collection in
        /// place to keep the instance the view is bound to.
        /// </summary>
        public ObservableCollection<ToleranceModel> Tolerances
        {
            get => _tolerances;
            set
            {
                _tolerances = value;
            }
        }

        public int SelectedRowIndex
        {
            get => _selectedRowIndex;
            set
            {
                // ConfirmRemoveItem treats -1 as no row selected.
                _selectedRowIndex = value;
                OnPropertyChanged(nameof(SelectedRowIndex));
            }
        }

        public ObservableCollection<IgnoredIssueModel> IgnoreItems
        {
            get => _ignoreItems;
            set
            {
                _ignoreItems = value;
            }
        }

        public Visibility DebugOptionVisibility
        {
            get => _debugOptionVisibility;
            set
            {
                _debugOptionVisibility = value;
            }
        }

        /// <summary>
        /// Read only when the window closes; when set, ExecuteCloseWindow replaces the drawing's
        /// stored data with an empty DrawingData.
        /// </summary>
        public bool ClearAllData
        {
            get => _clearAllData;
            set
            {
                _clearAllData = value;
            }
        }

        /// <summary>
        /// Read only when the window closes; when set, the drawing's stored data is serialized and
        /// placed on the clipboard.
        /// </summary>
        public bool CopyDataToClipboard
        {
            get => _copyDataToClipboard;
            set
            {
                _copyDataToClipboard = value;
            }
        }

        /// <summary>
        /// Premium Tab Properties
        /// </summary>
        public ICommand CreateOrderCommand { get; set; }
        public ICommand ReloadWebViewCommand { get; set; }
        public string ExpiryDate
        {
            get => _expiryDate;
            set
            {
                _expiryDate = value;
            }
        }
        public int ActiveTabIndex
        {
            get => _activeTabIndex;
            set
            {
                _activeTabIndex = value;
                OnPropertyChanged(nameof(ActiveTabIndex));
            }
        }
        public bool PremiumTabSelected
        {
            get => _premiumTabSelected;
            set
            {
                _premiumTabSelected = value;
                // Every selection starts a fresh fetch on a pool thread. The continuation runs
                // UpdateCloudProps whether the fetch succeeded or failed, and it runs off the UI
                // thread.
                if (_premiumTabSelected)
                {
                    Task.Run(() => CloudAppSettings.RetrieveAppSettings(_swAddin).ContinueWith(task =>
                    {
                        UpdateCloudProps();
                    }));
                }
                OnPropertyChanged(nameof(PremiumTabSelected));
            }
        }
        public Visibility PremiumPurchaseVisible
        {
            get => _premiumPurchaseVisible;
            set
            {
                _premiumPurchaseVisible = value;
                OnPropertyChanged(nameof(PremiumPurchaseVisible));
            }
        }
        public bool PremiumValidSelected { get => _premiumValidSelected; set => _premiumValidSelected = value; }
        public Visibility PremiumValidVisible
        {
            get => _premiumValidVisible;
            set
            {
                _premiumValidVisible = value;
                OnPropertyChanged(nameof(PremiumValidVisible));
            }
        }
        public bool PurchaseDetailsExpanded
        {
            get => _purchaseDetailsExpanded;
            set
            {
                _purchaseDetailsExpanded = value;
                OnPropertyChanged(nameof(PurchaseDetailsExpanded));
            }
        }
        public bool DisplayLoadingPriceIcon
        {
            get => _displayLoadingPriceIcon;
            set
            {
                _displayLoadingPriceIcon = value;
                OnPropertyChanged(nameof(DisplayLoadingPriceIcon));
            }
        }
        public bool DisplayLoadingCheckoutIcon
        {
            get => _displayLoadingCheckoutIcon;
            set
            {
                _displayLoadingCheckoutIcon = value;
                OnPropertyChanged(nameof(DisplayLoadingCheckoutIcon));
            }
        }
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                _isOpen = value;
                OnPropertyChanged(nameof(IsOpen));
            }
        }
        public double? AnnualCost
        {
            get => _annualCost;
            set
            {
                _annualCost = value;
                // Once a price exists the order button is enabled; a later null price does not
                // disable it.
                if (_annualCost.HasValue)
                {
                    OrderButtonEnabled = true;
                }
                OnPropertyChanged(nameof(AnnualCost));
            }
        }
        public int Quantity
        {
            get => _quantity;
            set
            {
                _quantity = value;
                // TotalCost is recomputed before Quantity itself is announced.
                CalculateTotalCost();
                OnPropertyChanged(nameof(Quantity));
            }
        }
        public bool QuantityBoxEnabled
        {
            get => _quantityBoxEnabled;
            set
            {
                _quantityBoxEnabled = value;
                OnPropertyChanged(nameof(QuantityBoxEnabled));
            }
        }
        public bool DiscountCodeEnabled
        {
            get => _discountCodeEnabled;
            set
            {
                _discountCodeEnabled = value;
                OnPropertyChanged(nameof(DiscountCodeEnabled));
            }
        }

        public Visibility ShowValidCode
        {
            get => _showValidCode;
            set
            {
                _showValidCode = value;
                OnPropertyChanged(nameof(ShowValidCode));
            }
        }
        public string DiscountCode
        {
            get => _discountCode;
            set
            {
                _discountCode = value;
                // Every change re-runs the discount lookup, so the discount text and the
                // valid-code mark follow the code as it is typed.
                CalculateTotalCost();
                OnPropertyChanged(nameof(DiscountCode));
            }
        }
        public string DiscountText
        {
            get => _discountText;
            set
            {
                _discountText = value;
                OnPropertyChanged(nameof(DiscountText));
            }
        }
        public double? TotalCost
        {
            get => _totalCost;
            set
            {
                _totalCost = value;
                OnPropertyChanged(nameof(TotalCost));
            }
        }
        public bool OrderButtonEnabled
        {
            get => _orderButtonEnabled;
            set
            {
                _orderButtonEnabled = value;
                OnPropertyChanged(nameof(OrderButtonEnabled));
            }
        }
        /// <summary>
        /// ExecuteCreateOrder passes this to InitializeWebViewCommand; if it is still null there,
        /// the command creates a new control instead.
        /// </summary>
        public WebView2 PaymentWebView { get; set; }
        public Visibility WebViewVisibility
        {
            get => _webViewVisibility;
            set
            {
                _webViewVisibility = value;
                OnPropertyChanged(nameof(WebViewVisibility));
            }
        }
        public Visibility PaymentSuccessVisibiliy
        {
            get => _paymentSuccessVisibiliy;
            set
            {
                _paymentSuccessVisibiliy = value;
                OnPropertyChanged(nameof(PaymentSuccessVisibiliy));
            }
        }
        public Visibility PaymentFailedVisibiliy
        {
            get => _paymentFailedVisibiliy;
            set
            {
                _paymentFailedVisibiliy = value;
                OnPropertyChanged(nameof(PaymentFailedVisibiliy));
            }
        }
        public string PaymentFailedDetails
        {
            get => _paymentFailedDetails;
            set
            {
                _paymentFailedDetails = value;
                OnPropertyChanged(nameof(PaymentFailedDetails));
            }
        }

        //License Tab Properties
        public ICommand ActivateLicenseCommand { get; }
        public ICommand DeactivateLicenseCommand { get; }
        public ICommand ShowLicenseTabCommand { get; set; }
        public Visibility LicenseTabVisible
        {
            get => _licenseTabVisible;
            set
            {
                _licenseTabVisible = value;
                OnPropertyChanged(nameof(LicenseTabVisible));
            }
        }
        public bool LicenseTabSelected
        {
            get => _licenseTabSelected;
            set
            {
                _licenseTabSelected = value;
                OnPropertyChanged(nameof(LicenseTabSelected));
            }
        }
        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                _licenseKey = value;
                // Any non-empty key, including the one assigned in the constructor, is handed to
                // DimIqLicenseManager.SetLicenseKey at once.
                if (_licenseKey != null && _licenseKey != "")
                {
                    DimIqLicenseManager.SetLicenseKey(_appName, _licenseKey, false);
                }
                OnPropertyChanged(nameof(LicenseKey));
            }
        }
        public string LicenseMessage
        {
            get => _licenseMessage;
            set
            {
                _licenseMessage = value;
                OnPropertyChanged(nameof(LicenseMessage));
            }
        }
        public Visibility ValidLicenseIcon
        {
            get => _validLicenseIcon;
            set
            {
                _validLicenseIcon = value;
                OnPropertyChanged(nameof(ValidLicenseIcon));
            }
        }
        public Visibility InvalidLicenseIcon
        {
            get => _invalidLicenseIcon;
            set
            {
                _invalidLicenseIcon = value;
                OnPropertyChanged(nameof(InvalidLicenseIcon));
            }
        }
        /// <summary>
        /// Execute Commands
        /// </summary>
        public void ExecuteImportSettings(object obj)
        {
            // A failure inside ImportSettings shows an error toast and leaves settingsImported
            // false, so the properties are not reloaded.
            bool settingsImported = false;

            try
            {
                // Call ImportSettings() to open the dialog and import settings from the selected file
                settingsImported = AppSettings.ImportSettings();
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", $"{ex.Message}{Environment.NewLine}{ex.InnerException?.Message}", NotificationType.Error);
            }

            // Reloading runs under the _loadSettings guard, so the bound values refresh without
            // being written back; Tolerance is the one value that is written again.
            if (settingsImported)
            {
                // Settings imported successfully
                HelperMethods.ShowToast("Imported Dim IQ Settings", $"Settings were successfully loaded from the selected file", NotificationType.Information);

                // Reload the settings from the registry to update the SettingsViewModel properties
                LoadSettingsFromRegistry();
            }
        }

        public void ExecuteExportSettings(object obj)
        {
            // Call the ExportSettings() method and get the file path
            string exportedFilePath = "";

            try
            {
                // The license flag is passed to ExportSettings. A null or empty path, including
                // after a caught exception, shows no success toast.
                exportedFilePath = AppSettings.ExportSettings(_validLicense);
            }
            catch (Exception ex) 
            {
                HelperMethods.ShowToast("Dim IQ Error", $"{ex.Message}{Environment.NewLine}{ex.InnerException?.Message}", NotificationType.Error);
            }

            if (!string.IsNullOrEmpty(exportedFilePath))
            {
                // Settings exported successfully
                HelperMethods.ShowToast("Exported Dim IQ Settings", $"Settings were successfully exported to {exportedFilePath}", NotificationType.Information);
            }
        }

        /// <summary>
        /// Refills the existing collection instead of replacing it, because the Tolerances setter
        /// raises no PropertyChanged and the view would keep the old instance.
        /// </summary>
        public void LoadTolerances()
        {
            List<ToleranceModel> tolerances = AppSettings.ReadTols(_validLicense);

            Tolerances.Clear();
            foreach (ToleranceModel tol in tolerances)
            {
                Tolerances.Add(tol);
            }
        }

        /// <summary>
        /// Grows the tolerance table by linear extrapolation from the last two rows. Example: rows
        /// with MaxSize 3 and 6 give a new row from 6 to 9, and a tolerance of 0.1 followed by 0.2
        /// gives 0.3.
        /// </summary>
        public void ExecuteAddRow(object obj)
        {
            if (Tolerances == null)
            {
                Tolerances = new ObservableCollection<ToleranceModel>();
            }

            // With fewer than two rows there is nothing to extrapolate, so the first or second
            // default row is copied instead.
            var defaultTolerances = ToleranceModel.InitializeDefaultTolerances().ToArray();

            if (Tolerances.Count == 0)
            {
                // Cloning keeps the added row from sharing an instance with the freshly built
                // default list.
                Tolerances.Add(Clone(defaultTolerances[0]));
                return;
            }
            if (Tolerances.Count == 1)
            {
                Tolerances.Add(Clone(defaultTolerances[1]));
                return;
            }

            ToleranceModel lastRow = Tolerances[Tolerances.Count - 2];  // Second to last row
            ToleranceModel currentRow = Tolerances[Tolerances.Count - 1];  // Last row

            ToleranceModel newRow = new ToleranceModel();

            // 1st: Determine MinSize and MaxSize
            double rangeDifference = currentRow.MaxSize - lastRow.MaxSize;
            // The new range starts where the last one ends, keeping the rows contiguous.
            newRow.MinSize = currentRow.MaxSize;
            newRow.MaxSize = currentRow.MaxSize + rangeDifference;

            // 2nd: Determine tolerances for newRow
            foreach (PropertyInfo prop in ToleranceModel.GetProperties())
            {
                // Every property returned by ToleranceModel.GetProperties is unboxed as a double,
                // so a property of any other type would throw InvalidCastException here.
                double lastRowValue = (double)prop.GetValue(lastRow);
                double currentRowValue = (double)prop.GetValue(currentRow);
                double result = currentRowValue + (currentRowValue - lastRowValue);

                prop.SetValue(newRow, result);
            }

            // 3rd: Add the new row
            Tolerances.Add(newRow);
        }

        /// <summary>
        /// Shallow copy made through reflection of every public instance property that can be both
        /// read and written; properties lacking either accessor keep their defaults.
        /// </summary>
        private static ToleranceModel Clone(ToleranceModel source)
        {
            var copy = new ToleranceModel();
            foreach (var prop in typeof(ToleranceModel).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop.CanRead && prop.CanWrite)
                    prop.SetValue(copy, prop.GetValue(source));
            }
            return copy;
        }


        public void ExecuteRemoveRow(object obj)
        {
            // The index is captured before the dialog opens so RemoveItem deletes the row that was
            // selected when the command ran.
            _removeIndex = SelectedRowIndex;
            ConfirmRemoveItem(obj);
        }

        public void ConfirmRemoveItem(object obj)
        {
            // With no selection no dialog opens and nothing is removed; an obj that is not a
            // Window gives the dialog a null owner.
            if (SelectedRowIndex > -1)
            {
                Window owner = obj as Window;
                ConfirmationView Question = new ConfirmationView("Remove selected row?", "", owner);
                if (Question.ShowDialog() == true)
                {
                    RemoveItem();
                }
            }
        }

        public void ExecuteResetTols(object obj)
        {
            Window owner = obj as Window;
            ConfirmationView Question = new ConfirmationView("Reset stored tolerances?", "This action cannot be undone", owner);
            if (Question.ShowDialog() == true)
            {
                // resetDefaults: true makes ReadTols return the default table. The rows replace
                // the collection contents in place but are only saved when the window closes with
                // a valid license.
                List<ToleranceModel> tolerances = AppSettings.ReadTols(_validLicense, resetDefaults: true);

                Tolerances.Clear();
                foreach (ToleranceModel tol in tolerances)
                {
                    Tolerances.Add(tol);
                }
            }
        }

        private void RemoveItem()
        {
            if (_removeIndex > -1)
            {
                Tolerances.RemoveAt(_removeIndex);
            }

            _removeIndex = -1; // Reset after removing

            // Closes the gap left by the removed row. Example: removing the middle of 0–3, 3–6,
            // 6–10 leaves 0–3, 6–10, which becomes 0–3, 3–10.
            UpdateFromValues();
        }

        /// <summary>
        /// Set the MinSize of the first item to 0
        /// Set the MinSize of every row to the previous MaxSize
        /// </summary>
        public void UpdateFromValues()
        {
            // lastIndex starts at 0 and then trails index by one, so the test fails for row 0 and
            // passes for every later row. Each later row's MinSize thus becomes the previous row's
            // MaxSize.
            double lastMaxSize = 0;
            int lastIndex = 0;

            if (Tolerances.Count == 0) return;

            // Covers row 0, which the loop never changes.
            Tolerances[0].MinSize = 0; // first row always 0

            int index = 0;
            foreach (var row in Tolerances)
            {
                if (index == lastIndex + 1)  // set minSize to lastMaxSize
                {
                    row.MinSize = lastMaxSize;
                }

                lastMaxSize = row.MaxSize;
                lastIndex = index;
                index++;
            }
        }

        /// <summary>
        /// Lists each ignored issue stored in the active drawing as a checkable IgnoredIssueModel;
        /// a null stored list adds nothing. This read passes the add-in's own _xmlDrawingData by
        /// ref, while the writes on close use this class's reference.
        /// </summary>
        private void PopulateIgnoredItems()
        {
            DrawingData xmlData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _swAddin._xmlDrawingData);
            IEnumerable<IgoredItemDetails> ignoredItems = xmlData.IgoredItemDetails;

            foreach (IgoredItemDetails item in ignoredItems?.ToList() ?? Enumerable.Empty<IgoredItemDetails>())
            {
                // The stored Item text becomes IssueText; the other fields copy across by name.
                IgnoredIssueModel ignoredItem = new IgnoredIssueModel()
                {
                    IssueId = item.IssueId,
                    IssueText = item.Item,
                    ViewName = item.ViewName,
                    SheetName = item.SheetName,
                    IssueType = item.IssueType,
                    IssueTitle = item.IssueTitle,
                };

                IgnoreItems.Add(ignoredItem);
            }
        }

        /// <summary>
        /// Deletes every checked entry, matched by IssueId, from the ignored list stored in the
        /// drawing. It then serializes the whole DrawingData and writes it back.
        /// </summary>
        private void RemoveIgnoredFromDrawingData()
        {
            if (_swDwg == null) return;

            // Pumps window messages until the add-in's ReadingSheetData flag clears, then sets the
            // flag itself so sheet reading waits while this rewrite runs. DoEvents runs at least
            // once even when the flag is already false, and the finally block always releases the
            // flag.
            do { Application.DoEvents(); } while (_swAddin.ReadingSheetData); // delay until any sheets have finshed processing
            _swAddin.ReadingSheetData = true; // Flag busy status

            try
            {
                DrawingData xmlData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _xmlDrawingData);

                if (xmlData.IgoredItemDetails == null) 
                { 
                    // A missing list becomes empty so ToList and the write below still work.
                    xmlData.IgoredItemDetails = new IgoredItemDetails[0];
                }

                var ignoredItemDetailsList = xmlData.IgoredItemDetails.ToList();

                foreach (var ignoreItem in IgnoreItems)
                {
                    if (ignoreItem.Checked)
                    {
                        // A checked item with no stored match yields null; List.Remove then finds
                        // no null entry and just returns false.
                        IgoredItemDetails matchingItem = ignoredItemDetailsList.FirstOrDefault(x => x.IssueId == ignoreItem.IssueId);
                        try
                        {
                            ignoredItemDetailsList.Remove(matchingItem);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                    }
                }

                xmlData.IgoredItemDetails = ignoredItemDetailsList.ToArray();
                var data = XmlData.SerializeXMLDrawingData(xmlData);

                // Write the serialized data to the drawing dictionary
                ThirdPartyStorage.WriteDataToDictionary(_swDwg, data, ref _xmlDrawingData);
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", $"{ex.Message}{Environment.NewLine}{ex.InnerException?.Message}", NotificationType.Error);
            }
            finally
            {
                _swAddin.ReadingSheetData = false; // processing complete
            }
        }

        /// <summary>
        /// Overwrites the drawing's stored data with a new, empty DrawingData. Before taking the
        /// busy flag it also waits for CheckingSheetOrder, not only ReadingSheetData.
        /// </summary>
        private void ClearAllDrawingData()
        {
            if (_swDwg == null) return;

            do { Application.DoEvents(); } while (_swAddin.ReadingSheetData || _swAddin.CheckingSheetOrder); // delay until any sheets have finshed processing
            _swAddin.ReadingSheetData = true; // Flag busy status

            try
            {
                var data = XmlData.SerializeXMLDrawingData(new DrawingData());
                // Write the serialized data to the drawing dictionary
                ThirdPartyStorage.WriteDataToDictionary(_swDwg, data, ref _xmlDrawingData);
            }
            catch (Exception ex)
            {
                HelperMethods.ShowToast("Dim IQ Error", $"{ex.Message}{Environment.NewLine}{ex.InnerException?.Message}", NotificationType.Error);
            }
            finally
            {
                _swAddin.ReadingSheetData = false; // processing complete
            }
        }

        private void CopyXmlDataToClipboard()
        {
            // Called after any removal or clearing on close, so the clipboard receives the data as
            // it stands after those writes.
            DrawingData xmlData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _xmlDrawingData);
            var data = XmlData.SerializeXMLDrawingData(xmlData);
            Clipboard.SetText(data);
        }

        /// <summary>
        /// Resets the discount display, then prices the order. Example: AnnualCost 100, Quantity 3
        /// and a code mapped to 20 give 300, then 300 − 60 = 240. A null price or a quantity of
        /// zero or less leaves TotalCost as it was.
        /// </summary>
        private void CalculateTotalCost()
        {
            ShowValidCode = System.Windows.Visibility.Hidden;
            DiscountText = "";

            if (AnnualCost != null && Quantity > 0)
            {
                int discountPercent = 0;

                if (DiscountCode != null)
                {
                    // Check if DiscountCode matches any key in _discountCodes
                    var matchingDiscount = _discountCodes.FirstOrDefault(x => x.Key.ToLower() == DiscountCode.ToLower());
                    if (matchingDiscount.Key != null)
                    {
                        discountPercent = matchingDiscount.Value;
                        DiscountText = $"{discountPercent}% discount applied";
                        ShowValidCode = System.Windows.Visibility.Visible; // Show valid discount code
                    }
                }

                // Calculate total cost and apply discount if available
                try
                {
                    TotalCost = AnnualCost * Quantity;
                    // The whole-number percent multiplies the nullable double before dividing, so
                    // 15% of 199 gives 29.85 with no integer truncation.
                    TotalCost = TotalCost - (TotalCost * discountPercent / 100);
                }
                catch (Exception)
                {
                    // If AnnualCost is not yet initialized, then TotalCalc will return an error; swallow the error and wait for correct value to be loaded.
                }
            }
        }

        /// <summary>
        /// Post load of cloud variables
        /// </summary>
        private void UpdateCloudProps()
        {
            // Runs from the premium-tab fetch continuation. The AnnualCost setter enables ordering
            // once a price arrives, and the total is recomputed against the refreshed codes.
            AnnualCost = _swAddin.AppSettingsFromCloud.annualCost;
            _discountCodes = _swAddin.AppSettingsFromCloud.discountCodes;
            DisplayLoadingPriceIcon = false;

            // Calculate Total
            CalculateTotalCost();
        }

        private async void ExecuteCreateOrder(object obj)
        {
            // The loading icon set here is cleared by DisableOrderControls once the payment page
            // has loaded.
            DisplayLoadingCheckoutIcon = true;
            (string orderId, string approveUrl) = await CreateOrderAsync();

            // Must be stored before the web view command runs, because that command serializes
            // _orderId into the payload it posts to the page.
            _orderId = orderId;

            // Launch the YourPaymentForm to capture payment and complete order
            InitializeWebViewCommand?.Execute(PaymentWebView);
        }

        /// <summary>
        /// Posts a JSON body with product and price to CREATE_ENDPOINT under API_BASE_URL and
        /// returns the id and approve_url fields of the reply. Example: a total of 239.996 is sent
        /// as 240. TotalCost must have a value, and a non-success status throws from
        /// EnsureSuccessStatusCode and propagates to the caller.
        /// </summary>
        public async Task<(string orderId, string approveUrl)> CreateOrderAsync()
        {
            double totalForPayment = _totalCost.Value;
            totalForPayment = Math.Round(totalForPayment, 2);

            var orderData = new JObject
            {
                ["product"] = _appName,
                ["price"] = totalForPayment
            };

            try
            {
                var content = new StringContent(orderData.ToString(), System.Text.Encoding.UTF8, "application/json");

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(API_BASE_URL);
                    var response = await client.PostAsync(CREATE_ENDPOINT, content);

                    response.EnsureSuccessStatusCode();
                    var orderResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // A missing field comes back as null rather than throwing.
                    return (orderResponse.Value<string>("id"), orderResponse.Value<string>("approve_url"));
                }
            }
            catch (Exception)
            {
                throw; // Re-throw the exception to indicate failure to the caller
            }
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommandPay, so the navigation and message
        /// handlers are attached again every time the command is fetched and run.
        /// </summary>
        public ICommand InitializeWebViewCommand
        {
            get
            {
                return new RelayCommandPay<WebView2>(async (webView) =>
                {
                    if (webView == null)
                    {
                        webView = new WebView2();
                    }

                    // Check if CoreWebView2 is already initialized
                    if (webView.CoreWebView2 == null)
                    {
                        // Initialize WebView2 environment
                        string newWritableLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DimIQ", "WebView2");
                        // The WebView2 user data folder is a folder under local application data,
                        // passed as the second argument of CreateAsync.
                        var environment = await CoreWebView2Environment.CreateAsync(null, newWritableLocation, null);

                        // Initialize WebView2 control
                        await webView.EnsureCoreWebView2Async(environment);
                    }

                    // Clearing cookies before navigating means each checkout starts without a
                    // stored session left from a previous one.
                    webView.CoreWebView2.CookieManager.DeleteAllCookies();

                    // Set the source of the WebView2 control to the page where the PayPal buttons are defined
                    string myAppUrl = API_BASE_URL + AUTHENTICATE_ENDPOINT;
                    webView.Source = new Uri(myAppUrl);

                    // Serialize orderId to JSON payload
                    var orderPayload = JsonConvert.SerializeObject(new { orderId = _orderId });

                    // Wait until the page is loaded, then set the orderId via JavaScript
                    webView.NavigationCompleted += (s, e) =>
                    {
                        // NavigationCompleted fires after every navigation, so the order id is
                        // re-sent and the order controls disabled whenever the page navigates.
                        webView.CoreWebView2.PostWebMessageAsJson(orderPayload);
                        DisableOrderControls();
                    };

                    // Handle WebMessageReceived event to receive the payment result and license
                    webView.WebMessageReceived += (s, e) =>
                    {
                        // The message text is parsed as JSON into a dynamic object, so the field
                        // lookups below are resolved at run time.
                        var message = e.TryGetWebMessageAsString();

                        // Deserialize the JSON message
                        dynamic data = JsonConvert.DeserializeObject(message);

                        bool captureSuccessful = false;

                        // Check for the expected status ("success")
                        if (data.status == "success")
                        {
                            // Extract additional details from the payload
                            string paypalOrderId = data.paypal.id;  // Not used
                            // The payer email is optional in the payload and becomes null when
                            // payer is absent.
                            string payee = data.paypal.payer?.email_address;

                            // Handle PayPal Capture Response
                            captureSuccessful = HandlePayPalCaptureResponse(message);

                            if (captureSuccessful)
                            {
                                // The key is created for the payer's email with the remaining
                                // purchased days plus 365. A created key triggers an activation
                                // log call that is not awaited, and a failure shows the toast text
                                // returned in licenseInfo.
                                NewLicenseInfo licenseInfo = DimIqLicenseManager.CreatePurchasedKey(_swAddin.APPNAME, _licenseDaysRemaining + 365, "", payee, "");
                                if (licenseInfo.KeyCreated)
                                {
                                    CloudAppSettings.LogActivationAsync(_swAddin.APPNAME, payee);
                                }
                                else
                                {
                                    HelperMethods.ShowToast(licenseInfo.NotifyTitle, licenseInfo.NotifyMessage, NotificationType.Error);
                                }
                            }
                        }
                        else
                        {
                            // This text is kept when the lookup of paypal details throws.
                            string errorDetails = "Unable to contact server";
                            try
                            {
                                errorDetails = data.paypal.details?.description;
                            }
                            catch (Exception)
                            {
                            }
                            
                            HelperMethods.ShowToast($"Purchase Failed", $"{errorDetails}", NotificationType.Error);
                        }

                        // Use the captureSuccessful flag to update the UI accordingly
                        UpdatePaymentResult(captureSuccessful);
                    };
                });
            }
        }

        /// <summary>
        /// Handle the JSON response from the server and determine whether capture was successful.
        /// </summary>
        /// <param name="jsonBody">Raw JSON string returned by PayPal's capture endpoint.</param>
        /// <returns>True if the transaction status is "COMPLETED"; otherwise, false.</returns>
        public bool HandlePayPalCaptureResponse(string jsonBody)
        {
            // Clear previous properties
            PaymentFailedDetails = null;
            // Both outputs are cleared first so a reason or debug id from a previous attempt
            // cannot remain.
            PayPalDebugId = null;

            // Basic validation
            if (string.IsNullOrWhiteSpace(jsonBody))
            {
                PaymentFailedDetails = "Payment failed: empty response from PayPal.";
                return false;
            }

            try
            {
                // Any parse or lookup exception lands in the catch at the end and gives a generic
                // failure message.
                var json = JObject.Parse(jsonBody);

                // Debug id
                PayPalDebugId = (string)json.SelectToken("debug_id") ?? (string)json.SelectToken("paypal.debug_id");

                // Check PayPal status fields (normalized to upper-case)
                string paypalStatus = (string)json.SelectToken("paypal.status") ?? (string)json.SelectToken("status");
                // The status is taken from paypal.status if present, else from the top-level
                // status.
                if (!string.IsNullOrEmpty(paypalStatus)) paypalStatus = paypalStatus.ToUpperInvariant();

                // The recursive path collects the status of every capture at any depth. Example:
                // {"paypal":{"status":"PENDING","purchase_units":[{"payments":{"captures":[{"status":"COMPLETED"}]}}]}}
                // returns true because one capture is completed.
                var captureStatuses = json.SelectTokens("$..captures[*].status").Select(t => t.ToString().ToUpperInvariant()).ToList();

                // Success if overall status or any capture is COMPLETED
                if (string.Equals(paypalStatus, "COMPLETED", StringComparison.OrdinalIgnoreCase)
                    || captureStatuses.Any(s => string.Equals(s, "COMPLETED", StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }

                // If not completed, try to extract a user-friendly reason
                // 1) Look for status_details.reason in captures
                string reason = null;
                // status_details may come back as an array or as an object; the first entry's
                // reason is used, else its description.
                var statusDetails = json.SelectToken("$..captures[*].status_details");
                if (statusDetails != null && statusDetails.Type == JTokenType.Array)
                {
                    var first = ((JArray)statusDetails).First;
                    if (first != null)
                    {
                        reason = (string)first["reason"] ?? (string)first["description"];
                    }
                }
                else if (statusDetails != null && statusDetails.Type == JTokenType.Object)
                {
                    reason = (string)statusDetails["reason"] ?? (string)statusDetails["description"];
                }

                // 2) Check top-level details array
                if (string.IsNullOrEmpty(reason))
                {
                    // Tried in order: the first detail's description, then its issue, then
                    // message, error_description and name.
                    reason = (string)json.SelectToken("details[0].description")
                             ?? (string)json.SelectToken("details[0].issue")
                             ?? (string)json.SelectToken("message")
                             ?? (string)json.SelectToken("error_description")
                             ?? (string)json.SelectToken("name");
                }

                // 3) Fall back to mapped status messages
                if (string.IsNullOrEmpty(reason))
                {
                    // A capture status is preferred over the overall status when mapping to text.
                    if (captureStatuses.Count > 0)
                    {
                        string first = captureStatuses.First();
                        reason = MapStatusToUserMessage(first);
                    }
                    else if (!string.IsNullOrEmpty(paypalStatus))
                    {
                        reason = MapStatusToUserMessage(paypalStatus);
                    }
                }

                if (string.IsNullOrEmpty(reason))
                {
                    reason = "Payment could not be completed. Please try again.";
                }

                PaymentFailedDetails = reason;
                return false;
            }
            catch
            {
                PaymentFailedDetails = "Payment failed: unable to process PayPal response.";
                return false;
            }
        }

        /// <summary>
        /// Turns a payment status into fixed user text. Case is normalized first, so "declined"
        /// maps the same as "DECLINED", and empty or unknown statuses get the generic retry
        /// message.
        /// </summary>
        private string MapStatusToUserMessage(string status)
        {
            if (string.IsNullOrEmpty(status))
            {
                return "Payment could not be completed. Please try again.";
            }

            status = status.ToUpperInvariant();

            switch (status)
            {
                case "FAILED":
                    return "Payment failed. Please try another payment method.";
                case "VOIDED":
                    return "Payment was voided and could not be completed.";
                case "PAYER_ACTION_REQUIRED":
                    return "Payment could not be completed. Please confirm your PayPal account or try another payment method.";
                case "PENDING":
                    return "Payment is pending. Please check your account.";
                case "DECLINED":
                    return "Payment was declined. Please try another payment method.";
                default:
                    return "Payment could not be completed. Please try again.";
            }
        }

        /// <summary>
        /// Called once the payment page has loaded, so quantity, code and total cannot change while
        /// the page holds the order.
        /// </summary>
        private void DisableOrderControls()
        {
            QuantityBoxEnabled = false;
            DiscountCodeEnabled = false;
            DisplayLoadingCheckoutIcon = false;
            OrderButtonEnabled = false;
            PurchaseDetailsExpanded = false;
        }
        private void UpdatePaymentResult(bool success)
        {
            // Hides the web view and shows the success or the failure panel according to the
            // capture result.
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

        private void ExecuteShowLicenseTab(object obj)
        {
            // Reveals the license tab and selects it.
            LicenseTabVisible = Visibility.Visible;
            LicenseTabSelected = true;
        }

        private void ExecuteActivateLicense(object obj)
        {
            // Both activation and deactivation re-run the license check so the icons, message and
            // premium panels reflect the outcome.
            DimIqLicenseManager.ActivateLicense(LicenseKey);
            CheckLicenseAndUpdateLicenseTab();
        }

        private void ExecuteDeactivateLicense(object obj)
        {
            DimIqLicenseManager.DeactivateLicense(LicenseKey);
            CheckLicenseAndUpdateLicenseTab();
        }

        /// <summary>
        /// Validates against the server whenever a key is present (validateLocal false), replacing
        /// the add-in's license info, _validLicense and the message. Without a key, the
        /// _validLicense set in the constructor stands.
        /// </summary>
        private void CheckLicenseAndUpdateLicenseTab()
        {
            // Only validate if not previously validated. Swallow errors due to server timeouts
            if (LicenseKey != "" && LicenseKey != null)
            {
                _swAddin.DimIqLicenseInfo = DimIqLicenseManager.ValidateLicenseKey(new LicenseKeys { PurchKey = LicenseKey }, validateLocal: false, _appName);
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
                // The invalid icon appears only when a key was entered, so with no key neither
                // icon shows.
                if (LicenseKey != "" && LicenseKey != null) { InvalidLicenseIcon = Visibility.Visible; };
                // The purchase panel is now shown, so its total is computed from the current
                // price, quantity and code.
                CalculateTotalCost();
            }
        }
    }
}
