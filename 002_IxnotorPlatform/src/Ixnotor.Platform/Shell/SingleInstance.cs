using System.IO.Pipes;

namespace Ixnotor.Platform.Shell;

/// <summary>
/// One Ixnotor per user. The first launch holds a named mutex and listens on a named pipe;
/// later launches (Explorer verbs, Send To, the jump list, ixnotor: links) hand their
/// command-line words to it over the pipe and exit.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _name;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Takes the lock called <paramref name="name"/> (per user) if no other process holds it.</summary>
    public SingleInstance(string name)
    {
        _name = $"{name}-{Environment.UserName}";   // pipe names are machine-wide
        _mutex = new Mutex(false, _name);
        IsFirst = Take(TimeSpan.Zero);
    }

    /// <summary>Whether this process holds the lock.</summary>
    public bool IsFirst { get; private set; }

    /// <summary>The words of a later launch; raised on a background thread.</summary>
    public event Action<IReadOnlyList<string>>? Received;

    /// <summary>Hands <paramref name="args"/> to the running instance; false when it has not
    /// taken them within <paramref name="timeoutSeconds"/>.</summary>
    public bool Send(string[] args, int timeoutSeconds)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        try
        {
            using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            pipe.ConnectAsync(timeout.Token).GetAwaiter().GetResult();
            var writer = new BinaryWriter(pipe);
            writer.Write(args.Length);
            foreach (var arg in args) writer.Write(arg);
            writer.Flush();
            // The one-byte answer says the instance read them, not just that its pipe was open.
            return pipe.ReadAsync(new byte[1], timeout.Token).AsTask().GetAwaiter().GetResult() == 1;
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Waits up to <paramref name="wait"/> for the running instance to let go of the lock and takes it.</summary>
    public bool TakeOver(TimeSpan wait) => IsFirst = Take(wait);

    /// <summary>Starts taking the launches that <see cref="Send"/> forwards.</summary>
    public void Listen() => _ = Task.Run(async () =>
    {
        var waiting = Server();
        try
        {
            while (true)
            {
                await waiting.WaitForConnectionAsync(_stop.Token);
                // The next pipe waits before this one is let go, so launches that arrive
                // together (one per item Explorer was given) all get through.
                await using var pipe = waiting;
                waiting = Server();
                try
                {
                    var reader = new BinaryReader(pipe);
                    var args = new string[reader.ReadInt32()];
                    for (var i = 0; i < args.Length; i++) args[i] = reader.ReadString();
                    pipe.WriteByte(1);
                    Received?.Invoke(args);
                }
                catch (IOException) { }   // a launch that gave up half-way
            }
        }
        catch (OperationCanceledException) { }
        finally { await waiting.DisposeAsync(); }
    });

    public void Dispose()
    {
        _stop.Cancel();
        if (IsFirst)
        {
            IsFirst = false;
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }   // another thread took it; it is freed when the process ends
        }
        _mutex.Dispose();
    }

    private NamedPipeServerStream Server() => new(_name, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private bool Take(TimeSpan wait)
    {
        try { return _mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { return true; }   // the holder ended without letting go
    }
}
