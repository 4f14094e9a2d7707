/*
 * View model for one issue found in a drawing check; the user can ignore the issue, add its word
 * to the spelling dictionary, or zoom to it. Setting IsIgnored starts a background thread that
 * rewrites the ignore list stored in the drawing's XML data. That thread works under a lock shared
 * by all issues and holds the add-in's sheet-reading flags while it runs. Setting AddToDictionary
 * rewrites the semicolon-joined dictionary in the registry straight away. The zoom command picks a
 * General zoom routine by issue type and shows a toast when nothing is found.
 */
using DimIQ.SwxMethods;
using Notification.Wpf;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;

namespace DimIQ.Models
{
    public class IssueDetails : ViewModelBase
    {
        private ModelDoc2 _swDwg;
        private Details _issueDetails;
        private IssueType_e _issueType;
        private string _issueTitle;
        private IssueId _issueId;
        private CriticalityLevel_e _maxIgnoreLevel;
        private CriticalityLevel_e _severity;
        private SwAddin _swAddin;
        private Dictionary<string, string> _xmlDrawingData;
        /// <summary>
        /// True while this instance writes its ignore change. This flag belongs to each instance,
        /// whereas IgnoreLock is static and shared by all of them.
        /// </summary>
        private bool _settingIgnoreStatus;
        private static readonly object IgnoreLock = new object();
        public bool CanZoomTo
        {
            get => _canZoomTo;
            set => _canZoomTo = value;
        }

        public bool CanIgnore { get; set; } = true;
        public string IssueText
        {
            get => _issueText;
            set => _issueText = value;
        }

        public bool IsIgnored
        {
            get { return _isIgnored; }
            set
            {
                _isIgnored = value;
                // Each change starts its own thread. The lambda reads _isIgnored when the thread
                // runs, so it writes whatever value is current at that moment. The
                // property-changed event is raised at once, before the write finishes.
                Thread t = new Thread(() => SetIgnored(_isIgnored)); t.Start();
                OnPropertyChanged(nameof(IsIgnored));
            }
        }

        public bool CanAddToDictionary
        {
            get => _canAddToDictionary;
            set => _canAddToDictionary = value;
        }
        public bool AddToDictionary
        {
            get => _addToDictionary;
            set
            {
                _addToDictionary = value;
                // Unlike IsIgnored, the registry write happens synchronously on the calling
                // thread.
                AddWordToDictionary(_addToDictionary);
                OnPropertyChanged(nameof(AddToDictionary));
            }
        }


        /// <summary>
        /// The dictionary is a reference type, so the stored field points to the caller's instance
        /// rather than a copy of it.
        /// </summary>
        public IssueDetails(SwAddin swAddin, ModelDoc2 swDwg, IssueId issueId, 
                            IssueType_e issueType, string issueTitle, 
                            Details issueDetails, 
                            CriticalityLevel_e severity, CriticalityLevel_e maxIgnoreLevel, 
                            ref Dictionary<string, string> xmlDrawingData)
        {
            _issueDetails = issueDetails;
            _issueType = issueType;
            _issueTitle = issueTitle;
            _issueId = issueId;
            _maxIgnoreLevel = maxIgnoreLevel;
            _severity= severity;
            _swAddin = swAddin;
            _swDwg = swDwg;
            _xmlDrawingData = xmlDrawingData;

            // Issues more severe than maxIgnoreLevel cannot be ignored. The enums are compared by
            // their underlying values, so an issue whose severity equals the level stays
            // ignorable.
            if (_severity > _maxIgnoreLevel) CanIgnore = false;

            ZoomToItemCommand = new ViewModelCommand(ExecuteZoomToItem);
        }

        public IssueDetails(SwAddin swAddin, ModelDoc2 swDwg, IssueId issueId,
                            IssueType_e issueType, string issueTitle,
                            string issueDetails,
                            CriticalityLevel_e severity, CriticalityLevel_e maxIgnoreLevel,
                            ref Dictionary<string, string> xmlDrawingData)
        {
            // The text becomes Details.Item alone; SheetName and ViewName stay unset, so an
            // ignored item built from this issue records no sheet or view.
            _issueDetails = new Details { Item = issueDetails };
            _issueType = issueType;
            _issueTitle = issueTitle;
            _issueId = issueId;
            _maxIgnoreLevel = maxIgnoreLevel;
            _severity = severity;
            _swAddin = swAddin;
            _swDwg = swDwg;
            _xmlDrawingData = xmlDrawingData;

            if (_severity > _maxIgnoreLevel) CanIgnore = false;

            ZoomToItemCommand = new ViewModelCommand(ExecuteZoomToItem);
        }

        private void AddWordToDictionary(bool addToDictionary)
        {
            // Adds the word only if it is absent and removes it only if it is present, then writes
            // the whole list back even when nothing changed. For example, foo and bar plus baz is
            // stored as "foo;bar;baz".
            List<string> dict = HelperMethods.GetLocalDictionaryItems();
            if (addToDictionary && !dict.Contains(_issueDetails.Item))
            {
                dict.Add(_issueDetails.Item);
            }
            if(!addToDictionary && dict.Contains(_issueDetails.Item))
            {
                dict.Remove(_issueDetails.Item);
            }

            // Write to registry
            AppSettings.SetRegValue("Dictionary", string.Join(";", dict), true);
        }


