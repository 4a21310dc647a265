/*
 * Shows uncaught UI-thread exceptions in a warning box rather than letting them end the process,
 * and at startup routes data-binding diagnostics to the console and to a listener that breaks into
 * the debugger.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Kit_Studio_2017
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.MessageBox.Show("An unhandled exception just occurred:\n\n" + e.Exception.Message, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Setting Handled lets the application keep running once the message box is dismissed.
            e.Handled = true;
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            // for easier debugging of binding problems
            PresentationTraceSources.Refresh();
            PresentationTraceSources.DataBindingSource.Listeners.Add(new ConsoleTraceListener());
            PresentationTraceSources.DataBindingSource.Listeners.Add(new DebugTraceListener());
            // Warning level reports failed bindings while leaving out routine informational
            // traces.
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;

            base.OnStartup(e);
        }


    }

}
