namespace Ixnotor.App;

public static class Program {
	/// The single-instance lock this process holds; a second launch forwards its arguments and exits.
	public static Ixnotor.Platform.Shell.SingleInstance Instance { get; private set; } = default !;

	/// The command-line words this process was started with.
	public static string[] Arguments { get; private set; } = [];

	/// Velopack's hooks run first, so an uninstall removes the Explorer menu
	/// before anything else of the app starts.
	[System.STAThread]
	private static void Main(string[] args) {
		Velopack.VelopackApp.Build().OnBeforeUninstallFastCallback((_) => {
			Ixnotor.Platform.Shell.ExplorerMenu.Unregister();
		}).Run();
		Program.Arguments = args;
		if (ScreenshotTour.OutputFolder == null) {
			Instance = new Ixnotor.Platform.Shell.SingleInstance("IxnotorApp");
			if (Instance.IsFirst == false) {
				// Shell handoffs are expected to exit immediately. Others send
				// --show and then take over from a quiet incumbent.
				if (Instance.Send(args.Length == 0 ? new string[] { "--show" } : args, 3)) {
					return;
				}
				if (Instance.TakeOver(System.TimeSpan.FromSeconds(8)) == false) {
					CrashLog.Write("single-instance", null, "Another Ixnotor is running but did not answer; this launch (" + string.Join(' ', args) + ") was dropped. End the old Ixnotor.exe in Task Manager if it stays unresponsive.");
					Instance.Dispose();

					return;
				}
			}
		}
		System.AppDomain.CurrentDomain.UnhandledException += (object _, System.UnhandledExceptionEventArgs e) => {
			CrashLog.Write("domain", e.ExceptionObject as System.Exception, null);
		};
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (object? _, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e) => {
			CrashLog.Write("task", e.Exception, null);
		};
		WinRT.ComWrappersSupport.InitializeComWrappers();
		Microsoft.UI.Xaml.Application.Start((Microsoft.UI.Xaml.ApplicationInitializationCallbackParams _) => {
			System.Threading.SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
			new App();
		});
	}
}
