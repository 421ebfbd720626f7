using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using StrahlenklinikClient.Services;
using StrahlenklinikClient.Services.Recording;
using StrahlenklinikClient.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;
using GarneLia.Net;

namespace StrahlenklinikClient;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Random.Shared is thread-safe, so concurrent requests that retry at the same moment can draw
    /// jitter from it.
    /// </summary>
    private static readonly Random RetryJitter = Random.Shared;

    private ServiceProvider? _serviceProvider;
    private TestHookServer? _testHookServer;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Catch unhandled UI-thread exceptions so the user sees a friendly notice
        // instead of a crash, and the exception lands in the diagnostic log.
        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticLog.Error("Unbehandelte UI-Ausnahme", args.Exception);
            MessageBox.Show(
                "Ein unerwarteter Fehler ist aufgetreten. Die Aktion wurde abgebrochen, die Anwendung läuft weiter.\n\n" + args.Exception.Message,
                "StrahlenklinikClient",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            // Without Handled = true, WPF would end the process after this handler runs.
            args.Handled = true;
        };

        try
        {
            // Loading the config inside the try means a bad config shows the start-up error dialog
            // and exits with code -1 instead of crashing.
            var config = AppConfig.Load();
            DiagnosticLog.Info("App gestartet");
            var services = new ServiceCollection();

            services.AddSingleton(config);
            services.AddSingleton<IMessageService, MessageService>();
            services.AddSingleton<IFileDialogService, FileDialogService>();
            // Configure an explicit HttpClient with a generous timeout plus a transient-failure
            // retry policy (Polly): on a timeout/5xx/transport failure the request is repeated
            // up to 3 times with exponential backoff and a small jitter.
            services
                .AddHttpClient<ApiClient>(client =>
                {
                    // HttpClient.Timeout applies to the whole SendAsync through the handler
                    // pipeline, so the 15 minutes also covers every retry attempt and backoff
                    // wait.
                    client.BaseAddress = config.BaseUri;
                    // Analysis requests can run long; keep the per-attempt timeout generous.
                    // The retry handler below still retries transient transport/5xx failures.
                    client.Timeout = TimeSpan.FromMinutes(15);
                })
                // Added before the retry policy, so it is the outer handler.
                .AddHttpMessageHandler(() => new RecordingHttpHandler())
                .AddPolicyHandler(BuildTransientRetryPolicy());

            services.AddSingleton<MainViewModel>();
            services.AddSingleton<MainWindow>();

            _serviceProvider = services.BuildServiceProvider();

            // MainViewModel and MainWindow are singletons, so this window and the view model
            // resolved below are the same instances the rest of the app uses.
            var window = _serviceProvider.GetRequiredService<MainWindow>();
            window.Show();

            // Started after Show, so it receives a window that already exists.
            _testHookServer = new TestHookServer(window);
            _testHookServer.TryStart();

            // Only the first argument is considered. It must end in .pdf and exist; otherwise
            // start-up continues with no analysis.
            if (e.Args.Length > 0 && e.Args[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(e.Args[0]))
            {
                var viewModel = _serviceProvider.GetRequiredService<MainViewModel>();
                var pdfPath = e.Args[0];
                // Queued on the dispatcher, so OnStartup returns and the window renders before the
                // analysis starts.
                window.Dispatcher.InvokeAsync(async () => await viewModel.AnalyzeFileAsync(pdfPath));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Die Anwendung konnte nicht gestartet werden.\n\n" + ex.Message,
                "StrahlenklinikClient",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Builds the transient-failure retry policy for the backend HttpClient. Retries up to
    /// 3 times on a 408/5xx response or an HttpRequestException with exponential backoff
    /// (1 s, 2 s, 4 s) plus up to 500 ms of jitter so many simultaneously-failed requests
    /// do not all retry at the same instant.
    /// </summary>
    private static IAsyncPolicy<HttpResponseMessage> BuildTransientRetryPolicy() =>
        HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(
                retryCount: 3,
                sleepDurationProvider: attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1))
                    + TimeSpan.FromMilliseconds(RetryJitter.Next(0, 500)));

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposed before the provider because it holds the MainWindow that the provider created.
        _testHookServer?.Dispose();
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }
}
