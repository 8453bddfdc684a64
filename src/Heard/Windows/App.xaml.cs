using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Linq;

namespace Heard.Windows;

public partial class App : Application
{
    private const string MutexName = @"Local\Heard.Windows.Singleton.v1";
    private const string PipeName = "Heard.Windows.Activate.v1";

    private Mutex? _mutex;
    private bool _ownsMutex;
    private CancellationTokenSource? _pipeCancellation;
    private MainWindow? _mainWindow;
    private WindowsNotificationService? _notificationService;

    protected override void OnStartup(StartupEventArgs e)
    {
        AppLog.Initialize();
        AppLog.Info("Application startup. Arguments=" + string.Join(' ', e.Args));
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("Unhandled dispatcher exception.", args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            AppLog.Error($"Unhandled application-domain exception. Terminating={args.IsTerminating}",
                args.ExceptionObject as Exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved task exception.", args.Exception);
        };
        // Verification mode exits before the mutex is taken, so it can run while a normal copy is
        // already open.
        if (e.Args.Any(arg => string.Equals(arg, "--verify-notifications", StringComparison.OrdinalIgnoreCase)))
        {
            var verificationResult = NativeNotificationVerification.Run();
            Environment.ExitCode = verificationResult;
            Shutdown(verificationResult);
            return;
        }
        // The first process to create this mutex owns it. A later launch only signals that owner
        // and then exits.
        _mutex = new Mutex(true, MutexName, out _ownsMutex);
        if (!_ownsMutex)
        {
            AppLog.Info("Another heard instance owns the singleton mutex; requesting activation.");
            // Waits up to 1.5 seconds for the owner's pipe. If the owner has not started listening
            // yet, the failure is logged and this launch still exits.
            SignalExistingInstance();
            _mutex.Dispose();
            _mutex = null;
            Shutdown();
            return;
        }

        // Notifications are registered before the window exists, so the window is built with the
        // service already set up.
        base.OnStartup(e);
        _notificationService = new WindowsNotificationService();
        _notificationService.Invoked += NotificationService_Invoked;
        var notificationsRegistered = _notificationService.Register();
        AppLog.Info($"Windows notification registration result={notificationsRegistered}.");

        _mainWindow = new MainWindow(_notificationService);
        MainWindow = _mainWindow;
        StartActivationPipe();

        var launchedForStartup = e.Args.Any(arg =>
            string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));
        AppLog.Info(
            $"Launch mode: BackgroundArgument={launchedForStartup}; " +
            $"StartMinimized={_mainWindow.Settings.StartMinimized}; " +
            $"StartListeningOnLaunch={_mainWindow.Settings.StartListeningOnLaunch}.");
        // The window stays hidden when the background flag is passed or when the settings ask for
        // a minimized start.
        if (!launchedForStartup && !_mainWindow.Settings.StartMinimized)
        {
            _mainWindow.ShowAndActivate();
        }
        else
        {
            _mainWindow.StartHidden();
        }
    }

    private void NotificationService_Invoked(string? identifiedAt)
    {
        AppLog.Info("Windows notification activated. Identification=" +
                    (identifiedAt ?? "none") + ".");
        // Invoked can be raised on another thread, so the window work is moved onto the UI
        // dispatcher.
        _ = Dispatcher.BeginInvoke(async () =>
        {
            if (_mainWindow is not null)
            {
                await _mainWindow.ShowAndHighlightIdentificationAsync(identifiedAt);
            }
        });
    }

    private void StartActivationPipe()
    {
        AppLog.Info("Starting singleton activation pipe.");
        _pipeCancellation = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // Only one server instance exists at a time. A new one is created after each request,
            // so activations are handled one after another.
            while (!_pipeCancellation.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_pipeCancellation.Token);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    // The message text is ignored. Any connection that sends a line counts as a
                    // request to activate.
                    _ = await reader.ReadLineAsync(_pipeCancellation.Token);
                    AppLog.Info("Activation request received from a secondary process.");
                    Dispatcher.Invoke(() => _mainWindow?.ShowAndActivate());
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes only from OnExit and ends the loop for good.
                    return;
                }
                catch (Exception exception)
                {
                    AppLog.Error("Activation pipe failed; retrying.", exception);
                    // Waits briefly before recreating the server, so a repeated failure does not
                    // spin the loop.
                    await Task.Delay(500);
                }
            }
        });
    }

    private static void SignalExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(1500);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine("activate");
            AppLog.Info("Activation request sent to the existing instance.");
        }
        catch (Exception exception)
        {
            AppLog.Error("Could not signal the existing instance while it was starting.", exception);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Info($"Application exit beginning. ExitCode={e.ApplicationExitCode}.");
        // Stops the pipe loop first, so no activation reaches a window that is closing.
        _pipeCancellation?.Cancel();
        if (_notificationService is not null)
        {
            _notificationService.Invoked -= NotificationService_Invoked;
            _notificationService.Dispose();
        }
        // ReleaseMutex is valid only in the thread that owns the mutex, so it is skipped when this
        // process never got ownership.
        if (_ownsMutex)
        {
            _mutex?.ReleaseMutex();
        }
        _mutex?.Dispose();
        base.OnExit(e);
        // Logging shuts down last, so the exit steps above are still written to the log.
        AppLog.Shutdown();
    }
}
