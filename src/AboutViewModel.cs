/*
 * Backs an About view: it stores the application name and a "v"-prefixed version for binding. It
 * raises OnRequestClose when its close command runs, and shows an information message box built by
 * StandardMessages for the application name.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DimIQ
{
    public class AboutViewModel : ViewModelBase
    {
        private string _applicationName;
        private string _versionNumber;
        private string _licenseInfoMessage;

        public AboutViewModel(string applicationName, string versionNumber)
        {
            ApplicationName = applicationName;
            VersionNumber = versionNumber;

            // Both commands wrap private handlers through ViewModelCommand, and neither handler
            // reads the object parameter passed by the view.
            CloseAbout = new ViewModelCommand(ExecuteCloseAbout);
            ShowAboutCommand = new ViewModelCommand(ExecuteShowAboutCommand);
        }

        private void ExecuteCloseAbout(object obj)
        {
            OnRequestClose(this, new EventArgs());
        }

        public event EventHandler OnRequestClose;

        public ICommand CloseAbout { get; }

        public ICommand CheckForUpdatesCommand { get; }

        public string ApplicationName
        {
            get => _applicationName;
            set => _applicationName = value;
        }

        public string VersionNumber
        {
            get => _versionNumber;
            // The setter prepends "v", so passing "1.2.1" stores "v1.2.1".
            set => _versionNumber = "v" + value;
        }

        public string LicenseInfoMessage
        {
            get => _licenseInfoMessage;
            set => _licenseInfoMessage = value;
        }

        public ICommand ShowAboutCommand { get; }

        private void ExecuteShowAboutCommand(object obj)
        {
            MessageBox.Show(StandardMessages.GetAboutInfo(ApplicationName), ApplicationName, MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
