using Ixnotor.Platform.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace Ixnotor.App;

public static class Program {
	/// The single-instance lock this process holds; a second launch forwards its arguments and exits.
	public static SingleInstance Instance { get; private set; } = default!;

	/// The command-line words this process was started with.
	public static string[] Arguments { get; private set; } = [];

	/// Velopack's hooks run first, so an uninstall removes the Explorer menu
	/// before anything else of the app starts.
	[STAThread]
	private static void Main(string[] args) {
		VelopackApp.Build().OnBeforeUninstallFastCallback(_ => {
			ExplorerMenu.Unregister();
		}).Run();
		Arguments = args;
		// A screenshot tour skips the single-instance lock, so Instance is left unset in that mode
		// and the tour can run beside a normal instance.
		if (ScreenshotTour.OutputFolder == null) {
			Instance = new SingleInstance("IxnotorApp");
			if (!Instance.IsFirst) {
				// Shell handoffs are expected to exit immediately. Others send
				// --show and then take over from a quiet incumbent.
				if (Instance.Send(args.Length == 0 ? ["--show"] : args, 3)) {
					return;
				}
				// The incumbent gets up to 8 seconds to hand over; if it does not, this launch
				// logs why and exits without starting any UI.
				if (!Instance.TakeOver(TimeSpan.FromSeconds(8))) {
					CrashLog.Write("single-instance", null, "Another Ixnotor is running but did not answer; this launch (" + string.Join(' ', args) + ") was dropped. End the old Ixnotor.exe in Task Manager if it stays unresponsive.");
					Instance.Dispose();

					return;
				}
			}
		}
		AppDomain.CurrentDomain.UnhandledException += (_, e) => {
			CrashLog.Write("domain", e.ExceptionObject as Exception, null);
		};
		TaskScheduler.UnobservedTaskException += (_, e) => {
			CrashLog.Write("task", e.Exception, null);
		};
		// COM wrappers are set up before Application.Start, because starting the app already goes
		// through WinRT interop.
		WinRT.ComWrappersSupport.InitializeComWrappers();
		Application.Start(_ => {
			// Installed before App is built, so awaits inside App resume on this UI thread's
			// dispatcher queue.
			SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
			new App();
		});
	}
}
