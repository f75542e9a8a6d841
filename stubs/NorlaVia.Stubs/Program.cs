// Program zaślepek serwerów zewnętrznych NorlaVia (do prób i testów, tylko 127.0.0.1).
// Użycie: dotnet run --project stubs/NorlaVia.Stubs -- [--smtp-port 2525] [--smtp-user norlavia]
//         [--smtp-password norlavia-stub] [--mail-dir <katalog>] [--http-port 5080] [--data-dir stubs/data]
namespace NorlaVia.Stubs;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var options = StubOptions.Parse(args);
        await using var host = await StubHost.StartAsync(options, Console.Out);
        Console.WriteLine($"SMTP: 127.0.0.1:{host.Smtp.Port} (użytkownik {options.SmtpUser}), poczta w {host.Smtp.MailDirectory}");
        Console.WriteLine($"HTTP: {host.HttpBaseAddress} (dane z {options.ResolvedDataDirectory})");
        Console.WriteLine("Ctrl+C (lub SIGTERM) kończy pracę.");
        await host.Http.WaitForShutdownAsync();
    }
}
