/*
 * Shows unhandled exceptions in an error dialog. UI-thread errors are then marked handled so the
 * app keeps running. Other unhandled exceptions are only reported.
 */
using System;
using System.Windows;

namespace QualityDownloader
{
    public partial class App : Application
    {
        public App()
        {
            this.DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show("Unhandled: " + e.Exception, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                MessageBox.Show("Fatal: " + e.ExceptionObject, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            };
        }
    }
}
