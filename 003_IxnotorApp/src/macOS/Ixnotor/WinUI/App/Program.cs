using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Ixnotor.Platform.Shell;
using WinRT;

namespace Ixnotor.App;

public static class Program {
    /// The single-instance lock this process holds; a second launch forwards its arguments and exits.
    public static SingleInstance? Instance { get; private set; }

    /// The command-line words this process was started with.
    public static string[] Arguments { get; private set; } = [];

    [STAThread]
    public static void Main(string[] args) {
        ComWrappersSupport.InitializeComWrappers();
        Arguments = args;
        if (SingleInstance.ForwardIfOwned(args)) return;
        Instance = new SingleInstance();
        Microsoft.UI.Xaml.Application.Start(_ => {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            _ = new App();
        });
    }
}
