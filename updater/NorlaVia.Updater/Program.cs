// Updater NorlaVia: program, który uruchamia IUpdateLauncher (Updates:UpdaterExecutablePath) z plikiem żądania.
// Składa klasy tak jak program (AddApplication().AddInfrastructure) z ustawień zainstalowanego programu
// (appsettings.json i przy BRANOTO_ENVIRONMENT=Development appsettings.Development.json w katalogu aplikacji z żądania,
// zmienne środowiskowe) i wykonuje IUpdateExecutor naprawdę:
// najpierw cofa przerwaną aktualizację (IUpdateRecoveryService), potem czeka na zamknięcie procesu programu, podmienia pliki,
// migruje bazę, a przy błędzie przywraca poprzednią wersję. Po udanej aktualizacji uruchamia ten program ponownie z katalogu aplikacji.
// Użycie: NorlaVia.Updater --request <update-request.json>
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application;
using NorlaVia.Application.Updates;
using NorlaVia.Infrastructure;

var requestIndex = Array.IndexOf(args, "--request");
if (requestIndex < 0 || requestIndex + 1 >= args.Length)
{
    Console.Error.WriteLine("Użycie: NorlaVia.Updater --request <update-request.json>");
    return 2;
}

var request = JsonSerializer.Deserialize<UpdateExecutionRequest>(await File.ReadAllTextAsync(args[requestIndex + 1]))!;
var settings = new ConfigurationBuilder().AddJsonFile(Path.Combine(request.ApplicationDirectory, "appsettings.json"), optional: true);
if (string.Equals(Environment.GetEnvironmentVariable("BRANOTO_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase))
{
    settings.AddJsonFile(Path.Combine(request.ApplicationDirectory, "appsettings.Development.json"), optional: true);
}

var configuration = settings.AddEnvironmentVariables().Build();

var services = new ServiceCollection();
services.AddLogging();
services.AddApplication().AddInfrastructure(configuration);
await using var provider = services.BuildServiceProvider();

// Program, na którego zamknięcie updater czeka (ApplicationProcessId; 0 = żaden); jego plik leży w katalogu aplikacji.
var program = request.ApplicationProcessId > 0
    ? Process.GetProcesses().FirstOrDefault(process => process.Id == request.ApplicationProcessId)?.MainModule?.FileName
    : null;
await provider.GetRequiredService<IUpdateRecoveryService>().RecoverInterruptedUpdateAsync();
var report = await provider.GetRequiredService<IUpdateExecutor>().ExecuteAsync(request, new ConsoleProgress());
Console.WriteLine($"Aktualizacja {report.VersionBefore} → {report.VersionAfter ?? "—"}: {report.Status}. {report.FailureMessage}");
if (program is not null && report.Status is UpdateExecutionStatus.Success or UpdateExecutionStatus.SuccessWithWarnings)
{
    Process.Start(new ProcessStartInfo(program) { WorkingDirectory = request.ApplicationDirectory });
}

return report.Status is UpdateExecutionStatus.Success or UpdateExecutionStatus.SuccessWithWarnings or UpdateExecutionStatus.DryRunSuccess ? 0 : 1;

internal sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => Console.WriteLine($"[{value.CurrentStep}/{value.TotalSteps}] {value.DisplayName}: {value.StatusText}");
}
