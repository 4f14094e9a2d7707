/*
 * Records an issue the user chose to ignore, holding its identifiers, text, and view and sheet
 * names as strings; only Checked calls OnPropertyChanged when set.
 */
namespace DimIQ.Models
{
    public class IgnoredIssueModel : ViewModelBase
    {
        private bool _checked;

        public bool Checked
        {
            get => _checked;
            set
            {
                _checked = value;
                OnPropertyChanged(nameof(Checked));
            }
        }
        public string IssueId { get; set; }
        public string IssueType { get; set; }
        public string IssueTitle { get; set; }

        public string IssueText { get; set; }
        public string ViewName { get; set; }
        public string SheetName { get; set; }
    }
}
