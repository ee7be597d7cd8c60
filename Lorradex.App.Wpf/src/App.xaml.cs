/*
 * Runs the WPF application as a single instance. The first process takes a named mutex, builds the
 * token store, session and auth services in that order, shows the shell window and starts
 * listening on a named pipe. A later process instead sends its first non-blank argument over that
 * pipe and shuts down. Hyperlink navigation anywhere in the app opens the default browser. On exit
 * it revokes the OLE message filter, shuts down the Python runtime if it was started, and releases
 * the mutex.
 */
using Lorradex.App.Wpf.Interop;
using Lorradex.App.Wpf.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
namespace Lorradex.App.Wpf
{
    public partial class App : Application
    {
        private TokenStore? _store;
        private SessionService? _session;
        private AuthService? _auth;

        private const string MutexName = "Lorradex.SingleInstance";
        private const string PipeName = "Lorradex.SingleInstancePipe";
        /// <summary>
        /// Kept in a static field so the named mutex stays open for as long as the first process
        /// runs; OnExit releases and disposes it.
        /// </summary>
        private static Mutex? _singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A class handler fires for every Hyperlink in the app; marking the event handled
            // stops the default navigation from running as well.
            EventManager.RegisterClassHandler(
                typeof(Hyperlink),
                Hyperlink.RequestNavigateEvent,
                new RequestNavigateEventHandler((s, args) =>
                {
                    OpenUrlInBrowser(args.Uri.AbsoluteUri);
                    args.Handled = true;
                }));
            _singleInstanceMutex = new Mutex(
                initiallyOwned: true,
                name: MutexName,
                out bool createdNew);

            // The mutex already existed, so another instance is running. Arguments are forwarded
            // on a best-effort basis, and a failure such as the 500 ms connect timeout is
            // swallowed so this process still exits.
            if (!createdNew)
            {
                if (e.Args is { Length: > 0 })
                {
                    try
                    {
                        SendArgsToFirstInstance(e.Args);
                    }
                    catch
                    {
                    }
                }
                Shutdown();
                return;
            }

            OleMessageFilter.Register();
            // Closing windows no longer ends the app by itself, so the shell's Closed handler
            // below is what calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _store = new TokenStore("LorradexApp");
            _session = new SessionService(_store);
            _auth = new AuthService(_session);

            var shell = new ShellWindow(_session, _auth);
            shell.Closed += (_, _) => Shutdown();
            Current.MainWindow = shell;
            shell.Show();

            // Started after the shell is shown, so any forwarded argument has a window to go to.
            StartIpcServer(shell);

            if (e.Args is { Length: > 0 })
            {
                shell.HandleStartupArgs(e.Args);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                OleMessageFilter.Revoke();
                if (Python.Runtime.PythonEngine.IsInitialized)
                {
                    Python.Runtime.PythonEngine.Shutdown();
                }
                // Any exception here is swallowed so that base.OnExit still runs.
                _singleInstanceMutex?.ReleaseMutex();
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }
            catch
            {
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Each loop pass makes a fresh single-instance pipe server and waits for one client. It
        /// reads one line, skips blank lines, and passes the line to the shell on the UI thread
        /// through Dispatcher.Invoke. The using declarations dispose the server before the next
        /// pass, and the catch keeps the loop running after an error.
        /// </summary>
        private static void StartIpcServer(ShellWindow shell)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        using var server = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            maxNumberOfServerInstances: 1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);

                        await server.WaitForConnectionAsync().ConfigureAwait(false);
                        using var reader = new StreamReader(server);
                        string? arg = await reader.ReadLineAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(arg)) continue;

                        Current.Dispatcher.Invoke(() => shell.HandleStartupArgs(new[] { arg }));
                    }
                    catch
                    {
                        // Keep listener alive across transient pipe errors.
                    }
                }
            });
        }
        /// <summary>
        /// Only the first argument is sent, and a blank one sends nothing. Connect throws if no
        /// server accepts within 500 ms. AutoFlush pushes the line onto the pipe before the writer
        /// is disposed.
        /// </summary>
        private static void SendArgsToFirstInstance(string[] args)
        {
            var arg = args.Length > 0 ? args[0] : string.Empty;
            if (string.IsNullOrWhiteSpace(arg)) return;

            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(500);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(arg);
        }
        /// <summary>
        /// UseShellExecute lets the shell choose the handler for the URL; any failure to launch is
        /// ignored.
        /// </summary>
        static void OpenUrlInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {

            }
        }
    }
}
