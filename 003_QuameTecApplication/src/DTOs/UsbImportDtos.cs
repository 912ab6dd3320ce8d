/*
 * Describes offline packages found on drives and the result of importing one.
 * DetectedOfflinePackageDto pairs fixed manifest and drive details with selection and
 * import-progress state, and that state raises PropertyChanged so a bound view updates as the
 * values change. ImportOfflinePackageResultDto reports success and a message.
 */
using System.ComponentModel;

namespace QuameTec.Application.DTOs
{
    public sealed class DetectedOfflinePackageDto : INotifyPropertyChanged
    {
        bool _isSelected;
        bool _isImporting;
        double _importProgressPercent;
        string _importPhaseMessage;
        bool? _hasImportSucceeded;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler to a local first, so a subscriber removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Manifest and drive details are plain auto-properties that raise no change notification,
        /// so later changes to them do not reach bindings.
        /// </summary>
        public string DriveLetter { get; set; }
        public string RootPath { get; set; }
        public string PackageId { get; set; }
        public string Title { get; set; }
        public int FormatVersion { get; set; }
        public string Board { get; set; }
        public string Medium { get; set; }
        public string Standard { get; set; }
        public string Subject { get; set; }
        public string Chapter { get; set; }
        public int FileCount { get; set; }
        public long TotalSizeBytes { get; set; }
        public bool IsManifestReadable { get; set; }
        public bool IsSignatureVerified { get; set; }
        public string StatusMessage { get; set; }
        public string UsbBusSpeed { get; set; }
        public bool IsUsb3Capable { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            // The setter raises only when the value actually changes; the other observable
            // properties below follow the same pattern.
            set { if (_isSelected != value) { _isSelected = value; RaisePropertyChanged("IsSelected"); } }
        }

        public bool IsImporting
        {
            get { return _isImporting; }
            set { if (_isImporting != value) { _isImporting = value; RaisePropertyChanged("IsImporting"); } }
        }

        public double ImportProgressPercent
        {
            get { return _importProgressPercent; }
            set { if (_importProgressPercent != value) { _importProgressPercent = value; RaisePropertyChanged("ImportProgressPercent"); } }
        }

        public string ImportPhaseMessage
        {
            get { return _importPhaseMessage; }
            set { if (_importPhaseMessage != value) { _importPhaseMessage = value; RaisePropertyChanged("ImportPhaseMessage"); } }
        }

        /// <summary>
        /// Null until an outcome is set, then true or false.
        /// </summary>
        public bool? HasImportSucceeded
        {
            get { return _hasImportSucceeded; }
            set
            {
                if (_hasImportSucceeded != value)
                {
                    _hasImportSucceeded = value;
                    RaisePropertyChanged("HasImportSucceeded");
                }
            }
        }
    }

    public sealed class ImportOfflinePackageResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