        private void SetIgnored(bool isIgnored)
        {
            // One ignore change at a time across all issues: each reads, changes and writes back
            // the whole ignore list, so two at once would lose one of the changes.
            lock (IgnoreLock)
            {
                // Loops while pumping messages until no sheet read, sheet-order check or ignore
                // write is running. It then claims all three flags, so those operations wait for
                // this write to finish.
                do
                { Application.DoEvents(); }
                while (_swAddin.ReadingSheetData || _swAddin.CheckingSheetOrder || _settingIgnoreStatus);

                _swAddin.ReadingSheetData = true;
                _swAddin.CheckingSheetOrder = true;
                _settingIgnoreStatus = true;

                try
                {
                    DrawingData xmlData = ThirdPartyStorage.ReadXMLDrawingData(_swDwg, ref _xmlDrawingData);
                    // A drawing with no stored ignore list starts from an empty one.
                    if (xmlData.IgoredItemDetails == null)
                    {
                        xmlData.IgoredItemDetails = new IgoredItemDetails[] { };
                    }

                    var ignoredItems = xmlData.IgoredItemDetails.ToList();
                    // A skipped letter's IssueText is its letter alone, while its ignored item keeps the view and sheet of the item after the gap.
                    var existingItem = ignoredItems.FirstOrDefault(x => (x.ToString() == this.IssueText || x.Item == this.IssueText) && x.IssueType == this._issueType.ToString());

                    // Ignoring an item that is already in the list adds nothing, but the list is
                    // still written back.
                    if (isIgnored && existingItem == null)
                    {
                        IgoredItemDetails ignoredItem = new IgoredItemDetails
                        {
                            Item = this._issueDetails.Item,
                            SheetName = this._issueDetails.SheetName,
                            ViewName = this._issueDetails.ViewName,
                            IssueType = _issueType.ToString(),
                            IssueTitle = this._issueTitle
                        };

                        ignoredItems.Add(ignoredItem);
                    }
                    else if (!isIgnored)
                    {
                        try
                        {
                            // When nothing matched, existingItem is null and Remove finds nothing,
                            // so the list is written back unchanged.
                            ignoredItems.Remove(existingItem);
                        }

                        catch (Exception ex)
                        { }
                    }

                    xmlData.IgoredItemDetails = ignoredItems.ToArray();
                    // Changes reach the drawing only when the whole list is serialized and written
                    // back through the shared dictionary.
                    var xmlString = XmlData.SerializeXMLDrawingData(xmlData);

                    ThirdPartyStorage.WriteDataToDictionary(_swDwg, xmlString, ref _xmlDrawingData);

                    _settingIgnoreStatus = false;
                }
                catch (Exception ex)
                {
                    // Errors appear as a toast with both the outer and the inner message, and the
                    // finally block still releases the flags.
                    HelperMethods.ShowToast("Dim IQ Error", ex.Message + Environment.NewLine + ex.InnerException?.Message, NotificationType.Error);
                }
                finally
                {
                    _swAddin.ReadingSheetData = false;
                    _swAddin.CheckingSheetOrder = false;
                    _settingIgnoreStatus = false;
                }
            }
        }

        public ICommand ZoomToItemCommand { get; set; }
        private bool _canZoomTo { get; set; }
        string _issueText;
        private bool _isIgnored;
        private bool _canAddToDictionary;
        private bool _addToDictionary;

        public void ExecuteZoomToItem(object obj)
        {
            bool zoomedToItem = false;
            // Any existing selection is cleared whether or not the zoom that follows succeeds.
            _swDwg.ClearSelection2(true);

            if(_issueType == IssueType_e.Datum)
            {
                zoomedToItem = General.ZoomToDatumOrTarget(_swDwg, _issueDetails);
            }

            else if(_issueType == IssueType_e.Dim)
            {
                // Dimension issues fall back to a geometric tolerance search when no dimension
                // matches.
                zoomedToItem = General.ZoomToDim(_swDwg, _issueDetails);

                if(!zoomedToItem)
                {
                    zoomedToItem = General.ZoomToGTol(_swDwg, _issueDetails);
                }
            }

            else if (_issueType == IssueType_e.Spelling)
            {
                // Spelling issues look in annotations first and fall back to tables.
                zoomedToItem = General.ZoomToAnn(_swDwg, _issueDetails);

                if (!zoomedToItem)
                {
                    zoomedToItem = General.ZoomToTable(_swDwg, _issueDetails);
                }
            }

            else if (_issueType == IssueType_e.Table)
            {
                // Balloon overrides are zoomed as annotations; every other table issue goes to the
                // table.
                if (_issueId == IssueId.BalloonOverride)
                {
                    zoomedToItem = General.ZoomToAnn(_swDwg, _issueDetails);
                }

                else
                {
                    zoomedToItem = General.ZoomToTable(_swDwg, _issueDetails);
                }

            }

            else if (_issueType == IssueType_e.View)
            {
                zoomedToItem = General.ZoomToView(_swDwg, _issueDetails);
            }



            // Issue types without a branch above leave zoomedToItem false, so they also show this
            // toast.
            if (!zoomedToItem)
            {
                HelperMethods.ShowToast("Zoom To error", "The selected item could not be found", NotificationType.Information);
            }
        }
    }
}
