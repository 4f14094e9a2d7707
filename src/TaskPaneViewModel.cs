using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DimIQ.Licensing;
using DimIQ.Models;
using DimIQ.Swx;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;

namespace DimIQ
{
    /// <summary>
    /// The task pane of one drawing: its check results, the tolerance class, and the drawing check and
    /// inspection balloon commands. Without a licence the drawing check is limited per day and inspection
    /// balloons are not added.
    /// </summary>
    public class TaskPaneViewModel : ViewModelBase
    {
        private const string DEFAULT_BUTTON_TEXT = "Check Drawing";

        private readonly SwAddin _swAddin;
        private readonly ModelDoc2 _swDwg;
        private ObservableCollection<CheckIssueModel> _checkResults = new ObservableCollection<CheckIssueModel>();
        private string _tolClass = ToleranceModel.DEFAULT_TOL;
        private bool _tolCheck;
        private bool _checkButtonEnabled = true;
        private bool _validLicense;
        private bool _resetSequence;

        public TaskPaneViewModel(SwAddin swAddin, DrawingEventHandler docHandler, ModelDoc2 swDwg, bool suppressIncompleteCheckToast)
        {
            _swAddin = swAddin;
            _swDwg = swDwg;

            CheckDrawingCommand = new ViewModelCommand(ExecuteCheckDrawing);
            FullCheckCommand = new ViewModelCommand(ExecuteFullCheck);
            AddInspBalloonsCommand = new ViewModelCommand(_ => RunInspBalloons(updatePosOnly: false));
            UpdateInspBalloonsCommand = new ViewModelCommand(_ => RunInspBalloons(updatePosOnly: true));
            RemoveInspBalloonsCommand = new ViewModelCommand(_ => { if (SwxMethods.General.ActiveDocIsDwg(_swDwg)) InspectionBalloons.RemoveAllBalloons(_swAddin, _swDwg); });
            ToggleInspLayerCommand = new ViewModelCommand(_ => InspectionBalloons.ToggleLayerVisibility(_swDwg));

            UpdateLicense(swAddin.DimIqLicenseInfo);
            // A licensed drawing is checked as soon as its pane opens; without a licence each check is counted,
            // so it waits for the button.
            if (_validLicense) RunCheck(suppressIncompleteCheckToast);
        }

        public ObservableCollection<CheckIssueModel> CheckResults
        {
            get => _checkResults;
            set { _checkResults = value; OnPropertyChanged(nameof(CheckResults)); }
        }

        /// <summary>The component tolerance class that the tolerance check compares against.</summary>
        public string TolClass
        {
            get => _tolClass;
            set { _tolClass = value; OnPropertyChanged(nameof(TolClass)); }
        }

        public string[] TolClasses { get; } = Enum.GetNames(typeof(ToleranceClass));

        /// <summary>Whether the tolerance check is switched on, which shows the tolerance class.</summary>
        public bool TolCheck
        {
            get => _tolCheck;
            set { _tolCheck = value; OnPropertyChanged(nameof(TolCheck)); }
        }

        public Dictionary<string, CriticalityLevel_e> SeverityLevels => _swAddin.SeverityLevels;

        public bool CheckButtonEnabled
        {
            get => _checkButtonEnabled;
            set { _checkButtonEnabled = value; OnPropertyChanged(nameof(CheckButtonEnabled)); OnPropertyChanged(nameof(CheckButtonText)); }
        }

        public string CheckButtonText => _checkButtonEnabled ? DEFAULT_BUTTON_TEXT : "Checking...";

        public bool ValidLicense
        {
            get => _validLicense;
            private set { _validLicense = value; OnPropertyChanged(nameof(ValidLicense)); }
        }

        public bool InspDimsOnly
        {
            get => AppSettings.GetRegValueBool(AppSettings.INSPECTION_ONLY, true);
            set { AppSettings.SetRegValue(AppSettings.INSPECTION_ONLY, value); OnPropertyChanged(nameof(InspDimsOnly)); }
        }

        public bool InspOmitBasic
        {
            get => AppSettings.GetRegValueBool(AppSettings.OMIT_BASIC, true);
            set { AppSettings.SetRegValue(AppSettings.OMIT_BASIC, value); OnPropertyChanged(nameof(InspOmitBasic)); }
        }

