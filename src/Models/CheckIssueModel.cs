/*
 * Holds one reported check issue for display: its message, title, image path, severity and a
 * collection of detail entries, with most setters calling OnPropertyChanged so bound views can
 * refresh. Setting IssueType to Spelling marks every detail already in IssueDetails as addable to
 * the dictionary, so the details must be filled in before the type is assigned.
 */
using System.Collections.ObjectModel;

namespace DimIQ.Models
{
    public class CheckIssueModel : ViewModelBase
    {
        private string _message;
        /// <summary>
        /// Starts as an empty collection, so IssueDetails is non-null unless a caller assigns null.
        /// </summary>
        private ObservableCollection<IssueDetails> _issueDetails = new ObservableCollection<IssueDetails>();
        private string _title;
        string _toolTip;
        string _imagePath;
        private IssueType_e _issueType;
        private IssueId _issueId;
        private bool _isExpanded;

        public CriticalityLevel_e Severity { get; set; }
        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }
        public ObservableCollection<IssueDetails> IssueDetails
        {
            get { return _issueDetails; }
            set
            {
                _issueDetails = value;
                OnPropertyChanged(nameof(IssueDetails));
            }
        }
        public string Title { get => _title; set { _title = value; OnPropertyChanged(nameof(Title)); } }
        public string ToolTip { get => _toolTip; set { _toolTip = value; } }
        public string ImagePath
        {
            get => _imagePath;
            set
            {
                _imagePath = value;
                OnPropertyChanged(nameof(ImagePath));
            }
        }
        public IssueType_e IssueType
        {
            get => _issueType;
            set
            {
                _issueType = value;
                // Only details present at this moment are flagged. Details added later, or a
                // replacement collection, keep whatever CanAddToDictionary value they already
                // have, and setting another type never clears the flag.
                if (IssueType == IssueType_e.Spelling)
                {
                    foreach (IssueDetails detail in IssueDetails)
                    {
                        detail.CanAddToDictionary = true;
                    }
                }
            }
        }
        public IssueId IssueId { get => _issueId; set => _issueId = value; }
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public bool RequiresFullCheck { get; set; }
    }
}
