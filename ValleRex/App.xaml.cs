/*
 * Starts the WPF application, sends unhandled dispatcher and task exceptions to the logger rather
 * than letting them end the process, and shows the main window that Activate later brings forward.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;

namespace ValleRex {
	public class App : Application {
		public static ReadOnlyCollection<string> Arguments;

		private static MainWindow mainWindow = null;

		protected override void OnStartup(StartupEventArgs e) {
			base.OnStartup(e);

			DispatcherUnhandledException += (s, ev) => {
				LogUnhandledException("DispatcherUnhandledException", ev.Exception);
				// Marking it handled keeps the dispatcher running after the error is logged.
				ev.Handled = true;
			};

			TaskScheduler.UnobservedTaskException += (s, ev) => {
				LogUnhandledException("UnobservedTaskException", ev.Exception);
				// Marking it observed keeps it from being rethrown as unhandled.
				ev.SetObserved();
			};

			mainWindow = new MainWindow();
			mainWindow.Show();
		}

		private void LogUnhandledException(String source, Exception exception) {
			String message = "Unhandled exception (" + source + ")";
			try {
				AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
				message = String.Format("Unhandled exception in {0} v{1}", assemblyName.Name, assemblyName.Version);
			}
			catch (Exception ex) {
				Logger.Error("Exception in LogUnhandledException", ex, ws: true);
			}
			finally {
				// Runs in finally, so the original exception is still logged when reading the
				// assembly name fails.
				Logger.Error(message, exception, ws: true);
			}
		}

		public void Activate() {
			MainWindow.Activate();
			mainWindow.NewInstance();
		}
	}
}
