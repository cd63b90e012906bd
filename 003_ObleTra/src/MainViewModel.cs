/*
 * Holds the installer's UI state and turns user commands into engine calls, then turns the
 * engine's callbacks back into state the views bind to. Install and uninstall commands set
 * IsThinking and ask the engine to plan; OnPlanComplete applies a successful plan, and
 * OnApplyComplete sets the finished, failed and launch flags and, after a successful install, runs
 * the extension installer and tray app. Cancellation is a shared flag: Exit or Cancel set it, and
 * the next progress callback or shutdown asks the user on the UI dispatcher. Detection callbacks
 * set Collision and DetectionComplete, which the main window waits on.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Automation;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Obsavio.UI;

namespace ObleTra
{
    /// <summary>
    /// Primary logic operations for the UI
    /// </summary>
    public class MainViewModel : PropertyNotifyBase
    {
        #region Internal Tracking
        /// <summary>
        /// Set by CancelCommand, or by ExitCommand while busy; consumed and cleared by the next
        /// progress callback, which asks the user to confirm.
        /// </summary>
        private bool cancel = false;
        private bool installEnabled_ = false;
        private bool uninstallEnabled_ = false;
        private bool launchEnabled_ = false;
        private bool installFailed_ = false;
        private bool uninstallComplete_ = false;
        private bool isThinking_ = false;
        private int progress_ = 0;
        private bool detectionComplete_ = false;
        private bool collision_ = false;
        /// <summary>
        /// Browser choices: each selected one adds its name to the extension installer's arguments
        /// after install; only the Chrome and Firefox flags also close running browser processes
        /// before installing.
        /// </summary>
        private bool chrome_ = false;
        private bool firefox_ = false;
        private bool opera_ = false;
        private bool edge_ = false;
        /// <summary>
        /// Backing field for DisableUnlock, which also mirrors its value into an engine variable.
        /// </summary>
        private bool disableUnlock = false;
        #endregion

        /// <summary>
        /// The flags are reset before Bootstrapper is assigned; this works because only
        /// DisableUnlock's setter touches Bootstrapper, and it is not set here.
        /// </summary>
        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            IsThinking = false;
            DetectionComplete = false;
            Collision = false;
            Chrome = false;
            Firefox = false;
            Opera = false;
            cancel = false;

            // Only Install and Uninstall launch actions enable a command; any other action leaves
            // both false, which makes the main window show the install/uninstall page.
            if (bootstrapper.Command.Action == LaunchAction.Install)
                InstallEnabled = true;
            else if (bootstrapper.Command.Action == LaunchAction.Uninstall)
                UninstallEnabled = true;

            this.Bootstrapper = bootstrapper;
            // All handlers are attached here, before Run calls Detect, so no detection or progress
            // event is missed.
            this.Bootstrapper.ApplyComplete += OnApplyComplete;
            this.Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            this.Bootstrapper.PlanComplete += OnPlanComplete;
            this.Bootstrapper.Progress +=OnProgressUpdate;
            this.Bootstrapper.ExecuteProgress +=OnExecuteProgressUpdate;
            this.Bootstrapper.Error +=ExecuteError;

            this.Bootstrapper.DetectRelatedBundle +=OnDetectRelatedBundle;
            this.Bootstrapper.PlanRelatedBundle += OnPlanRelatedBundle;
            this.Bootstrapper.RestartRequired += BootstrapperRestartRequired;
            this.Bootstrapper.Shutdown+=OnBootstrapperShutdown;
        }

        #region Properties
        public bool InstallEnabled
        {
            get { return installEnabled_; }
            set
            {
                installEnabled_ = value;
                RaisePropertyChanged(nameof(InstallEnabled));
            }
        }

        public bool UninstallEnabled
        {
            get { return uninstallEnabled_; }
            set
            {
                uninstallEnabled_ = value;
                RaisePropertyChanged(nameof(UninstallEnabled));
            }
        }

        public bool LaunchEnabled
        {
            get { return launchEnabled_; }
            set
            {
                launchEnabled_ = value;
                RaisePropertyChanged(nameof(LaunchEnabled));
            }
        }

        public bool InstallFailed
        {
            get { return installFailed_; }
            set
            {
                installFailed_ = value;
                RaisePropertyChanged(nameof(InstallFailed));
            }
        }

        public bool UninstallComplete
        {
            get { return uninstallComplete_; }
            set
            {
                uninstallComplete_ = value;
                RaisePropertyChanged(nameof(UninstallComplete));
            }
        }

        public bool IsThinking
        {
            get { return isThinking_; }
            set
            {
                isThinking_ = value;
                RaisePropertyChanged(nameof(IsThinking));
                // NotIsThinking is derived from the same field, so bindings to it are told to
                // refresh as well.
                RaisePropertyChanged(nameof(NotIsThinking));
            }
        }
        public bool NotIsThinking
        {
            get { return !isThinking_; }
        }

        public int Progress
        {
            get { return progress_; }
            set
            {
                progress_ = value;
                RaisePropertyChanged(nameof(Progress));
            }
        }

        public bool DetectionComplete
        {
            get { return detectionComplete_; }
            set
            {
                detectionComplete_ = value;
                RaisePropertyChanged(nameof(DetectionComplete));
            }
        }

        public bool Collision
        {
            get { return collision_; }
            set
            {
                collision_ = value;
                RaisePropertyChanged(nameof(Collision));
            }
        }

        public bool Chrome
        {
            get { return chrome_; }
            set
            {
                chrome_ = value;
                RaisePropertyChanged(nameof(Chrome));
            }
        }

        public bool Firefox
        {
            get { return firefox_; }
            set
            {
                firefox_ = value;
                RaisePropertyChanged(nameof(Firefox));
            }
        }

        public bool Opera
        {
            get { return opera_; }
            set
            {
                opera_ = value;
                RaisePropertyChanged(nameof(Opera));
            }
        }

        public bool Edge
        {
            get { return edge_; }
            set
            {
                edge_ = value;
                RaisePropertyChanged(nameof(Edge));
            }
        }

        public bool DisableUnlock { 
            get
            {
                return disableUnlock;
            }
            set
            {
                disableUnlock = value;
                if (disableUnlock)
                {
                    // The setter dereferences Bootstrapper, so it can only be used after
                    // construction; true stores the variable's own name as its value, false stores
                    // an empty string.
                    this.Bootstrapper.Engine.StringVariables["ENTERPRISEMODE"] = "ENTERPRISEMODE";
                }
                else
                {
                    this.Bootstrapper.Engine.StringVariables["ENTERPRISEMODE"] = "";
                }
            }
        }

        public BootstrapperApplication Bootstrapper { get; private set; }
        #endregion

        #region UI Functions
        /// <summary>
        /// Called to run the install
        /// </summary>
        private void installExecute()
        {
            // Session of this installer process, used to limit which browser processes are closed.
            int session = Process.GetCurrentProcess().SessionId;

            if (Chrome)
            {
                Process[] chromeProcesses = Process.GetProcessesByName("chrome");
                foreach (Process chromeProcesse in chromeProcesses)
                {
                    //Kill process only if it's in the current session (e.g. false if it belongs to another user on the system)
                    if (chromeProcesse.SessionId == session) chromeProcesse.Kill();
                }
            }
            if (Firefox)
            {
                Process[] firefoxProcesses = Process.GetProcessesByName("firefox");
                foreach (Process firefoxProcess in firefoxProcesses)
                {
                    //Kill process only if it's in the current session (e.g. false if it belongs to another user on the system)
                    if (firefoxProcess.SessionId == session) firefoxProcess.Kill();
                }
            }

            // Set before planning so Exit turns into a cancel request while the engine works; the
            // chain continues in OnPlanComplete and ends in OnApplyComplete.
            IsThinking = true;
            this.Bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        /// <summary>
        /// Called to perform the uninstall
        /// </summary>
        private void uninstallExecute()
        {
            // Runs the bundle's approved executable with -u before the uninstall plan, passing the
            // handle stored by MainView, so the main window must already exist.
            this.Bootstrapper.Engine.LaunchApprovedExe(MainView.Instance.Handle, "BrowserExtensionInstallerExe", "-u");

            ServiceController client_service = new ServiceController("ObsavioService");
            // Stops the service only when it reports Running; Stop returns without waiting for the
            // service to reach Stopped.
            if (client_service.Status == ServiceControllerStatus.Running)
                client_service.Stop();

            IsThinking = true;
            this.Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
        }

        /// <summary>
        /// Called to exit the installer
        /// </summary>
        private void exitExecute()
        {
            // Quits with exit code 0 in every case, including after a failed apply.
            this.Bootstrapper.Engine.Quit(0);
        }

        private void launchExecute()
        {
            // LaunchTarget may hold a literal [ProgramFilesFolder] token, which is swapped for the
            // engine's variable of that name; for example [ProgramFilesFolder]X\y.exe becomes that
            // folder's path followed by X\y.exe.
            string target = this.Bootstrapper.Engine.StringVariables["LaunchTarget"];
            target = target.Replace("[ProgramFilesFolder]", this.Bootstrapper.Engine.StringVariables["ProgramFilesFolder"]);
            this.Bootstrapper.Engine.Log(LogLevel.Standard, $"Attempting to launch Obsavio at: \"{target}\"");
            ProcessStartInfo startInfo = new ProcessStartInfo(target);

            Process.Start(startInfo);
            // The installer quits right after starting the program.
            exitExecute();
        }

        private void launchTrayApp()
        {
            // Same token substitution as launchExecute, but the installer stays open.
            string target = this.Bootstrapper.Engine.StringVariables["TrayAppLocation"];
            target = target.Replace("[ProgramFilesFolder]", this.Bootstrapper.Engine.StringVariables["ProgramFilesFolder"]);

            ProcessStartInfo startInfo = new ProcessStartInfo(target);

            Process.Start(startInfo);
        }
        #endregion

        #region Customize the bootstrapper
        /// <summary>
        /// Called when the engine has finished applying the action
        /// </summary>
        /// <param name="sender">Sending object</param>
        /// <param name="e">Apply complete arguments</param>
        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            this.Bootstrapper.Engine.Log(LogLevel.Standard, string.Format("ApplyComplete result: {0}, status: {1}", e.Result, e.Status));
            IsThinking = false;
            // Launch is offered only after a successful install: a successful uninstall has
            // InstallEnabled false, so it sets UninstallComplete instead.
            bool launch = (e.Status == 0 && InstallEnabled);
            // Both commands are disabled after any apply, successful or not.
            InstallEnabled = false;
            UninstallEnabled = false;
            LaunchEnabled = launch;
            if (e.Status == 0)
            {
                UninstallComplete = !launch;
                if (launch)
                {
                    // With Chrome and Edge selected the arguments are "-i chrome edge", always in
                    // the order chrome, firefox, opera, edge.
                    StringBuilder args = new StringBuilder("-i");
                    if (Chrome)
                    {
                        args.Append(" chrome");
                    }
                    if (Firefox)
                    {
                        args.Append(" firefox");
                    }
                    if (Opera)
                    {
                        args.Append(" opera");
                    }
                    if (Edge)
                    {
                        args.Append(" edge");
                    }
                    this.Bootstrapper.Engine.LaunchApprovedExe(MainView.Instance.Handle, "BrowserExtensionInstallerExe", args.ToString());

                    launchTrayApp();
                }
            }
            else
            {
                // Any non-zero status, from install or uninstall, sets the failed flag and offers
                // no launch.
                InstallFailed = true;
            }
        }

        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Major is at most 2 and Minor is at most 6
            if (e.Operation == RelatedOperation.Downgrade || (e.Version.Major <= 2 && e.Version.Minor <= 6))
            {
                Collision = true;
            }
        }

        private void OnPlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            // For any action other than uninstall, each related bundle is planned for removal; on
            // uninstall the request is left as the engine set it.
            if (this.Bootstrapper.Command.Action != LaunchAction.Uninstall)
                e.State = RequestState.Absent;
        }

        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            // Raised per package, so this becomes true once the first package finishes detection.
            DetectionComplete = true;
        }

        /// <summary>
        /// Called when the engine has determined the actions to be performed
        /// </summary>
        /// <param name="sender">Sending object</param>
        /// <param name="e">Plan arguments</param>
        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A negative HRESULT status stops the chain here; IsThinking stays true because only
            // OnApplyComplete clears it.
            if (e.Status >= 0)
            {
                this.Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Called to record progress while applying the plan
        /// </summary>
        /// <param name="sender">Sending object</param>
        /// <param name="e">Progress arguments</param>
        private void OnProgressUpdate(object sender, ProgressEventArgs e)
        {
            // OverallPercentage is copied to Progress for binding before the cancel check.
            Progress = e.OverallPercentage;

            if (cancel)
            {
                MessageBoxResult result = MessageBoxResult.None;
                // Invoke is synchronous, so result holds the user's answer when it is tested
                // below; any answer clears the request, so one click asks once.
                EKBootstrapperApplication.BootstrapperDispatcher.Invoke(new Action(() =>
                {
                    result = MessageBox.Show("Are you sure you want to cancel?", "Obsavio Installer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }));
                if (result == MessageBoxResult.Yes)
                {
                    e.Result = Result.Cancel;
                }
                cancel = false;
            }
        }

        /// <summary>
        /// Called to record progress of each package while packages are being install
        /// </summary>
        /// <param name="sender">Sending object</param>
        /// <param name="e">Execute progress arguments</param>
        private void OnExecuteProgressUpdate(object sender, ExecuteProgressEventArgs e)
        {
            // Same confirmation as the overall progress handler, so a request is answered by
            // whichever progress callback arrives first.
            if (cancel)
            {
                MessageBoxResult result = MessageBoxResult.None;
                EKBootstrapperApplication.BootstrapperDispatcher.Invoke(new Action(() =>
                {
                    result = MessageBox.Show("Are you sure you want to cancel?", "Obsavio Installer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }));
                if (result == MessageBoxResult.Yes)
                {
                    e.Result = Result.Cancel;
                }
                cancel = false;
            }
        }

        private void ExecuteError(object sender, ErrorEventArgs e)
        {
            // Locks the view model so concurrent error callbacks show their message boxes one at a
            // time.
            lock (this)
            {
                if (ErrorType.HttpServerAuthentication == e.ErrorType || ErrorType.HttpProxyAuthentication == e.ErrorType)
                {
                    // Authentication failures are aborted without asking.
                    e.Result = Result.Abort;
                }
                else
                {
                    MessageBoxButton msgbox = MessageBoxButton.OK;
                    // The low four bits of UIHint pick the buttons; values other than 0, 1, 3 and
                    // 4 keep the OK default.
                    switch (e.UIHint & 0xf)
                    {
                        case 0: msgbox = MessageBoxButton.OK; break;
                        case 1: msgbox = MessageBoxButton.OKCancel; break;
                        case 3: msgbox = MessageBoxButton.YesNoCancel; break;
                        case 4: msgbox = MessageBoxButton.YesNo; break;
                    }
                    MessageBoxResult result = MessageBoxResult.None;
                    EKBootstrapperApplication.BootstrapperDispatcher.Invoke((Action)delegate
                    {
                        result = MessageBox.Show(e.ErrorMessage, "Obsavio Installer", msgbox, MessageBoxImage.Hand);
                    });
                    // The answer is passed through only when the hint matched a supported layout;
                    // the cast keeps the number, so Yes (6) becomes the Result with value 6. For
                    // hint 2 the box shows OK, but 2 is not 0, so the result is Abort.
                    if ((e.UIHint & 0xf) == (int)msgbox)
                    {
                        e.Result = (Result)result;
                    }
                    else
                    {
                        e.Result = Result.Abort;
                    }
                }
            }
        }

        private void BootstrapperRestartRequired(object sender, RestartRequiredEventArgs e)
        {
        }

        private void OnBootstrapperShutdown(object sender, ShutdownEventArgs e)
        {
            this.Bootstrapper.Engine.Log(LogLevel.Standard, "Engine shutdown has been requested.");
            // The shutdown question is asked only while an install or uninstall is running; Yes
            // cancels, and a pending cancel request is cleared either way.
            if (IsThinking)
            {
                MessageBoxResult result = MessageBoxResult.None;
                EKBootstrapperApplication.BootstrapperDispatcher.Invoke(new Action(() =>
                {
                    result = MessageBox.Show("Are you sure you want to cancel?", "Obsavio Installer", MessageBoxButton.YesNo, MessageBoxImage.Question);
                }));
                if (result == MessageBoxResult.Yes)
                {
                    e.Result = Result.Cancel;
                }
                cancel = false;
            }
        }
        #endregion

        #region Mapped Commands
        public RelayCommand InstallCommand
        {
            get
            {
                // Created once on first access; the command can run only while InstallEnabled is
                // true, rechecked whenever WPF requeries commands.
                if (installCommand_ == null)
                {
                    installCommand_ = new RelayCommand(
                        param => installExecute(),
                        param => InstallEnabled);
                }

                return installCommand_;
            }
        }
        private RelayCommand installCommand_;

        public RelayCommand UninstallCommand
        {
            get
            {
                if (uninstallCommand_ == null)
                {
                    // Same lazy pattern, enabled only while UninstallEnabled is true.
                    uninstallCommand_ = new RelayCommand(
                        param => uninstallExecute(),
                        param => UninstallEnabled);
                }

                return uninstallCommand_;
            }
        }
        private RelayCommand uninstallCommand_;

        public RelayCommand ExitCommand
        {
            get
            {
                if (exitCommand_ == null)
                {
                    exitCommand_ = new RelayCommand(
                        param =>
                        {
                            // While the engine is busy, exit only requests cancellation, which the
                            // next progress callback confirms; otherwise it quits with code 0.
                            if (IsThinking)
                            {
                                cancel = true;
                            }
                            else
                            {
                                exitExecute();
                            }
                        });
                }

                return exitCommand_;
            }
        }
        private RelayCommand exitCommand_;

        public RelayCommand LaunchCommand
        {
            get
            {
                if (launchCommand_ == null)
                {
                    launchCommand_ = new RelayCommand(
                        param => launchExecute());
                }

                return launchCommand_;
            }
        }
        private RelayCommand launchCommand_;

        public RelayCommand CancelCommand
        {
            get
            {
                if (cancelCommand_ == null)
                {
                    cancelCommand_= new RelayCommand(
                        param => cancel = true);
                }

                return cancelCommand_;
            }
        }
        private RelayCommand cancelCommand_;
        #endregion
    }
}
