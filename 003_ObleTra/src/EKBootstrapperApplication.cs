/*
 * Hosts the installer as a managed bootstrapper application and decides in Run how the engine is
 * driven. Silent uninstalls and silent installs chain the engine's events themselves: detect
 * completion starts a plan, plan completion starts an apply, and apply completion quits with code
 * 0. Every other launch builds the view model and window and pumps a UI dispatcher until the
 * window closes.
 */
using System;
using System.Windows.Threading;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Obsavio.CloudClient;
using System.Runtime.ExceptionServices;
using System.Reflection;

namespace ObleTra
{
    public class EKBootstrapperApplication : BootstrapperApplication
    {
        // Dispatcher to be used to execute within the UI thread that was originally on
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        /// <summary>
        ///  Default constructor for the bootstrapper.
        /// </summary>
        public EKBootstrapperApplication() : base()
        {
            // Registered before Run so that type-load failures and crashes anywhere in the session
            // are reported.
            RegisterExceptionHandling();
        }

        private void planComplete(object o, PlanCompleteEventArgs e)
        {
            // Status is an HRESULT, so a non-negative value means the plan succeeded; a zero
            // handle applies without a parent window.
            if (e.Status >= 0)
            {
                Engine.Apply(IntPtr.Zero);
            }
        }

        private void applyComplete(object o, ApplyCompleteEventArgs e)
        {
            // Close the bootstrapper
            Engine.Quit(0);
        }

        protected override void Run()
        {
            Engine.Log(LogLevel.Standard, string.Format("Launching the custom bootstrapper. Action: {0}, Display: {1}, Relation: {2}", Command.Action, Command.Display, Command.Relation));
            // Captured on the thread that runs Run so view-model callbacks from the engine can
            // marshal message boxes onto it.
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            // Quietly auto-uninstall old (if applicable)
            if (Command.Action == LaunchAction.Uninstall && 
                (Command.Display == Display.Embedded || 
                Command.Display == Display.None) && 
                (Command.Relation == RelationType.Upgrade || 
                Command.Relation == RelationType.None))
            {
                // Handlers are attached before Detect starts so the whole detect, plan, apply,
                // quit chain is in place.
                PlanComplete += planComplete;
                ApplyComplete += applyComplete;
                DetectComplete += (object o, DetectCompleteEventArgs e) => { Engine.Plan(LaunchAction.Uninstall); };
                Engine.Detect();
            }
            // Quietly auto-install new
            else if (Command.Action == LaunchAction.Install && Command.Display == Display.None)
            {
                PlanComplete += planComplete;
                ApplyComplete += (object o, ApplyCompleteEventArgs e) => applyComplete(o,e);
                DetectComplete += (object o, DetectCompleteEventArgs e) => { Engine.Plan(LaunchAction.Install); };
                Progress += (object o, ProgressEventArgs e) =>
                {
                    System.Console.WriteLine(e.OverallPercentage);
                    Engine.Log(LogLevel.Standard, $"Outputting progress: {e.OverallPercentage}");
                };
                Error += (object o, ErrorEventArgs e) => {
                    // Any error cancels the silent install instead of prompting.
                    e.Result = Result.Cancel;
                    System.Console.WriteLine("ERROR");
                    Engine.Log(LogLevel.Standard, "Outputting ERROR: " + e.ErrorMessage);
                };
                Engine.Detect();
            }
            // Launch the UI
            else
            {
                // The view model subscribes to DetectPackageComplete in its constructor, so it
                // must exist before Detect is called; the window constructor waits on that event's
                // flag.
                MainViewModel model = new MainViewModel(this);
                model.Bootstrapper.Engine.Detect();
                MainView mainView = new MainView(model);
                mainView.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();
                mainView.Show();
                // Pumps messages on this thread until the window's Closed handler shuts the
                // dispatcher down.
                Dispatcher.Run();
            }
        }

        private static void RegisterExceptionHandling()
        {
            AppDomain.CurrentDomain.FirstChanceException += new EventHandler<FirstChanceExceptionEventArgs>((sender, args) =>
            {
                // First-chance events fire even for exceptions that are later caught, so a report
                // is sent for every type-load failure, handled or not.
                if (args.Exception is ReflectionTypeLoadException || args.Exception is TypeLoadException)
                {
                    new AnonReportSender().SyncSendExceptionReport(args.Exception, "firstChance", true);
                }
            });
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(((sender, args) =>
            {
                Exception exception = (Exception)args.ExceptionObject;
                new AnonReportSender().SyncSendExceptionReport(exception, null, true);
            }
           ));
        }
    }
}
