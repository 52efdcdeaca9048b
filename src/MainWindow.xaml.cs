/*
 * Runs a window that prepares a removable drive from a Windows install disc, or updates an
 * existing drive, by chaining background workers. startButton_Click picks a procedure from the two
 * combo boxes and the driver check boxes, then starts the first worker. From there each worker's
 * completion handler starts the next stage: format, copy, an optional wim cleanup, adding drivers
 * to boot.wim and then install.wim, and finally either the bootloader or the EFI file copy.
 * BackupOperation tells the copy handler which branch to follow, and the worker fields are created
 * once and reused. The final stage, or any stage that fails, resets the busy bar, stopwatch and
 * action button, and OnClosing refuses to close while a worker is busy.
 */
using Norrano;
using Norrano.SystemManagement;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WindowsImageTool.Works;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

namespace WindowsImageTool{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window{
        #region Public constant definition
        /// <summary>
        /// Consistent formatting for radio button labels
        /// </summary>
        private const string DriveLabelFormat = "{0} ({1})";

        /// <summary>
        /// Consistent formatting for timer
        /// </summary>
        private const string TimeFormat = "{0}:{1:D2}";

        /// <summary>
        /// Consistent formatting for usb drive
        /// </summary>
        private const string UsbDriveFormat = "{0} - {1} Free";

        /// <summary>
        /// no compatible CDRom devices availabled
        /// </summary>
        private const string STR_NO_COMPATIBLE_CDROM_DEVICES = @"No compatible CDRom devices detected";

        /// <summary>
        /// no compatible USB devices availabled
        /// </summary>
        private const string STR_NO_COMPATIBLE_USB_DEVICES = @"No compatible USB devices detected";
        #endregion Public constant definition

        #region Private member variables
        /// <summary>
        /// Formats the destination and records the drive pair given to SetActiveDrive. The format
        /// completion handler reads SourceDrive and DestinationDrive back from this instance to
        /// start the copy, so it must stay the same object for the whole run.
        /// </summary>
        private FormatDiskBackgroundWorker m_formatDiskBackgroundWorker;
        /// <summary>
        /// Created on the first copy and reused afterwards. Its ProgressChanged carries a
        /// percentage that goes to the progress bar; the format and cleanup workers report only a
        /// status text.
        /// </summary>
        private CopyFileBackgroundWorker m_copyFileBackgroundWorker;
        /// <summary>
        /// There are two instances of the same worker type, one per image, so each completion
        /// reaches its own handler. The boot.wim handler starts the install.wim stage, and the
        /// install.wim handler finishes the run. Each is created by its Prepare method and must
        /// exist before its Run method, which otherwise returns NoDevices and starts nothing.
        /// </summary>
        private AddDriversBackgroundWorker m_bootAddDriversBackgroundWorker;
        private AddDriversBackgroundWorker m_installAddDriversBackgroundWorker;
        /// <summary>
        /// Serves as the last stage of a backup without drivers and as the only stage of the
        /// bootloader-only procedure. It is given only the destination path.
        /// </summary>
        private InstallBootloaderBackgroundWorker m_installBootloaderBackgroundWorker;
        /// <summary>
        /// Its IsCleanup result decides whether the cleanup stage runs at all. When cleanup does
        /// run, its completion handler starts the boot.wim driver stage.
        /// </summary>
        private CleanupWimBackgroundWorker m_cleanupWimBackgroundWorker;
        /// <summary>
        /// Ticks once a second to refresh the elapsed-time text from m_stopWatch. BeginStopWatch
        /// creates it only once, so its Tick handler is attached only once.
        /// </summary>
        private DispatcherTimer m_stopWatchDispatcherTimer;
        private DispatcherTimer m_copyProgressDispatcherTimer;
        /// <summary>
        /// Times the current run: BeginStopWatch restarts it, TerminateStopwatch stops it, and the
        /// completion handlers read it for their console timing lines.
        /// </summary>
        private Stopwatch m_stopWatch;
        #endregion Private member variables

        #region Public constructor
        /// <summary>
        /// initialize decalered variables
        /// </summary>
        public MainWindow(){
            // InitializeComponent must run first, because the populate and display calls below use
            // the named controls it creates.
            InitializeComponent();

            // The window starts with no run chosen. BackupOperation stays None until
            // startButton_Click picks a procedure.
            WorkStatus = DriveStatus.NoDevices;
            BackupOperation = BackupProcedureTypes.None;
            // The source list always gets a leading entry with an empty key, and that entry is
            // selected; choosing it leads to the install-only procedures. The destination list is
            // filled but not selected, so EnableButtons keeps start disabled until a drive is
            // picked.
            PopulateCDRomDrives();
            PopulateUsbDrives();
            // The progress grid and stopwatch text stay hidden until a run actually starts.
            ShowProgressStatus(false);
            // Reads the version and window title from AppInformation.xml in the directory returned
            // by WorkingDirectory.
            ShowAppInformation();
        }
        #endregion Public constructor

        #region Public virtual methods
        /// <summary>
        /// override OnClosing()
        /// </summary>
        /// <param name="e">CancelEventArgs</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e){
            #region format disk then closing
            // Closing is refused while any of the six workers is running, so the window cannot
            // close in the middle of a stage. A worker that was never created is null and is
            // skipped. The checks form an else-if chain because one busy worker is enough to set
            // Cancel.
            if ((this.m_formatDiskBackgroundWorker != null) && this.m_formatDiskBackgroundWorker.IsBusy){
                e.Cancel = true;
            }
            #endregion format disk then closing

            #region copy files then closing
            else if ((this.m_copyFileBackgroundWorker != null) && this.m_copyFileBackgroundWorker.IsBusy){
                e.Cancel = true;
            }
            #endregion copy files then closing

            #region add boot.wim's driver then closing
            else if ((this.m_bootAddDriversBackgroundWorker != null) && this.m_bootAddDriversBackgroundWorker.IsBusy){
                e.Cancel = true;
            }
            #endregion add boot.wim's driver then closing

            #region add install.wim's driver then closing
            else if ((this.m_installAddDriversBackgroundWorker != null) && this.m_installAddDriversBackgroundWorker.IsBusy){
                e.Cancel = true;
            }
            #endregion add install.wim's driver then closing

            #region install bootloader then closing
            else if ((this.m_installBootloaderBackgroundWorker != null) && this.m_installBootloaderBackgroundWorker.IsBusy){
                e.Cancel = true;
            }
            #endregion install bootloader then closing

            #region cleanup wim then closing
            else if ((this.m_cleanupWimBackgroundWorker != null) && this.m_cleanupWimBackgroundWorker.IsBusy){
                e.Cancel = true;
            }
            #endregion cleanup wim then closing

            // The base call still runs when Cancel has been set, so Closing subscribers see the
            // refusal.
            base.OnClosing(e);
        }
        #endregion Public virtual methods

        #region Public properties
        /// <summary>
        /// current status of the drive work
        /// </summary>
        public DriveStatus WorkStatus{
            // Every DisplayDriveStatus overload sets this, so it holds the status last shown in
            // the progress text.
            get;
            set;
        }

        /// <summary>
        /// selected backup procedure
        /// </summary>
        public BackupProcedureTypes BackupOperation{
            // startButton_Click sets this to the procedure of the current run, and the copy
            // completion handler reads it to choose the stage after copying. It goes back to None
            // only when startButton_Click catches an exception.
            get;
            set;
        }
        #endregion Public properties

        #region Private event handler
        /// <summary>
        /// Lists the removable drives again. The destination list is replaced and no entry is
        /// reselected in code.
        /// </summary>
        private void refreshDestinationPathButton_Click(object sender, RoutedEventArgs e){
            PopulateUsbDrives();
        }