        public bool InspOmitRef
        {
            get => AppSettings.GetRegValueBool(AppSettings.OMIT_REF, true);
            set { AppSettings.SetRegValue(AppSettings.OMIT_REF, value); OnPropertyChanged(nameof(InspOmitRef)); }
        }

        /// <summary>When set, the next add renumbers every inspection balloon from 1.</summary>
        public bool ResetSequence
        {
            get => _resetSequence;
            set { _resetSequence = value; OnPropertyChanged(nameof(ResetSequence)); }
        }

        public string ResetSequenceTip => StandardMessages.ResetSequenceTip;
        public string FullCheckTip => StandardMessages.FullCheckTip;

        public ICommand CheckDrawingCommand { get; }
        public ICommand FullCheckCommand { get; }
        public ICommand AddInspBalloonsCommand { get; }
        public ICommand UpdateInspBalloonsCommand { get; }
        public ICommand RemoveInspBalloonsCommand { get; }
        public ICommand ToggleInspLayerCommand { get; }

        public void UpdateLicense(DimIqLicenseInfo licenseInfo)
        {
            ValidLicense = licenseInfo != null && (licenseInfo.ActivePurch || licenseInfo.ActiveTrial);
        }

        /// <summary>Checks the drawing from its stored data, once the daily limit allows it.</summary>
        public void ExecuteCheckDrawing(object obj)
        {
            if (!ValidLicense && !CountCheckWithinDailyLimit())
            {
                HelperMethods.ShowToast("Dim IQ Check Limit", StandardMessages.CheckLimit, NotificationType.Warning,
                    () => _swAddin.OpenDimIqPremium());
                return;
            }
            RunCheck(false);
        }

        /// <summary>Reads every sheet again, then checks the drawing; a part or an assembly has nothing to read.</summary>
        private void ExecuteFullCheck(object obj)
        {
            if (!SwxMethods.General.ActiveDocIsDwg(_swDwg)) return;
            var drawingData = SwxMethods.ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _swAddin._xmlDrawingData);
            var allSheets = Enumerable.Range(1, ((DrawingDoc)_swDwg).GetSheetCount()).ToList();
            CheckMethods.ActivateAndCheckSheets(_swDwg, _swAddin, allSheets, _swAddin.Tolerances, ref drawingData,
                ref _swAddin._xmlDrawingData, this, ValidLicense);
        }

        private void RunCheck(bool suppressIncompleteCheckToast)
        {
            CheckButtonEnabled = false;
            try
            {
                var maxIgnoreLevel = (CriticalityLevel_e)AppSettings.GetRegValueInt(AppSettings.MAX_IGNORE_LVL, (int)CriticalityLevel_e.Low);
                var results = CheckMethods.GetDrawingIssueMessages(_swDwg, suppressIncompleteCheckToast, _swAddin, this, maxIgnoreLevel);
                // null: the check waits behind the incomplete-check toast, whose click checks again.
                if (results != null) CheckResults = new ObservableCollection<CheckIssueModel>(results);
            }
            finally
            {
                CheckButtonEnabled = true;
            }
        }

        /// <summary>Counts a check of the day in the user settings, so the count holds across starts; false once the cloud's manual check limit is reached.</summary>
        private bool CountCheckWithinDailyLimit()
        {
            var settings = Properties.Settings.Default;
            if (!HelperMethods.IsSameUsageDate())
            {
                settings.ChecksToday = 0;
                settings.UsageDate = DateTime.Today.ToString();
            }
            if (settings.ChecksToday >= _swAddin.AppSettingsFromCloud.manualCheckLimit) return false;
            settings.ChecksToday++;
            settings.Save();
            return true;
        }

        private void RunInspBalloons(bool updatePosOnly)
        {
            if (!SwxMethods.General.ActiveDocIsDwg(_swDwg)) return;
            if (!ValidLicense)
            {
                HelperMethods.ShowToast("Dim IQ Premium", StandardMessages.InspBalloonLimit, NotificationType.Information,
                    () => _swAddin.OpenDimIqPremium());
                return;
            }
            bool resetOrder = ResetSequence && !updatePosOnly;
            InspectionBalloons.AddInspectionBalloons(_swAddin, _swDwg, InspDimsOnly, InspOmitBasic, InspOmitRef, resetOrder, updatePosOnly);
            InspectionBalloons.SetLayerVisible(_swDwg);
            ResetSequence = false;
        }
    }
}