        /// <summary>
        /// Refresh the UI when the source drive selection changes
        /// </summary>
        private void sourcePathComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e){
            // Both selection handlers only decide again whether start can be enabled. A sender
            // that is not a ComboBox is ignored.
            if (!(sender is ComboBox)){
                return;
            }

            EnableButtons();
        }

        private void destinationPathComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e){
            if (!(sender is ComboBox)){
                return;
            }

            EnableButtons();
        }

        private void actionButton_Click(object sender, RoutedEventArgs e){
            Button objectButton = sender as Button;
            if (objectButton == null){
                return ;
            }

            // One button serves as both Start and Close, and its text decides which. The
            // case-insensitive invariant comparison matches the "Start" text set by SwitchButton.
            // Any other text, such as "Close", closes the window, and OnClosing still refuses
            // while a worker is busy.
            if (string.Compare(objectButton.Content.ToString(), "start", true, CultureInfo.InvariantCulture) == 0){
                // The button shows a disabled Close while the run is set up and while it runs. The
                // controls are locked because later stages read the paths and check boxes from
                // them again, so changing them mid-run would change what those stages do.
                SwitchButton(false, "Close");
                EnableControlObjects(false);

                this.startButton_Click(sender, e);
            }
            else{
                Close();
            }
        }

        private void startButton_Click(object sender, RoutedEventArgs e){
            DriveStatus status = DriveStatus.NoDevices;
            BackupProcedureTypes procedure = BackupProcedureTypes.None;
            string strTitle = string.Empty;

            // check
            if (!(sender is Button)){
                return;
            }

            try{
                // Example outcomes: with source and destination set and a driver box checked, the
                // procedure is BackupAndInstallDriverAndBootloader; without a driver box it is
                // BackupAndBootloader. With an empty source (the leading None entry) and a driver
                // box it is InstallDriverAndBootloader; without one it is InstallBootloader.
                // Anything else gives None, which goes to the default branch.
                this.RetrieveBackupProcedureTypes(out procedure);
                switch (procedure){
                    // Both backup procedures begin with the format stage. The driver or bootloader
                    // difference is applied only in the copy completion handler.
                    case BackupProcedureTypes.BackupAndInstallDriverAndBootloader:
                    case BackupProcedureTypes.BackupAndBootloader:
                        status = RunAllProc();
                        break;
                    case BackupProcedureTypes.InstallDriverAndBootloader:
                        // use usb to install driver to wim-image and bootloader
                        status = RunCleanupWimProc();
                        break;
                    case BackupProcedureTypes.InstallBootloader:
                        // use usb to install bootloader
                        status = RunInstallBootLoader2UsbDeviceProc();
                        break;
                    // For None, the button and controls are given back here and Canceled is
                    // reported. The code below then shows its enum name, "Canceled", as the
                    // message.
                    default:
                        SwitchButton(true, "Start");
                        EnableControlObjects(true);

                        status = DriveStatus.Canceled;
                        break;
                }
            
                // This is recorded even when the first stage did not start. Only the copy
                // completion handler reads it, and that handler fires only in a run that did
                // start.
                BackupOperation = procedure;
                // Ready means the first worker has been launched. The stopwatch, busy bar and
                // progress area are turned on, and the workers' completion handlers drive the rest
                // of the run.
                if (status == DriveStatus.Ready){
                    BeginStopWatch();
                    EnableBusyIndicator(true);
                    ShowProgressStatus(true);
                }
                else{
                    // Any other status means nothing was started, so the button returns to Start
                    // and the status becomes a message. For example, ErrorInvalidDisc shows the
                    // invalid-disc resource text, while a status with no mapped text shows its
                    // enum name.
                    SwitchButton(true, "Start");
                    EnableControlObjects(true);

                    // Retrieve title from resource by status
                    RetrieveTextFromResource(status, out strTitle);

                    MessageBox.Show(strTitle, @"OBDANO", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch{
                // On an exception the button and controls are enabled again and the error is shown.
                BackupOperation = BackupProcedureTypes.None;
                SwitchButton(true, "Start");
                EnableControlObjects(true);
                MessageBox.Show(Properties.Resources.UnhandledException, Properties.Resources.UnhandledExceptionCaption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the fixed web address through the shell's default handler for links.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e){
            Process.Start(@"http://www.microsoft.com/en-us/download/windows-usb-dvd-download-tool");
        }

        /// <summary>
        /// Checking a driver box also enables and checks the packages box, but only when that box
        /// is visible. The null check covers the handler running before the packages box field is
        /// assigned.
        /// </summary>
        private void installUsbDriverCheckBox_Checked(object sender, RoutedEventArgs e){
            if (installPackagesCheckBox == null){
                return;
            }

            if (installPackagesCheckBox.Visibility != Visibility.Visible){
                return;
            }

            installPackagesCheckBox.IsEnabled = true;
            installPackagesCheckBox.IsChecked = true;
        }

        /// <summary>
        /// Unchecking a driver box unchecks and disables the packages box, whatever state the other
        /// driver box is in.
        /// </summary>
        private void installUsbDriverCheckBox_Unchecked(object sender, RoutedEventArgs e){
            if (installPackagesCheckBox == null){
                return;
            }

            if (installPackagesCheckBox.Visibility != Visibility.Visible){
                return;
            }

            installPackagesCheckBox.IsEnabled = false;
            installPackagesCheckBox.IsChecked = false;
        }

        /// <summary>
        /// Behaves the same as the USB driver box handler.
        /// </summary>
        private void installNvmeDriverCheckBox_Checked(object sender, RoutedEventArgs e){
            if (installPackagesCheckBox == null){
                return;
            }

            if (installPackagesCheckBox.Visibility != Visibility.Visible){
                return;
            }

            installPackagesCheckBox.IsEnabled = true;
            installPackagesCheckBox.IsChecked = true;
        }

        /// <summary>
        /// Behaves the same as the USB driver box unchecked handler.
        /// </summary>
        private void installNvmeDriverCheckBox_Unchecked(object sender, RoutedEventArgs e){
            if (installPackagesCheckBox == null){
                return;
            }

            if (installPackagesCheckBox.Visibility != Visibility.Visible){
                return;
            }

            installPackagesCheckBox.IsEnabled = false;
            installPackagesCheckBox.IsChecked = false;
        }
        #endregion Private event handler

        #region Private methods
        /// <summary>
        /// Do the actual work of formatting the drive and copying the files
        /// </summary>
        private DriveStatus RunAllProc(){
            // The result starts as NoDevices, which is returned for an empty source or
            // destination. Each later check replaces it with a more specific status before
            // returning.
            DriveStatus status = DriveStatus.NoDevices;
            string strSourcePath = string.Empty;
            string strDestinationPath = string.Empty;

            // Retrieve src and dest
            this.RetrievePath(out strSourcePath, out strDestinationPath);

            // validate
            if (string.IsNullOrEmpty(strSourcePath) || string.IsNullOrWhiteSpace(strSourcePath)){
                return status;
            }
            if (string.IsNullOrEmpty(strDestinationPath) || string.IsNullOrWhiteSpace(strDestinationPath)){
                return status ;
            }

            // check whether the source exists
            if (!Directory.Exists(strSourcePath)){
                // A source root that does not exist, as with a drive that has no disc in it, gives
                // NoMedia. A missing destination root gives IncompatibleDevice.
                status = DriveStatus.NoMedia;
                return status;
            }

            // check whether the destination exists
            if (!Directory.Exists(strDestinationPath)){
                status = DriveStatus.IncompatibleDevice;
                return status;
            }

            // verify the integrity of disc
            WindowsDiscVerification windowsDiscVerification = new WindowsDiscVerification();
            // Two disc checks run in order: first that the required files are present, then
            // IsCorrect. Either failure gives ErrorInvalidDisc before anything on the destination
            // is touched.
            if (!windowsDiscVerification.IsExist4RequiredFiles(strSourcePath)){
                status = DriveStatus.ErrorInvalidDisc;
                return status;
            }
            if (!windowsDiscVerification.IsCorrect(strSourcePath)){
                status = DriveStatus.ErrorInvalidDisc;
                return status;
            }

            // object 
            if (this.m_formatDiskBackgroundWorker == null){
                // Created once per window. The handlers are attached only here, so repeated runs
                // never attach them twice.
                this.m_formatDiskBackgroundWorker = new FormatDiskBackgroundWorker();
                this.m_formatDiskBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.FormatDiskBackgroundWorker_RunWorkerCompleted);
                this.m_formatDiskBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.FormatDiskBackgroundWorker_ProgressChanged);
            }

            // SetActiveDrive can refuse the drive pair with its own status. That status is
            // returned unchanged, and startButton_Click turns it into a message; only Ready lets
            // the format start.
            status = this.m_formatDiskBackgroundWorker.SetActiveDrive(strSourcePath, strDestinationPath);
            if (status != DriveStatus.Ready){
                return status;
            }

            // do background work
            this.m_formatDiskBackgroundWorker.RunWorkerAsync();

            return status;
        }

        /// <summary>
        /// execute to copy file from cdrom to usb device
        /// </summary>
        /// <param name="sourceRootPath">src where you want to copy from. e.g., D:\</param>
        /// <param name="destinationRootPath">dest where you want to copy to. e.g., E:\</param>
        private DriveStatus RunCopyFilesProc(string sourceRootPath, string destinationRootPath){
            // Called from the format completion handler with the drive root names taken from the
            // format worker, such as D:\ and E:\. The copy therefore uses the same drives the
            // format stage checked.
            DriveStatus status = DriveStatus.NoDevices;
            
            // object
            if (this.m_copyFileBackgroundWorker == null){
                this.m_copyFileBackgroundWorker = new CopyFileBackgroundWorker();
                this.m_copyFileBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.CopyFileBackgroundWorker_ProgressChanged);
                this.m_copyFileBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.CopyFileBackgroundWorker_RunWorkerCompleted);
            }
            // A status other than Ready goes back to the format handler, which ends the run
            // through EndRunWithError.
            status = this.m_copyFileBackgroundWorker.SetActiveDrive(sourceRootPath, destinationRootPath);
            if (status != DriveStatus.Ready){
                return status;
            }

            // do background work
            this.m_copyFileBackgroundWorker.RunWorkerAsync();

            return status;
        }

        /// <summary>
        /// execute to cleanup wim file
        /// </summary>
        private DriveStatus RunCleanupWimProc(){
            DriveStatus status = DriveStatus.NoDevices;

            try{
                // object
                if (this.m_cleanupWimBackgroundWorker == null){
                    this.m_cleanupWimBackgroundWorker = new CleanupWimBackgroundWorker();
                    this.m_cleanupWimBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.CleanupWimBackgroundWorker_ProgressChanged);
                    this.m_cleanupWimBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.CleanupWimBackgroundWorker_RunWorkerCompleted);
                }

                // IsCleanup chooses the branch. False runs the cleanup worker, whose completion
                // handler later prepares and starts the boot.wim stage. True skips the cleanup and
                // prepares and starts the boot.wim stage right here. In both cases a Ready result
                // means a worker is now running.
                if (!this.m_cleanupWimBackgroundWorker.IsCleanup()){
                    // do background work
                    this.m_cleanupWimBackgroundWorker.RunWorkerAsync();
                    status = DriveStatus.Ready;
                }
                // no cleanup
                else{
                    // prepare some content for background work
                    status = this.PrepareAddDrive2BootWinFilesProc();
                    if (status == DriveStatus.Ready){
                        // do background work
                        status = RunAddDrive2BootWinFilesProc();
                    }
                }
            }
            catch{
                // Any exception while deciding or starting a worker is reported as
                // ErrorBootWimFileNotFound.
                status = DriveStatus.ErrorBootWimFileNotFound;
            }

            return status;
        }

        /// <summary>
        /// execute to add drive to boot.wim file
        /// </summary>
        private DriveStatus RunAddDrive2BootWinFilesProc(){
            DriveStatus status = DriveStatus.NoDevices;
            AddDriverConfig addDriverConfig;
            bool bUsbDriver=false, bNvmeDriver=false, bPackage=false;

            // check validation
            bUsbDriver = bNvmeDriver = false;
            // This depends on PrepareAddDrive2BootWinFilesProc having created and wired the
            // worker. Without that, NoDevices is returned and nothing starts.
            if (this.m_bootAddDriversBackgroundWorker == null){
                return status;
            }

            try{
                // object
                this.RetrieveAddOptions(out bUsbDriver, out bNvmeDriver, out bPackage);
                // The config is rebuilt from the current check boxes and the destination. It is
                // null when the destination has no sources\boot.wim; for example, E:\ is checked
                // for E:\sources\boot.wim.
                this.RetrieveDriveConfig(@"boot.wim", GigabyteRootMountDirectory.Instance.MountPath4BootWim/*mount folder*/, bUsbDriver, bNvmeDriver, bPackage, out addDriverConfig);
                if (addDriverConfig == null){
                    status = DriveStatus.ErrorBootWimFileNotFound;
                    return status;
                }
                
                // do background work
                this.m_bootAddDriversBackgroundWorker.RunWorkerAsync(addDriverConfig);

                // Ready is reported only after the launch call returns; the config was passed to
                // the worker as its argument.
                status = DriveStatus.Ready;
            }
            catch{
                status = DriveStatus.ErrorBootWimFileNotFound;
            }

            return status;
        }

        /// <summary>
        /// prepare some content for background work. e.g., create a schedule about inserting driver
        /// </summary>
        private DriveStatus PrepareAddDrive2BootWinFilesProc(){
            DriveStatus status = DriveStatus.NoDevices;
            AddDriverConfig addDriverConfig;
            bool bUsbDriver=false, bNvmeDriver=false, bPackage=false;

            bUsbDriver = bNvmeDriver = false;
            try{
                // object
                this.RetrieveAddOptions(out bUsbDriver, out bNvmeDriver, out bPackage);
                // Builds the same config as the Run method, but only to confirm that boot.wim
                // exists. It then creates and wires the boot worker on first use and sets that
                // worker's options for this run. The config is discarded here, and
                // RunAddDrive2BootWinFilesProc builds it again.
                this.RetrieveDriveConfig(@"boot.wim", GigabyteRootMountDirectory.Instance.MountPath4BootWim/*mount folder*/, bUsbDriver, bNvmeDriver, bPackage, out addDriverConfig);
                if (addDriverConfig != null){
                    if (this.m_bootAddDriversBackgroundWorker == null){
                        this.m_bootAddDriversBackgroundWorker = new AddDriversBackgroundWorker();
                        this.m_bootAddDriversBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BootAddDriversBackgroundWorker_ProgressChanged);
                        this.m_bootAddDriversBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BootAddDriversBackgroundWorker_RunWorkerCompleted);
                    }

                    // add a package after adding driver
                    this.m_bootAddDriversBackgroundWorker.AddPackageOption = false;
                    // The package option is reset to false before each run so a reused worker does
                    // not carry it over. It is turned on only when the packages box is visible and
                    // checked, and for boot.wim the copy-updated-files option is set at the same
                    // time.
                    if (installPackagesCheckBox.Visibility == Visibility.Visible){
                        if (installPackagesCheckBox.IsChecked == true){
                            this.m_bootAddDriversBackgroundWorker.AddPackageOption = true;
                            this.m_bootAddDriversBackgroundWorker.CopyUpdatedFilesOption = true;
                        }
                    }
                }
                
                if (addDriverConfig == null){
                    status = DriveStatus.ErrorBootWimFileNotFound;
                }
                else {
                    status = DriveStatus.Ready;
                }
            }
            catch{
                status = DriveStatus.ErrorBootWimFileNotFound;
            }

            return status;
        }

        /// <summary>
        /// execute to add drive to install.wim file
        /// </summary>
        private DriveStatus RunAddDrive2InstallWinFilesProc(){
            DriveStatus status = DriveStatus.NoDevices;
            AddDriverConfig addDriverConfig;
            bool bUsbDriver=false, bNvmeDriver=false, bPackage=false;

            // check validation
            bUsbDriver = bNvmeDriver = false;
            // Works like the boot.wim method, but uses the install.wim mount path and worker.
            // PrepareAddDrive2InstallWinFilesProc must have created that worker first.
            if (this.m_installAddDriversBackgroundWorker == null){
                return status;
            }

            try{
                // object
                this.RetrieveAddOptions(out bUsbDriver, out bNvmeDriver, out bPackage);
                // A missing sources\install.wim on the destination gives a null config and
                // ErrorInstallWimFileNotFound.
                this.RetrieveDriveConfig(@"install.wim", GigabyteRootMountDirectory.Instance.MountPath4InstallWim/*mount folder*/, bUsbDriver, bNvmeDriver, bPackage, out addDriverConfig);
                if (addDriverConfig == null){
                    status = DriveStatus.ErrorInstallWimFileNotFound;
                    return status;
                }
                
                // do background work
                this.m_installAddDriversBackgroundWorker.RunWorkerAsync(addDriverConfig);

                status = DriveStatus.Ready;
            }
            catch{
                status = DriveStatus.ErrorBootWimFileNotFound;
            }

            return status;
        }

        /// <summary>
        /// prepare some content for background work. e.g., create a schedule about inserting driver
        /// </summary>
        private DriveStatus PrepareAddDrive2InstallWinFilesProc(){
            DriveStatus status = DriveStatus.NoDevices;
            AddDriverConfig addDriverConfig;
            bool bUsbDriver = false, bNvmeDriver = false, bPackage = false;

            bUsbDriver = bNvmeDriver = false;
            try{
                // object
                this.RetrieveAddOptions(out bUsbDriver, out bNvmeDriver, out bPackage);
                // Runs the same existence check as the boot.wim preparation. On this worker only
                // the package option is set.
                this.RetrieveDriveConfig(@"install.wim", GigabyteRootMountDirectory.Instance.MountPath4InstallWim/*mount folder*/, bUsbDriver, bNvmeDriver, bPackage, out addDriverConfig);
                if (addDriverConfig != null){
                    if (this.m_installAddDriversBackgroundWorker == null){
                        this.m_installAddDriversBackgroundWorker = new AddDriversBackgroundWorker();
                        this.m_installAddDriversBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.InstallAddDriversBackgroundWorker_ProgressChanged);
                        this.m_installAddDriversBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.InstallAddDriversBackgroundWorker_RunWorkerCompleted);
                    }

                    // add a package after adding driver
                    this.m_installAddDriversBackgroundWorker.AddPackageOption = false;
                    // This is reset and set on every run in the same way as the boot.wim worker.
                    if (installPackagesCheckBox.Visibility == Visibility.Visible){
                        if (installPackagesCheckBox.IsChecked == true){
                            this.m_installAddDriversBackgroundWorker.AddPackageOption = true;
                        }
                    }
                }

                if (addDriverConfig == null){
                    status = DriveStatus.ErrorInstallWimFileNotFound;
                }
                else{
                    status = DriveStatus.Ready;
                }
            }
            catch{
                status = DriveStatus.ErrorInstallWimFileNotFound;
            }

            return status;
        }

        /// <summary>
        /// execute to install bootloader to usb device background worker. e.g., bootsec.exe
        /// </summary>
        private DriveStatus RunInstallBootLoader2UsbDeviceProc(){
            DriveStatus status;
            string strSourcePath = string.Empty;
            string strDestinationPath = string.Empty;

            status = DriveStatus.NoDevices;

            // initialize member variables
            if (this.m_installBootloaderBackgroundWorker == null){
                this.m_installBootloaderBackgroundWorker = new InstallBootloaderBackgroundWorker();
                this.m_installBootloaderBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.InstallBootloaderBackgroundWorker_ProgressChanged);
                this.m_installBootloaderBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.InstallBootloaderBackgroundWorker_RunWorkerCompleted);
            }

            // retrieve src and dest
            this.RetrievePath(out strSourcePath, out strDestinationPath);
            // Only the destination is used here. The source may be empty, as in the
            // InstallBootloader procedure chosen when the leading None entry is the source.
            status = this.m_installBootloaderBackgroundWorker.SetActiveDrive(strDestinationPath);
            if (status != DriveStatus.Ready){
                return status;
            }

            // do background work
            this.m_installBootloaderBackgroundWorker.RunWorkerAsync();

            return status;
        }

        /// <summary>
        /// retrieve backup procedure number from control objects
        /// </summary>
        /// <param name="pProcedure">procedure number</param>
        private void RetrieveBackupProcedureTypes(out BackupProcedureTypes pProcedure){
            string strSourcePath = string.Empty;
            string strDestinationPath = string.Empty;
            BackupProcedureTypes procedure;

            // An empty source key comes from the leading None entry of the source list. An empty
            // destination key comes from the no-devices placeholder or from having no selection.
            pProcedure = BackupProcedureTypes.None;
            this.RetrievePath(out strSourcePath, out strDestinationPath);
            if (!string.IsNullOrEmpty(strSourcePath) && !string.IsNullOrEmpty(strDestinationPath)){
                if (
                    (installUsbDriverCheckBox.IsChecked == true) ||
                    (installNvmeDriverCheckBox.IsChecked == true)
                ){
                    procedure = BackupProcedureTypes.BackupAndInstallDriverAndBootloader;
                    pProcedure = procedure;
                }
                else{
                    procedure = BackupProcedureTypes.BackupAndBootloader;
                    pProcedure = procedure;
                }

                return;
            }

            // An empty destination falls through both branches, so the result is None whatever the
            // source is.
            if (string.IsNullOrEmpty(strSourcePath) && !string.IsNullOrEmpty(strDestinationPath)){
                if (
                    (installUsbDriverCheckBox.IsChecked == true) ||
                    (installNvmeDriverCheckBox.IsChecked == true)
                ){
                    procedure = BackupProcedureTypes.InstallDriverAndBootloader;
                    pProcedure = procedure;
                }
                else{
                    procedure = BackupProcedureTypes.InstallBootloader;
                    pProcedure = procedure;
                }

                return;
            }

            pProcedure = BackupProcedureTypes.None;
        }
        #endregion Private methods

        #region event handler
        private void FormatDiskBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e){
            DriveStatus status = DriveStatus.NoDrive;

            // check validation
            if (!(sender is FormatDiskBackgroundWorker)){
                return;
            }

            // retrieve current status
            status = (DriveStatus)e.UserState;
            // UserState must be a boxed DriveStatus, or the cast throws. Only the status text
            // changes here, and the busy bar stays indeterminate.
            this.DisplayDriveStatus(status);
        }

        private void FormatDiskBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            FormatDiskBackgroundWorker objectFormatDiskBackgroundWorker = null;
            DriveStatus status = DriveStatus.NoDevices;

            // check validation
            objectFormatDiskBackgroundWorker = sender as FormatDiskBackgroundWorker;
            if (objectFormatDiskBackgroundWorker == null){
                return;
            }

            // object
            this.EnableBusyIndicator(false);

            // prepare some content for background work. A failed format (Result false), an
            // error or a cancel ends the run before anything is copied.
            if (IsFailedWork(e)){
                status = DriveStatus.DriveNotReady;
            }
            else{
                // The copy reuses the drives the format worker recorded. If the copy cannot start,
                // its status goes to EndRunWithError below.
                status = this.RunCopyFilesProc(objectFormatDiskBackgroundWorker.SourceDrive.Name, objectFormatDiskBackgroundWorker.DestinationDrive.Name);
            }
            if (status != DriveStatus.Ready){
                this.EndRunWithError(status);
            }
            // Logs the milliseconds since the run began. This relies on BeginStopWatch having
            // created m_stopWatch when startButton_Click started the run.
            Console.WriteLine(String.Format("Format completed = {0}", this.m_stopWatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// CopyFileBackgroundWorker is executing when putting a test message on the screen
        /// </summary>
        private void CopyFileBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e){
            DriveStatus status = DriveStatus.Copying;

            // check validation
            if (!(sender is CopyFileBackgroundWorker)){
                return;
            }

            // retrieve current status
            status = (DriveStatus)e.UserState;
            // The format handler turned the busy indicator off, so during copying the bar shows
            // this percentage alongside the status text.
            this.DisplayDriveStatus(status, e.ProgressPercentage);
        }

        /// <summary>
        /// CopyFileBackgroundWorker is done
        /// </summary>
        private void CopyFileBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            DriveStatus status = DriveStatus.Ready;

            // Check validation
            if (!(sender is CopyFileBackgroundWorker)){
                return;
            }

            // Turns the bar back to indeterminate for the cleanup and driver stages, which report
            // only status text.
            this.EnableBusyIndicator(true);
            // A failed copy (Result false), an error or a cancel ends the run here. Otherwise
            // BackupOperation chooses the next stage; any other value ends the chain here without
            // resetting the button or the stopwatch.
            if (IsFailedWork(e)){
                status = DriveStatus.CopyFailed;
            }
            else{
                switch (BackupOperation){
                    case BackupProcedureTypes.BackupAndInstallDriverAndBootloader:
                        // use usb to install driver to wim-image and bootloader
                        status = this.RunCleanupWimProc();
                        break;

                    case BackupProcedureTypes.BackupAndBootloader:
                        // use usb to install bootloader
                        status = this.RunInstallBootLoader2UsbDeviceProc();
                        break;
                }
            }
            // A copy that failed or a next stage that could not start ends the run, as in the
            // format handler.
            if (status != DriveStatus.Ready){
                this.EndRunWithError(status);
            }
            Console.WriteLine(String.Format("CopyFile completed = {0}", this.m_stopWatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// CleanupWimBackgroundWorker is executing when putting a test message on the screen
        /// </summary>
        private void CleanupWimBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e){
            DriveStatus status = DriveStatus.NoDrive;

            // Check validation
            if (!(sender is CleanupWimBackgroundWorker)){
                return;
            }

            // Retrieve current status
            status = (DriveStatus)e.UserState;
            // Only the text is updated; UserState must again be a DriveStatus.
            this.DisplayDriveStatus(status);
        }

        /// <summary>
        /// CleanupWimBackgroundWorker is done
        /// </summary>
        private void CleanupWimBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            DriveStatus status = DriveStatus.AddDriverFailed;

            // Check validation
            if (!(sender is CleanupWimBackgroundWorker)){
                return;
            }

            // Result is a boxed bool set by the cleanup worker; it is read only when the worker
            // neither failed nor was cancelled.
            if ((e.Error == null) && !e.Cancelled && ((bool)e.Result == true)){
                // Do bussiness logic
                this.EnableBusyIndicator(true);
                // Follows the same two steps as the IsCleanup-true branch of RunCleanupWimProc:
                // the Prepare method creates and configures the boot worker, then the Run method
                // starts it.
                status = this.PrepareAddDrive2BootWinFilesProc();
                if (status == DriveStatus.Ready){
                    // boot.wim
                    status = this.RunAddDrive2BootWinFilesProc();
                }
            }
            // A failed cleanup, or a boot.wim step that could not start, ends the run.
            if (status != DriveStatus.Ready){
                // object
                this.EnableBusyIndicator(false);
                // A failure ends the run as the later driver stages do: the button becomes an
                // enabled Close, the failing status is shown at 100 percent, and a message box
                // explains it.
                this.ShowProgressStatus(false);
                this.DisplayDriveStatus(status, 100);
                this.TerminateStopwatch();
                this.SwitchButton(true, "Close");
                this.EnableControlObjects(true);
                ShowMessageBox4FailedStatus(status);
            }
            Console.WriteLine(String.Format("Cleanup-Wim completed = {0}", this.m_stopWatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// BootAddDriversBackgroundWorker is executing when putting a test message on the screen
        /// </summary>
        private void BootAddDriversBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e){
            AddDriversBackgroundWorker objectAddDriversBackgroundWorker = null;
            DriveStatus status;
            string strDisplayStatus = string.Empty;

            // Initialize variables
            status = DriveStatus.NoDevices;

            // Check validation
            objectAddDriversBackgroundWorker = sender as AddDriversBackgroundWorker;
            if (objectAddDriversBackgroundWorker == null){
                return;
            }

            // Retrieve current status
            status = (DriveStatus)e.UserState;
            // Example: a worker at ImageIndex 2 with three image infos gives "boot.wim, index 2 of
            // 3". The string overload shows this in parentheses after the step text.
            strDisplayStatus = string.Format(@"boot.wim, index {0} of {1}", objectAddDriversBackgroundWorker.ImageIndex, objectAddDriversBackgroundWorker.DismImageInfos.Count());
            this.DisplayDriveStatus(status, strDisplayStatus);
        }

        /// <summary>
        /// BootAddDriversBackgroundWorker is done
        /// </summary>
        private void BootAddDriversBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            AddDriversBackgroundWorker objectAddDriversBackgroundWorker = null;
            DriveStatus status;

            // Initialize variables
            status = DriveStatus.Ready;

            // Check validation
            objectAddDriversBackgroundWorker = sender as AddDriversBackgroundWorker;
            if (objectAddDriversBackgroundWorker == null){
                return;
            }

            // Reading Result throws when the worker ended with an error or was cancelled, and the
            // bool cast throws when Result is null. Both cases land in the catch and become
            // AddDriverFailed.
            try{
                // Retrieve current status
                if ((bool)e.Result == true){
                    // On success the run moves straight on to install.wim: the Prepare method
                    // creates and configures the install worker, then the Run method starts it.
                    status = PrepareAddDrive2InstallWinFilesProc();
                    if (status != DriveStatus.Ready){
                        // An early return still passes through finally, so a failed install.wim
                        // step takes the failure path, which shows the install.wim step's status.
                        return;
                    }

                    // install.wim
                    status = this.RunAddDrive2InstallWinFilesProc();
                    if (status != DriveStatus.Ready){
                        return;
                    }

                    // Change formatting display while other works are grinding
                    this.EnableBusyIndicator(true);
                }
                else{
                    // A false result carries the worker's own reason in FailedStatus. That status
                    // selects the text shown on screen and in the message box.
                    status = objectAddDriversBackgroundWorker.FailedStatus;
                }
            }
            catch{
                status = DriveStatus.AddDriverFailed;
            }
            finally{
                // A failure ends the run and deletes both mount folders. Success deletes only the
                // boot.wim folder, because the install.wim stage that just started uses its own
                // folder.
                if (status != DriveStatus.Ready){
                    this.EnableBusyIndicator(false);
                    this.ShowProgressStatus(false);
                    this.DisplayDriveStatus(status, 100);
                    this.TerminateStopwatch();
                    this.SwitchButton(true, "Close");
                    this.EnableControlObjects(true);
                    this.DeleteBootMountDir();
                    this.DeleteInstallMountDir();
                    ShowMessageBox4FailedStatus(status);
                }
                else{
                    this.DeleteBootMountDir();
                }
            }
            Console.WriteLine(String.Format("AddDriver completed = {0} for Boot.wim", this.m_stopWatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// InstallAddDriversBackgroundWorker is executing when putting a test message on the screen
        /// </summary>
        private void InstallAddDriversBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e){
            AddDriversBackgroundWorker objectAddDriversBackgroundWorker = null;
            DriveStatus status;
            string strDisplayStatus = string.Empty;

            // Initialize variables
            status = DriveStatus.NoDevices;

            // Check validation
            objectAddDriversBackgroundWorker = sender as AddDriversBackgroundWorker;
            if (objectAddDriversBackgroundWorker == null){
                return;
            }

            // Retrieve current status
            status = (DriveStatus)e.UserState;
            // Uses the same format as the boot.wim handler, for example "install.wim, index 1 of
            // 4".
            strDisplayStatus = string.Format(@"install.wim, index {0} of {1}", objectAddDriversBackgroundWorker.ImageIndex, objectAddDriversBackgroundWorker.DismImageInfos.Count());
            this.DisplayDriveStatus(status, strDisplayStatus);
        }

        /// <summary>
        /// InstallAddDriversBackgroundWorker is done
        /// </summary>
        private void InstallAddDriversBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            AddDriversBackgroundWorker objectAddDriversBackgroundWorker = null;
            DriveStatus status = DriveStatus.Ready;
            string destinationPath = string.Empty;

            // Check validation
            objectAddDriversBackgroundWorker = sender as AddDriversBackgroundWorker;
            if (objectAddDriversBackgroundWorker == null){
                return;
            }

            // As in the boot.wim handler, an errored, cancelled or null Result throws and becomes
            // AddDriverFailed.
            try{
                // Retrieve current status
                if ((bool)e.Result == true){
                    // Copy the EFI boot files to the destination
                    this.RetrieveDestinationPath(out destinationPath);
                    // On success the last step copies the EFI boot files to the destination root,
                    // read again from the combo box. An exception during the copy is reported as
                    // AddDriverFailed.
                    EfiBoot objectEfiBoot = new EfiBoot();
                    objectEfiBoot.Copy(destinationPath);
                }
                else{
                    status = objectAddDriversBackgroundWorker.FailedStatus;
                }
            }
            catch{
                status = DriveStatus.AddDriverFailed;
            }
            finally{
                // Both outcomes end the run: the busy bar goes off, the progress area is hidden,
                // the stopwatch stops, the button becomes an enabled Close, and the install.wim
                // mount folder is deleted. They differ only in the status shown (the failure
                // status or Complete) and in the failure message box.
                if (status != DriveStatus.Ready){
                    this.EnableBusyIndicator(false);
                    this.ShowProgressStatus(false);
                    this.DisplayDriveStatus(status, 100);
                    this.TerminateStopwatch();
                    this.SwitchButton(true, "Close");
                    this.EnableControlObjects(true);
                    this.DeleteInstallMountDir();
                    ShowMessageBox4FailedStatus(status);
                }
                else{
                    this.EnableBusyIndicator(false);
                    this.ShowProgressStatus(false);
                    this.DisplayDriveStatus(DriveStatus.Complete, 100);
                    this.TerminateStopwatch();
                    this.SwitchButton(true, "Close");
                    this.EnableControlObjects(true);
                    this.DeleteInstallMountDir();
                }
            }
            Console.WriteLine(String.Format("AddDriver completed = {0} for Install.wim", this.m_stopWatch.ElapsedMilliseconds));
        }

        private void InstallAddDriversBackgroundWorkerAndRunBootsecProc_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            AddDriversBackgroundWorker objectAddDriversBackgroundWorker = null;
            DriveStatus status = DriveStatus.Ready;

            // Check validation
            objectAddDriversBackgroundWorker = sender as AddDriversBackgroundWorker;
            if (objectAddDriversBackgroundWorker == null){
                return;
            }

            try{
                // Retrieve current status
                if ((bool)e.Result == true){
                    this.EnableBusyIndicator(true);
                    status = this.RunInstallBootLoader2UsbDeviceProc();
                }
                else{
                    status = objectAddDriversBackgroundWorker.FailedStatus;
                }
            }
            catch{
                status = DriveStatus.AddDriverFailed;
            }
            finally{
                if (status != DriveStatus.Ready){
                    this.EnableBusyIndicator(false);
                    this.ShowProgressStatus(false);
                    this.DisplayDriveStatus(status, 100);
                    this.TerminateStopwatch();
                    this.SwitchButton(true, "Close");
                    this.EnableControlObjects(true);
                    ShowMessageBox4FailedStatus(status);
                }
            }
            Console.WriteLine(String.Format("AddDriver completed = {0} for Install.wim", this.m_stopWatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// delete boot mount dir and install mount dir
        /// </summary>
        private void DeleteMountDir(out bool bSuccess4BootWim, out bool bSuccess4InstallWim){
            bSuccess4BootWim = this.DeleteBootMountDir();
            bSuccess4InstallWim = this.DeleteInstallMountDir();
        }

        /// <summary>
        /// delete boot mount dir
        /// </summary>
        private bool DeleteBootMountDir(){
            string strMountPath = string.Empty;
            GigabyteRootMountDirectory objectInstance = GigabyteRootMountDirectory.Instance;

            // The path comes from the same shared mount-directory instance that
            // RetrieveDriveConfig used as MountDir for boot.wim.
            strMountPath = objectInstance.MountPath4BootWim;
            // The mount path comes from the shared GigabyteRootMountDirectory instance, the same
            // one RetrieveDriveConfig used as MountDir.
            return objectInstance.Delete(strMountPath);
        }

        /// <summary>
        /// delete install mount dir
        /// </summary>
        private bool DeleteInstallMountDir(){
            string strMountPath = string.Empty;
            GigabyteRootMountDirectory objectInstance = GigabyteRootMountDirectory.Instance;

            // Same as the boot.wim version, but for the install.wim mount path. It returns
            // whatever Delete reports.
            strMountPath = objectInstance.MountPath4InstallWim;
            return objectInstance.Delete(strMountPath);
        }

        /// <summary>
        /// InstallBootloaderBackgroundWorker is executing when putting a test message on the screen
        /// </summary>
        private void InstallBootloaderBackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e){
            DriveStatus status = DriveStatus.Copying;

            // Check validation
            if (!(sender is InstallBootloaderBackgroundWorker)){
                return;
            }

            // Retrieve current status
            this.EnableBusyIndicator(true);
            // Each report turns the busy indicator on, then sets the status text and the bar value
            // through the percentage overload.
            status = (DriveStatus)e.UserState;
            this.DisplayDriveStatus(status, e.ProgressPercentage);
        }

        /// <summary>
        /// InstallBootloaderBackgroundWorker is done
        /// </summary>
        private void InstallBootloaderBackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e){
            // Check validation
            if (!(sender is InstallBootloaderBackgroundWorker)){
                return;
            }

            // A failed bootloader job (Result false), an error or a cancel is shown as a bootloader
            // error instead of Complete.
            bool bFailed = IsFailedWork(e);

            // objects
            this.EnableBusyIndicator(false);
            this.ShowProgressStatus(false);
            this.DisplayDriveStatus(bFailed ? DriveStatus.BootloaderError : DriveStatus.Complete, 100);
            this.TerminateStopwatch();
            // This is the last stage of the bootloader-only procedure and of a backup without
            // drivers. The button therefore becomes an enabled Close whether the job worked or
            // not.
            this.SwitchButton(true, "Close");
            this.EnableControlObjects(true);
            Console.WriteLine(String.Format("Bootloader completed = {0}", this.m_stopWatch.ElapsedMilliseconds));
        }
        #endregion event handler

        #region Private methods
        private void EnableButtons(){
            // Start is enabled only when both lists have a selection and the destination is not
            // the no-devices placeholder. The source may be its None entry, which leads to an
            // install-only procedure.
            if ((sourcePathComboBox.SelectedIndex < 0) || (destinationPathComboBox.SelectedIndex < 0)){
                EnableButtons(false);
                return;
            }

            // The check compares the displayed Value, case-insensitively and culture-invariantly.
            // The placeholder's key is empty like the source's None entry, so the key cannot
            // identify it.
            if (string.Compare(((KeyValuePair<string, string>)destinationPathComboBox.SelectedItem).Value, STR_NO_COMPATIBLE_USB_DEVICES, true, CultureInfo.InvariantCulture) == 0){
                EnableButtons(false);
                return;
            }

            EnableButtons(true);
        }

        private void EnableButtons(bool bEnable){
            startButton.IsEnabled = bEnable;
        }

        private void SwitchButton(bool bEnable, string buttonContent){
            // The enabled state and text are set together. actionButton_Click later compares this
            // text against Start.
            startButton.IsEnabled = bEnable;
            startButton.Content = buttonContent;
        }

        private void EnableControlObjects(bool bEnable){
            sourcePathComboBox.IsEnabled = bEnable;
            destinationPathComboBox.IsEnabled = bEnable;
            refreshDestinationPathButton.IsEnabled = bEnable;

            // Check boxes are changed only when they are visible, so a hidden box keeps the state
            // the markup gave it.
            if (installUsbDriverCheckBox.Visibility == Visibility.Visible){
                installUsbDriverCheckBox.IsEnabled = bEnable;
            }
            if (installNvmeDriverCheckBox.Visibility == Visibility.Visible){
                installNvmeDriverCheckBox.IsEnabled = bEnable;
            }
            if (installPackagesCheckBox.Visibility == Visibility.Visible){
                installPackagesCheckBox.IsEnabled = bEnable;
            }
        }

        private void DisplayDriveStatus4Begining(){
            string driveLabel = string.Empty;

            driveLabel = Properties.Resources.TitleUsbProgress;
            this.progressStatusTextBlock.Text = driveLabel;
        }

        /// <summary>
        /// Display drive status
        /// </summary>
        /// <param name="currentStatus">drive status</param>
        private void DisplayDriveStatus(DriveStatus currentStatus){
            string statusMessage = string.Empty;
            string sourcePath;
            string destinationPath;

            // WorkStatus is set before the text is chosen. Some texts include the destination
            // path; for example, DeviceInUse with E:\ puts E:\ into the in-use message. Any status
            // not listed shows its enum name.
            this.WorkStatus = currentStatus;

            // The destination is read from the combo box each time, not from the workers.
            this.RetrievePath(out sourcePath, out destinationPath);

            // Format the display message
            switch (currentStatus){
                case DriveStatus.NoDevices:
                    statusMessage = Properties.Resources.UsbNoDrivesMessage;
                    break;
                case DriveStatus.DeviceTooSmall:
                    statusMessage = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.UsbSizeMessage, destinationPath);
                    break;
                case DriveStatus.InsufficientFreeSpace:
                case DriveStatus.DeviceNotBlank:
                    statusMessage = Properties.Resources.UsbDefaultMessage;
                    break;
                case DriveStatus.IncompatibleDevice:
                    statusMessage = Properties.Resources.UsbInvalidMessage;
                    break;
                case DriveStatus.DeviceInUse:
                    statusMessage = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.UsbInUseMessage, destinationPath);
                    break;
                case DriveStatus.DeviceNotFound:
                    statusMessage = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.UsbDeviceNotFoundMessage, destinationPath);
                    break;
                case DriveStatus.Formatting:
                    statusMessage = Properties.Resources.StatusFormatting;
                    break;
                case DriveStatus.SetActivePartition:
                    statusMessage = Properties.Resources.StatusSetActivePartition;
                    break;
                case DriveStatus.InstallBootloader:
                    statusMessage = Properties.Resources.StatusInstallBootloader;
                    break;
                case DriveStatus.Copying:
                    statusMessage = Properties.Resources.StatusCopying;
                    break;
                case DriveStatus.Canceling:
                    statusMessage = Properties.Resources.StatusCanceling;
                    break;
                case DriveStatus.Canceled:
                    statusMessage = Properties.Resources.StatusCanceled;
                    break;
                case DriveStatus.CopyFailed:
                    statusMessage = Properties.Resources.StatusUsbError;
                    break;
                case DriveStatus.BootloaderError:
                    statusMessage = Properties.Resources.StatusBootloaderError;
                    break;
                case DriveStatus.Complete:
                    statusMessage = Properties.Resources.StatusComplete;
                    break;
                case DriveStatus.Ready:
                    statusMessage = Properties.Resources.StatusReady;
                    break;
                case DriveStatus.CleanupWim:
                    statusMessage = Properties.Resources.StatusCleanupWim;
                    break;
                case DriveStatus.CheckDiscardChanges:
                    statusMessage = Properties.Resources.StatusCheckDiscardChanges;
                    break;
                case DriveStatus.AddDriverFailed:
                    statusMessage = Properties.Resources.StatusAddDriverError;
                    break;
                case DriveStatus.AddPackageFailed:
                    statusMessage = Properties.Resources.StatusAddPackageError;
                    break;
                case DriveStatus.AddDriveAndPackageFailed:
                    statusMessage = Properties.Resources.StatusAddDriverAndPackageError;
                    break;
                default:
                    statusMessage = currentStatus.ToString();
                    break;
            }

            // Display the message
            this.progressStatusTextBlock.Text = statusMessage;
        }

        /// <summary>
        /// Display drive status and subprogress
        /// </summary>
        /// <param name="currentStatus">drive status</param>
        /// <param name="subDisplayText">sub text</param>
        private void DisplayDriveStatus(DriveStatus currentStatus, string subDisplayText){
            string driveLabel = string.Empty;
            string statusMessage = string.Empty;

            this.WorkStatus = currentStatus;
            // Only the image-servicing statuses have texts here, and others fall back to the enum
            // name. DriveLabelFormat puts the label first and the sub text in parentheses, for
            // example the add-driver text followed by (boot.wim, index 2 of 3).
            switch (currentStatus){
                case DriveStatus.MountImage:
                    driveLabel = Properties.Resources.StatusMountImage;
                    break;
                case DriveStatus.UnmountImage:
                    driveLabel = Properties.Resources.StatusUnmountImage;
                    break;
                case DriveStatus.UnmountImage4DiscardChanged:
                    driveLabel = Properties.Resources.StatusUnmountImage4DiscardChanged;
                    break;
                case DriveStatus.AddDriver2Image:
                    driveLabel = Properties.Resources.StatusAddDriver;
                    break;
                case DriveStatus.AddPackage2Image:
                    driveLabel = Properties.Resources.StatusAddPackage;
                    break;
                case DriveStatus.AddDriverComplete:
                    driveLabel = Properties.Resources.StatusAddDriverComplete;
                    break;
                case DriveStatus.AddPackageComplete:
                    driveLabel = Properties.Resources.StatusAddPackageComplete;
                    break;
                case DriveStatus.AddDriverFailed:
                    driveLabel = Properties.Resources.StatusAddDriverError;
                    break;
                case DriveStatus.AddPackageFailed:
                    driveLabel = Properties.Resources.StatusAddPackageError;
                    break;
                case DriveStatus.AddDriveAndPackageFailed:
                    driveLabel = Properties.Resources.StatusAddDriverAndPackageError;
                    break;
                default:
                    driveLabel = currentStatus.ToString();
                    break;
            }

            // Format the display message
            statusMessage = string.Format(DriveLabelFormat, driveLabel, subDisplayText);

            // Display the message
            this.progressStatusTextBlock.Text = statusMessage;
        }

        /// <summary>
        /// Display drive status with percentage
        /// </summary>
        /// <param name="currentStatus">drive status</param>
        /// <param name="progressPercentage">percent in progress bar</param>
        private void DisplayDriveStatus(DriveStatus currentStatus, int progressPercentage){
            // The text goes through the single-argument overload, so WorkStatus is updated too,
            // and then the bar moves. The bar shows its value only while it is not indeterminate.
            this.DisplayDriveStatus(currentStatus);

            // Display progress bar
            this.windowsImageProgressBar.Value = progressPercentage;
        }

        /// <summary>
        /// True when a stage's worker threw, was cancelled or set Result to false. The format, copy
        /// and bootloader workers leave Result unset when they succeed.
        /// </summary>
        private static bool IsFailedWork(System.ComponentModel.RunWorkerCompletedEventArgs e){
            // Example: a null Result with no error and no cancel counts as success, a Result of
            // false counts as failure, and a Result of another type is ignored. Error and
            // Cancelled are tested first, so Result is never read when reading it would throw.
            return (e.Error != null) || e.Cancelled || ((e.Result is bool) && ((bool)e.Result == false));
        }

        private void EnableBusyIndicator(bool bEnable){
            // Enabel/Disable busy indicator
            this.windowsImageProgressBar.IsIndeterminate = bEnable;
            // Busy means an indeterminate bar with the percentage text hidden. Not busy shows the
            // bar's value and the text.
            this.windowsImageProgressBarTextBlock.Visibility = (bEnable ? Visibility.Hidden : Visibility.Visible);
        }

        /// <summary>
        /// Return title for retrieving from resource file
        /// </summary>
        /// <param name="currentStatus"></param>
        /// <param name="pText"></param>
        private void RetrieveTextFromResource(DriveStatus currentStatus, out string pText){
            string strDestination = string.Empty;

            pText = string.Empty;
            // Maps start-up and early-stage failures to message texts, and DeviceTooSmall inserts
            // the destination path. Any other status shows its enum name; for example, a failed
            // format reaches here as DriveNotReady and a failed copy as CopyFailed.
            switch (currentStatus){
                case DriveStatus.NoMedia:
                    pText = Properties.Resources.SourceDvdNoMediaMessage;
                    break;

                case DriveStatus.IncompatibleDevice:
                    pText = Properties.Resources.UsbInvalidMessage;
                    break;

                case DriveStatus.DeviceTooSmall:
                    this.RetrieveDestinationPath(out strDestination);
                    pText = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.UsbSizeMessage, strDestination);
                    break;

                case DriveStatus.ErrorBootWimFileNotFound:
                    pText = Properties.Resources.StatusBootWimFileNotFound;
                    break;

                case DriveStatus.ErrorInstallWimFileNotFound:
                    pText = Properties.Resources.StatusInstallWimFileNotFound;
                    break;

                case DriveStatus.ErrorInvalidDisc:
                    pText = Properties.Resources.SourceDvdInvalidMessage;
                    break;

                default:
                    pText = currentStatus.ToString();
                    break;
            }
        }

        private void ShowProgressStatus(bool bShow){
            Visibility v = Visibility.Hidden;

            // The stopwatch text and the progress grid are always shown or hidden together.
            v = (bShow ? Visibility.Visible : Visibility.Hidden);
            this.stopWatchTextBlock.Visibility = v;
            this.progressBarGrid.Visibility = v;
        }

        private bool IsProgressStatusVisible(bool bShow){
             return (this.progressBarGrid.Visibility == Visibility.Visible);
        }

        private void ShowAppInformation(){
            Utilities.AppInformation appInformation = null;

            appInformation = new Utilities.AppInformation();
            // The file is read into the object passed by ref. The version text and the window
            // title come from whatever the file supplies.
            new Utilities.AppInformationFile(Path.Combine(WorkingDirectory.GetCurrentDirectory(true), @"AppInformation.xml")).Read(ref appInformation);
            this.appVersionTextBlock.Text = appInformation.Version;
            this.Title = appInformation.Header;
        }

        /// <summary>
        /// Ends a run whose format or copy stage failed, or whose next stage could not start: busy
        /// bar off, progress hidden, stopwatch stopped, Start again and the status's error text.
        /// </summary>
        private void EndRunWithError(DriveStatus status){
            string strTitle = string.Empty;

            this.EnableBusyIndicator(false);
            this.ShowProgressStatus(false);
            this.TerminateStopwatch();
            // The button returns to Start so another run can be started. The later stage failures
            // leave a Close button instead.
            SwitchButton(true, "Start");
            EnableControlObjects(true);
            // Retrieve title from resource by status
            this.RetrieveTextFromResource(status, out strTitle);
            MessageBox.Show(strTitle, @"OBDANO", MessageBoxButton.OK, MessageBoxImage.Error);
            // MessageBox.Show is modal, so the status line is reset to the Ready text only after
            // the message is dismissed.
            DisplayDriveStatus(DriveStatus.Ready);
        }

        private void ShowMessageBox4FailedStatus(DriveStatus currentStatus){
            string strMessage = string.Empty;
            // The three add failures have their own text; any other status takes its text from
            // RetrieveTextFromResource.
            switch (currentStatus){
                case DriveStatus.AddDriverFailed:
                    strMessage = Properties.Resources.StatusAddDriverError;
                    break;
                case DriveStatus.AddPackageFailed:
                    strMessage = Properties.Resources.StatusAddPackageError;
                    break;
                case DriveStatus.AddDriveAndPackageFailed:
                    strMessage = Properties.Resources.StatusAddDriverAndPackageError;
                    break;
                default:
                    this.RetrieveTextFromResource(currentStatus, out strMessage);
                    break;
            }
            // This box is shown without a caption or icon, unlike the messages for a run that
            // never started.
            MessageBox.Show(strMessage);
        }

        private void RetrieveAddOptions(out bool pbAddUsbDriver, out bool pbAddNvmeDriver, out bool pbAddPackage){
            pbAddUsbDriver = false;
            pbAddNvmeDriver = false;
            pbAddPackage = false;

            // Each option is true only when its box is both visible and checked. A hidden box
            // therefore never adds drivers or packages, even if the markup checks it.
            if (installUsbDriverCheckBox.Visibility == Visibility.Visible){
                if (installUsbDriverCheckBox.IsChecked == true){
                    pbAddUsbDriver = true;
                }
            }

            if (installNvmeDriverCheckBox.Visibility == Visibility.Visible){
                if (installNvmeDriverCheckBox.IsChecked == true){
                    pbAddNvmeDriver = true;
                }
            }

            if (installPackagesCheckBox.Visibility == Visibility.Visible){
                if (installPackagesCheckBox.IsChecked == true){
                    pbAddPackage = true;
                }
            }
        }

        /// <summary>
        /// retrieve src and dest
        /// </summary>
        private void RetrievePath(out string pSourcePath, out string pDestinationPath){

            // Both values are the keys of the selected items. An empty string means the None
            // entry, the placeholder or no selection.
            this.RetrieveSourcePath(out pSourcePath);

            this.RetrieveDestinationPath(out pDestinationPath);
        }

        /// <summary>
        /// retrieve src path
        /// </summary>
        private void RetrieveSourcePath(out string pSourcePath){
            KeyValuePair<string, string> item;

            // The path starts empty, so no selection yields an empty path. The selected item is a
            // KeyValuePair from the populate methods, with the drive root as key and the display
            // label as value.
            pSourcePath = string.Empty;
            if (sourcePathComboBox.SelectedIndex < 0){
                return;
            }

            item = (KeyValuePair<string, string>)sourcePathComboBox.SelectedItem;
            if (!string.IsNullOrEmpty(item.Key) || !string.IsNullOrWhiteSpace(item.Key)){
                pSourcePath = item.Key;
            }
        }

        /// <summary>
        /// retrieve dest path
        /// </summary>
        private void RetrieveDestinationPath(out string pDestinationPath){
            KeyValuePair<string, string> item;

            pDestinationPath = string.Empty;
            if (destinationPathComboBox.SelectedIndex < 0){
                return;
            }

            // Same as the source version, but for the destination list, whose keys are drive roots
            // such as E:\.
            item = (KeyValuePair<string, string>)destinationPathComboBox.SelectedItem;
            if (!string.IsNullOrEmpty(item.Key) || !string.IsNullOrWhiteSpace(item.Key)){
                pDestinationPath = item.Key;
            }
        }

        /// <summary>
        /// Retrieve CDRom drive information and poulate in source path
        /// </summary>
        private void PopulateCDRomDrives(){
            List<DriveInfo> listDriveInfo = new List<DriveInfo>();
            List<KeyValuePair<string, string>> listPairs = new List<KeyValuePair<string, string>>();
            string strLabel;

            // Create a list containing all CD drives
            this.RetrieveSourcePath(DriveType.CDRom, ref listDriveInfo);

            // Place list items in a form that can be bound to a combo box
            listPairs.Add(new KeyValuePair<string, string>(string.Empty, @"None - Add USB drivers"));
            // A ready drive shows its label and free space. For example, a disc labelled DISC with
            // no free space appears as D:\ (DISC) - 0.0 KB Free. A drive without media shows only
            // D:\ (Removable Disk).
            foreach (DriveInfo d in listDriveInfo){
                strLabel = d.IsReady ? string
                                                .Format(CultureInfo.CurrentUICulture, UsbDriveFormat,
                                                RetrieveDriveLabel(d), this.FormatFreeSpace(d.TotalFreeSpace)) :
                                                RetrieveDriveLabel(d);
                // The key is the drive root that RetrieveSourcePath returns as the source path.
                // The leading entry added above has an empty key and is the one selected by
                // default.
                listPairs.Add(new KeyValuePair<string, string>(d.Name, strLabel));
            }

            //Populate list
            sourcePathComboBox.ItemsSource = listPairs;

            // Select the first item if list is not empty
            sourcePathComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Retrieve CDRom drive information and poulate in source path
        /// </summary>
        private void PopulateCDRomDrivesBak(){
            List<DriveInfo> listDriveInfo = new List<DriveInfo>();
            List<KeyValuePair<string, string>> listPairs = new List<KeyValuePair<string, string>>();
            string strLabel;
            string strMessage = string.Empty;

            // Create a list containing all CD drives
            this.RetrieveSourcePath(DriveType.CDRom, ref listDriveInfo);

            // Place list items in a form that can be bound to a combo box
            foreach (DriveInfo d in listDriveInfo){
                strLabel = d.IsReady ? String
                                                .Format(CultureInfo.CurrentUICulture, UsbDriveFormat,
                                                RetrieveDriveLabel(d), this.FormatFreeSpace(d.TotalFreeSpace)) :
                                                RetrieveDriveLabel(d);
                listPairs.Add(new KeyValuePair<string, string>(d.Name, strLabel));
            }

            // Handle case where there are no media
            if (listPairs.Count <= 0){
                strMessage = Properties.Resources.StatusNoCompatibleCdRomDevices;
                strMessage = (string.IsNullOrEmpty(strMessage) || string.IsNullOrWhiteSpace(strMessage)) ? STR_NO_COMPATIBLE_CDROM_DEVICES : strMessage;
                listPairs.Add(new KeyValuePair<string, string>(string.Empty, strMessage));
            }

            //Populate list
            sourcePathComboBox.ItemsSource = listPairs;

            // Select the first item if list is not empty
            sourcePathComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Retrieve USB device information and poulate in combobox
        /// </summary>
        private void PopulateUsbDrives(){
            List<DriveInfo> listDriveInfo = new List<DriveInfo>();
            List<KeyValuePair<string, string>> listPairs = new List<KeyValuePair<string, string>>();
            string strLabel;
            string strMessage = string.Empty;

            // Create a list containing all usb drives
            this.RetrieveSourcePath(DriveType.Removable, ref listDriveInfo);

            // Place list items in a form that can be bound to a combo box
            foreach (DriveInfo d in listDriveInfo){
                strLabel = d.IsReady ? String
                                                .Format(CultureInfo.CurrentUICulture, UsbDriveFormat,
                                                RetrieveDriveLabel(d), this.FormatFreeSpace(d.TotalFreeSpace)) :
                                                RetrieveDriveLabel(d);
                listPairs.Add(new KeyValuePair<string, string>(d.Name, strLabel));
            }

            // Handle case where there are no media
            if (listPairs.Count <= 0){
                strMessage = Properties.Resources.StatusNoCompatibleUsbDevices;
                strMessage = (string.IsNullOrEmpty(strMessage) || string.IsNullOrWhiteSpace(strMessage)) ? STR_NO_COMPATIBLE_USB_DEVICES : strMessage;
                listPairs.Add(new KeyValuePair<string, string>(string.Empty, strMessage));
            }

            // Populate list
            destinationPathComboBox.ItemsSource = listPairs;
        }

        /// <summary>
        /// Start stopwatch and attach a timecode event
        /// </summary>
        private void BeginStopWatch(){
            if (this.m_stopWatchDispatcherTimer == null){
                this.m_stopWatchDispatcherTimer = new DispatcherTimer();
                this.m_stopWatchDispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                this.m_stopWatchDispatcherTimer.Tick += new EventHandler(this.StopWatchDispatcherTimer_Tick);
            }

            // Ticks run on the UI thread after this method returns, so m_stopWatch is set before
            // the first tick reads it.
            this.m_stopWatchDispatcherTimer.Start();

            // The Stopwatch is created on the first run and restarted from zero on each later run.
            if (this.m_stopWatch == null){
                this.m_stopWatch = Stopwatch.StartNew();
            }
            else{
                this.m_stopWatch.Restart();
            }
        }

        private void TerminateStopwatch(){
            // Stopping keeps the elapsed time, which the completion handlers still log after
            // calling this. Stopping the timer freezes the on-screen time.
            if ((this.m_stopWatch != null) && this.m_stopWatch.IsRunning){
                this.m_stopWatch.Stop();
            }

            if (this.m_stopWatchDispatcherTimer != null){
                this.m_stopWatchDispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// Handle stopwatch timer tick
        /// </summary>
        private void StopWatchDispatcherTimer_Tick(object sender, EventArgs e){
            string timerDisplay = string.Empty;
            if (this.m_stopWatch.IsRunning){
                TimeSpan ts = this.m_stopWatch.Elapsed;
                // Example: 3725 seconds elapsed shows as 01:02:05. Once the Stopwatch has stopped,
                // the text is no longer updated.
                timerDisplay = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
                stopWatchTextBlock.Text = timerDisplay;
            }
        }

        private void BeginCopyProgressTimer(){
            if (this.m_copyProgressDispatcherTimer == null){
                this.m_copyProgressDispatcherTimer = new DispatcherTimer();
                this.m_copyProgressDispatcherTimer.Interval = TimeSpan.FromSeconds(1);
                this.m_copyProgressDispatcherTimer.Tick += new EventHandler(this.CopyProgressDispatcherTimer_Tick);
            }

            if (this.m_copyProgressDispatcherTimer.IsEnabled){
                return;
            }

            this.m_copyProgressDispatcherTimer.Start();
        }

        /// <summary>
        /// Handle copy progress timer tick
        /// </summary>
        private void CopyProgressDispatcherTimer_Tick(object sender, EventArgs e){
            DispatcherTimer objectDispatcherTimer;

            objectDispatcherTimer = sender as DispatcherTimer;
            if (objectDispatcherTimer == null){
                return;
            }

            // Pause timer while activity is in progress
            objectDispatcherTimer.Stop();
            if (this.WorkStatus == DriveStatus.Copying){
                if (this.m_copyFileBackgroundWorker == null){
                    return;
                }

                if (!this.m_copyFileBackgroundWorker.IsBusy){
                    return;
                }

                if (this.windowsImageProgressBar.IsIndeterminate){
                    return;
                }
            }

            // Start the timer
            objectDispatcherTimer.Start();
        }

        private void TerminateCopyProgressTimer(){
            if (this.m_copyProgressDispatcherTimer != null){
                this.m_copyProgressDispatcherTimer.Stop();
            }
        }

        /// <summary>
        /// A helper for attaching units to space measurement
        /// </summary>
        private string FormatFreeSpace(long space){
            string[] sizes = { " KB", " MB", " GB" };
            double len = space;
            string suffix = string.Empty;

            // Apply the appropriate units
            foreach (string size in sizes){
                // Each pass divides by 1024 and takes the next unit. For example, 5,368,709,120
                // bytes gives 5,242,880 KB, then 5,120 MB, then 5 GB, shown as "5.0 GB". Zero
                // bytes stops at the first pass and shows "0.0 KB".
                len /= 1024;
                suffix = size;

                // The loop stops at the first unit under 1024. GB is the last unit, so larger
                // sizes stay in GB; 2 TiB shows as 2,048.0 GB in an English culture.
                if (len < 1024)
                    break;
            }

            // Return a string with one decimal place
            return len.ToString(@"N1", CultureInfo.CurrentUICulture) + suffix;
        }

        private static string RetrieveDriveLabel(DriveInfo drive){
            string volumeLabel;
            string driveLabel;

            if (drive == null){
                return string.Empty;
            }

            volumeLabel = string.Empty;
            try{
                // Reading VolumeLabel can throw, for example for a drive with no media. A failure
                // here just leaves the label empty.
                volumeLabel = drive.VolumeLabel;
            }
            catch{
            }

            driveLabel = drive.IsReady && !string.IsNullOrEmpty(volumeLabel) ? drive.VolumeLabel : @"Removable Disk" ;

            // Example: E:\ labelled DATA gives E:\ (DATA). An empty label or a drive that is not
            // ready gives E:\ (Removable Disk).
            return string.Format(CultureInfo.InvariantCulture, MainWindow.DriveLabelFormat, drive.Name, driveLabel);
        }

        private void RetrieveSourcePath(DriveType driveType, ref List<DriveInfo> pDriveInfos){

            // Clears the caller's list, then appends each drive of the given type in the order
            // GetDrives returns them.
            if (pDriveInfos.Count > 0){
                pDriveInfos.Clear();
            }

            foreach (DriveInfo drive in DriveInfo.GetDrives()){
                if (drive.DriveType == driveType){
                    pDriveInfos.Add(drive);
                }
            }
        }

        private void RetrieveDriveConfig(string wimImageFileName, string mountFolderName, out AddDriverConfig pAddDriverConfig){
            this.RetrieveDriveConfig(wimImageFileName, mountFolderName, true, false, false, out pAddDriverConfig);
        }

        private void RetrieveDriveConfig(string wimImageFileName, string mountFolderName, bool bAddUsbDriver, bool bNvmeDriver, bool bAddPackage, out AddDriverConfig pAddDriverConfig){
            string strSrcValue;
            string strDestValue;
            string strChipsetDir;
            List<WindowsDriverPath> listWindowsDriverPaths = null;
            List<WindowsHotfixPath> listWindowsHotfixPath = null;

            pAddDriverConfig = null;

            // Check boot.wim or install.wim
            if (string.IsNullOrEmpty(wimImageFileName) || string.IsNullOrWhiteSpace(wimImageFileName)){
                return;
            }

            // Retrieve mount folder name by rule
            if (string.IsNullOrEmpty(mountFolderName) || string.IsNullOrWhiteSpace(mountFolderName)){
                return;
            }

            // Retrieve boot.wim path
            this.RetrievePath(out strSrcValue, out strDestValue);
            if (string.IsNullOrEmpty(strDestValue) || string.IsNullOrWhiteSpace(strDestValue)){
                return;
            }

            // The image is looked up under the destination root; E:\ and boot.wim give
            // E:\sources\boot.wim. A missing file leaves the config null, and the callers report
            // the matching not-found status.
            string imageFilePath = Path.Combine(strDestValue, @"sources", wimImageFileName);
            if (!File.Exists(imageFilePath)){
                return;
            }

            // From here on a non-null config is returned even when no drivers or hotfixes are
            // added, as when chipset.xml has no entries.
            pAddDriverConfig = new AddDriverConfig();
            pAddDriverConfig.ImageFilePath = imageFilePath;
            pAddDriverConfig.MountDir = mountFolderName;

            // The mount folder is created here, before any worker runs, and the Delete*MountDir
            // methods remove it later.
            if (!Directory.Exists(pAddDriverConfig.MountDir)){
                Directory.CreateDirectory(pAddDriverConfig.MountDir);
            }


            string strPath;
            // retrieve chipset information from xml file
            listWindowsDriverPaths = new List<WindowsDriverPath>();
            this.RetrieveDriveConfigFromXmlFile(ref listWindowsDriverPaths);
            if (listWindowsDriverPaths.Count == 0){
                return;
            }

            foreach (WindowsDriverPath item in listWindowsDriverPaths){
                // add usb driver by rule
                strChipsetDir = WorkingDirectory.GetCurrentDirectory(true);
                // Entries of Unknown type are skipped. USB entries are added only when
                // bAddUsbDriver is true and NVMe entries only when bNvmeDriver is true; other
                // types are added whenever their paths are set. Paths are relative to the working
                // directory, so a PathX64 of USB\Drv\x64 under C:\Tool becomes
                // C:\Tool\USB\Drv\x64.
                if (!string.IsNullOrEmpty(strChipsetDir) && !string.IsNullOrWhiteSpace(strChipsetDir) && (item.Type != WindowsDriverTypes.Unknown)){
                    if (
                        ((item.Type != WindowsDriverTypes.USB) || bAddUsbDriver) &&
                        ((item.Type != WindowsDriverTypes.NVMe) || bNvmeDriver)
                    ){
                        // populate path for X86
                        if (!string.IsNullOrEmpty(item.PathX86) && !string.IsNullOrWhiteSpace(item.PathX86)){
                            strPath = Path.Combine(strChipsetDir, item.PathX86);
                            pAddDriverConfig.DriverPathX86.Add(strPath);
                        }

                        // populate path for X64
                        if (!string.IsNullOrEmpty(item.PathX64) && !string.IsNullOrWhiteSpace(item.PathX64)){
                            strPath = Path.Combine(strChipsetDir, item.PathX64);
                            pAddDriverConfig.DriverPathX64.Add(strPath);
                        }
                    }
                }
            }

            // check whether some packages need to install.
            if (!bAddPackage){
                // Hotfixes are read only when packages were requested. The driver paths built
                // above stay in the config either way.
                return;
            }

            // retrieve hotfix information from xml file
            listWindowsHotfixPath = new List<WindowsHotfixPath>();
            this.RetrieveHotfixConfigFromXmlFile(ref listWindowsHotfixPath);
            if (listWindowsHotfixPath.Count == 0){
                return;
            }

            // Hotfix entries have no type filter. Each non-blank x86 or x64 path is joined to the
            // working directory and added.
            foreach (WindowsHotfixPath item in listWindowsHotfixPath){
                strChipsetDir = WorkingDirectory.GetCurrentDirectory(true);
                if (!string.IsNullOrEmpty(strChipsetDir) && !string.IsNullOrWhiteSpace(strChipsetDir)){
                    // populate path for X86
                    if (!string.IsNullOrEmpty(item.PathX86) && !string.IsNullOrWhiteSpace(item.PathX86)){
                        strPath = Path.Combine(strChipsetDir, item.PathX86);
                        pAddDriverConfig.HotfixPathX86.Add(strPath);
                    }

                    // populate path for X64
                    if (!string.IsNullOrEmpty(item.PathX64) && !string.IsNullOrWhiteSpace(item.PathX64)){
                        strPath = Path.Combine(strChipsetDir, item.PathX64);
                        pAddDriverConfig.HotfixPathX64.Add(strPath);
                    }
                }
            }
        }

        /// <summary>
        /// generate chipset file name: chipset.xml
        /// </summary>
        private void GenerateDrivePathFile(){
            string strSrcMountPath;
            string strDestMountPath;
            string strChipsetDir;
            List<WindowsDriverPath> listWindowsDriverPaths;

            strSrcMountPath = strDestMountPath = string.Empty;
            strChipsetDir = string.Empty;

            listWindowsDriverPaths = new List<WindowsDriverPath>();

            strChipsetDir = WorkingDirectory.GetCurrentDirectory(true);

            strSrcMountPath = @"USB\ASMUSB\Driver";
            if (Directory.Exists(strSrcMountPath)){
                listWindowsDriverPaths.Add(new WindowsDriverPath { Manufacture = @"ASMedia", PathX86 = strSrcMountPath, PathX64 = strSrcMountPath });
            }

            strSrcMountPath = @"USB\IntelUSB30\Drivers\Win7\x86";
            strDestMountPath = @"USB\IntelUSB30\Drivers\Win7\x64";
            listWindowsDriverPaths.Add(new WindowsDriverPath { Manufacture = @"Intel", PathX86 = strSrcMountPath, PathX64 = strDestMountPath });

            strSrcMountPath = @"USB\IntelUSB30\Drivers\HCSwitch\x86";
            strDestMountPath = @"USB\IntelUSB30\Drivers\HCSwitch\x64";
            listWindowsDriverPaths.Add(new WindowsDriverPath { Manufacture = @"Intel", PathX86 = strSrcMountPath, PathX64 = strDestMountPath });

            WindowsDriverPathFile objectWindowsDriverPathFile = new WindowsDriverPathFile(Path.Combine(strChipsetDir, @"chipset.xml"));
            objectWindowsDriverPathFile.Write(listWindowsDriverPaths);
        }

        private void RetrieveDriveConfigFromXmlFile(ref List<WindowsDriverPath> pWindowsDriverPaths){
            // chipset.xml is read from the working directory into the caller's list. An empty list
            // makes RetrieveDriveConfig stop before adding drivers.
            WindowsDriverPathFile objectWindowsDriverPathFile = new WindowsDriverPathFile(Path.Combine(WorkingDirectory.GetCurrentDirectory(true), @"chipset.xml"));
            objectWindowsDriverPathFile.Read(ref pWindowsDriverPaths);
        }

        private void RetrieveHotfixConfigFromXmlFile(ref List<WindowsHotfixPath> pWindowsHotfixPath){
            // hotfix.xml is read from the same directory. An empty list leaves the config without
            // hotfix paths.
            WindowsHotfixPathFile objectWindowsHotfixPathFile = new WindowsHotfixPathFile(Path.Combine(WorkingDirectory.GetCurrentDirectory(true), @"hotfix.xml"));
            objectWindowsHotfixPathFile.Read(ref pWindowsHotfixPath);
        }
        #endregion Private methods
    }
}
