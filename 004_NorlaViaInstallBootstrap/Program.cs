/*
 * Runs an installer helper with three modes chosen by a flag anywhere in the arguments. The modes
 * are bootstrapping or repairing an administrator in a database, recording a terms acceptance, and
 * sending a registration notification. Each mode parses its own arguments with the shared
 * RequireValue and PrintUsage helpers and hands the values to a service from the referenced
 * NorlaVia libraries. Results are printed to standard output. Every exception is reduced to a
 * one-line message on standard error and exit code 1. Exit code 2 is returned only when the
 * notification reports it was not sent.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Infrastructure.Admin;
using NorlaVia.Infrastructure.Security;
using Microsoft.Extensions.Logging;

namespace NorlaVia.InstallBootstrap;

internal static class Program
{
    /// <summary>
    /// Returns the process exit code: 0 on success or help, 1 for any exception caught below, and 2
    /// from the notification mode when sending reports failure.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Set so Polish characters in messages, such as "ł" and "ś", print correctly on consoles
        // whose default encoding lacks them.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        try
        {
            // The notification flag is tested before the EULA flag. If both are given, the
            // notification parser meets "--record-eula-acceptance" as an unknown argument and
            // throws, so Main returns 1.
            if (args.Any(a => a.Equals("--notify-registration", StringComparison.OrdinalIgnoreCase)))
            {
                return await RunNotifyRegistrationAsync(args);
            }

            if (args.Any(a => a.Equals("--record-eula-acceptance", StringComparison.OrdinalIgnoreCase)))
            {
                return await RunRecordEulaAcceptanceAsync(args);
            }

            // Reached only when neither mode flag is present, which is why this parser does not
            // skip those flags.
            var options = ParseBootstrapArguments(args);
            var service = new FreshInstallBootstrapService(TimeProvider.System);
            var request = new FreshInstallBootstrapRequest(
                options.DatabasePath,
                options.Email,
                options.Password,
                options.OrganizationName,
                options.BaseCurrency);

            // "--ensure-admin" selects EnsureAdministratorAsync; without it BootstrapAsync runs.
            // Both take the same request.
            var result = options.EnsureAdministrator
                ? await service.EnsureAdministratorAsync(request)
                : await service.BootstrapAsync(request);

            // Created is checked first, so a result with both Created and
            // AdministratorCredentialsUpdated set prints the fresh-database line.
            if (result.Created)
            {
                Console.WriteLine($"Fresh database ready: user={result.Username} id={result.UserId} org={result.OrganizationAccountId}");
            }
            else if (result.AdministratorCredentialsUpdated)
            {
                Console.WriteLine($"Existing database administrator updated: user={result.Username} id={result.UserId} org={result.OrganizationAccountId}");
            }
            else
            {
                Console.WriteLine($"Bootstrap complete: user={result.Username} id={result.UserId} org={result.OrganizationAccountId}");
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Only the message is printed, not the stack trace.
            Console.Error.WriteLine($"InstallBootstrap failed: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// A missing "--accepted-at" leaves acceptedAt null and passes it on as null.
    /// "--pending-notification" is a bare switch that takes no value.
    /// </summary>
    private static async Task<int> RunRecordEulaAcceptanceAsync(string[] args)
    {
        string? dataDirectory = null;
        string? email = null;
        string? licenseId = null;
        string? eulaDir = null;
        bool pendingNotification = false;
        DateTimeOffset? acceptedAt = null;

        // A later occurrence of an option overwrites an earlier one. "--help" returns 0 at once,
        // ignoring anything parsed so far and any arguments after it.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("--record-eula-acceptance", StringComparison.OrdinalIgnoreCase))
                continue;
            if (arg.Equals("--data-directory", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--data-dir", StringComparison.OrdinalIgnoreCase))
            {
                dataDirectory = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--email", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-e", StringComparison.OrdinalIgnoreCase))
            {
                email = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--license-id", StringComparison.OrdinalIgnoreCase))
            {
                licenseId = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--eula-directory", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("--eula-dir", StringComparison.OrdinalIgnoreCase))
            {
                eulaDir = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--pending-notification", StringComparison.OrdinalIgnoreCase))
            {
                pendingNotification = true;
                continue;
            }

            if (arg.Equals("--accepted-at", StringComparison.OrdinalIgnoreCase))
            {
                var raw = RequireValue(args, ref i, arg);
                // Invariant culture makes the accepted format independent of the machine's
                // regional settings.
                if (!DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    throw new ArgumentException($"Nieprawidłowa data --accepted-at: {raw}");
                acceptedAt = parsed;
                continue;
            }

            if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                PrintUsage();
                return 0;
            }

            throw new ArgumentException($"Nieznany argument: {arg}");
        }

        // Whitespace-only values count as missing here. Values that pass are handed on untrimmed,
        // unlike in the notification mode.
        if (string.IsNullOrWhiteSpace(dataDirectory) ||
            string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(licenseId) ||
            string.IsNullOrWhiteSpace(eulaDir))
        {
            PrintUsage();
            throw new ArgumentException(
                "Wymagane: --record-eula-acceptance --data-directory --email --license-id --eula-directory.");
        }

        var result = await EulaAcceptanceWriter.RecordAsync(
            dataDirectory,
            eulaDir,
            email,
            licenseId,
            pendingNotification,
            acceptedAt);

        // The two branches differ only in the verb, chosen by whether the writer reports it
        // updated an existing entry.
        if (result.UpdatedExisting)
        {
            Console.WriteLine(
                $"Updated Regulamin acceptance {result.Version} for {result.CustomerEmail}: {result.AcceptancesPath}");
        }
        else
        {
            Console.WriteLine(
                $"Recorded Regulamin acceptance {result.Version} for {result.CustomerEmail}: {result.AcceptancesPath}");
        }

        return 0;
    }

    private static async Task<int> RunNotifyRegistrationAsync(string[] args)
    {
        string? email = null;
        string? version = null;
        string? licenseId = null;
        // Defaults to the current local time with its offset, so omitting "--accepted-at" stamps
        // the notification with the moment the tool runs.
        var acceptedAt = DateTimeOffset.Now;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("--notify-registration", StringComparison.OrdinalIgnoreCase))
                continue;
            if (arg.Equals("--email", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-e", StringComparison.OrdinalIgnoreCase))
            {
                email = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--version", StringComparison.OrdinalIgnoreCase))
            {
                version = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--license-id", StringComparison.OrdinalIgnoreCase))
            {
                licenseId = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--accepted-at", StringComparison.OrdinalIgnoreCase))
            {
                var raw = RequireValue(args, ref i, arg);
                // Parses straight into acceptedAt. On failure the method throws anyway, so the
                // overwritten default is never used.
                if (!DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out acceptedAt))
                {
                    throw new ArgumentException($"Nieprawidłowa data --accepted-at: {raw}");
                }

                continue;
            }

            if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                PrintUsage();
                return 0;
            }

            throw new ArgumentException($"Nieznany argument: {arg}");
        }

        if (string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrWhiteSpace(version) ||
            string.IsNullOrWhiteSpace(licenseId))
        {
            PrintUsage();
            throw new ArgumentException("Wymagane: --notify-registration --email --version --license-id.");
        }

        // The logger sends Warning-and-above entries from the service to standard error, keeping
        // standard output for the final status line.
        var notifier = new ProducerNotificationService(new StderrLogger<ProducerNotificationService>());
        // Values are trimmed here, so " user@x " arrives as "user@x".
        var sent = await notifier.SendRegistrationNotificationAsync(
            email.Trim(),
            version.Trim(),
            licenseId.Trim(),
            acceptedAt);

        // A false result is treated as a soft failure with its own exit code 2, distinct from the
        // exception path's 1.
        if (!sent)
        {
            Console.Error.WriteLine("Registration notification was not sent (SMTP failed or not configured).");
            return 2;
        }

        Console.WriteLine("Registration notification sent.");
        return 0;
    }

    private static BootstrapOptions ParseBootstrapArguments(string[] args)
    {
        string? databasePath = null;
        string? email = null;
        string? password = null;
        // Defaults used when "--organization" or "--currency" is not given.
        string organizationName = "Moja organizacja";
        string baseCurrency = "PLN";
        var ensureAdministrator = false;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (arg.Equals("--database", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-d", StringComparison.OrdinalIgnoreCase))
            {
                databasePath = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--email", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-e", StringComparison.OrdinalIgnoreCase))
            {
                email = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--password", StringComparison.OrdinalIgnoreCase) ||
                arg.Equals("-p", StringComparison.OrdinalIgnoreCase))
            {
                password = RequireValue(args, ref i, arg);
                continue;
            }

            // Only trailing CR and LF are removed, so a file holding "secret\r\n" yields "secret",
            // while trailing spaces stay part of the password. When both password options appear,
            // the later one wins.
            if (arg.Equals("--password-file", StringComparison.OrdinalIgnoreCase))
            {
                var path = RequireValue(args, ref i, arg);
                password = File.ReadAllText(path).TrimEnd('\r', '\n');
                continue;
            }

            if (arg.Equals("--organization", StringComparison.OrdinalIgnoreCase))
            {
                organizationName = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--currency", StringComparison.OrdinalIgnoreCase))
            {
                baseCurrency = RequireValue(args, ref i, arg);
                continue;
            }

            if (arg.Equals("--ensure-admin", StringComparison.OrdinalIgnoreCase))
            {
                ensureAdministrator = true;
                continue;
            }

            if (arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                PrintUsage();
                // Ends the process with code 0 immediately, without returning through Main. The
                // following return is never reached and only satisfies the method's return type.
                Environment.Exit(0);
                return null!;
            }

            throw new ArgumentException($"Nieznany argument: {arg}");
        }

        // The password uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password made only
        // of spaces is accepted while such a database path or email is rejected.
        if (string.IsNullOrWhiteSpace(databasePath) ||
            string.IsNullOrWhiteSpace(email) ||
            string.IsNullOrEmpty(password))
        {
            PrintUsage();
            throw new ArgumentException("Wymagane: --database, --email, --password.");
        }

        return new BootstrapOptions(databasePath, email, password, organizationName, baseCurrency, ensureAdministrator);
    }

    /// <summary>
    /// Advances the caller's loop index by reference, so the loop's own increment then steps past
    /// the consumed value. For ["-e","a@b"] with index 0, index becomes 1, "a@b" is returned, and
    /// the loop moves to 2. The next token is taken as-is even if it looks like another flag, e.g.
    /// "-e --password" yields email "--password".
    /// </summary>
    private static string RequireValue(string[] args, ref int index, string name)
    {
        if (index + 1 >= args.Length)
            throw new ArgumentException($"Brak wartości dla {name}.");
        index++;
        return args[index];
    }

    private static void PrintUsage()
    {
        // The raw string literal drops the indentation up to its closing quotes, so the usage text
        // prints flush left. It goes to standard output even when printed just before an error is
        // thrown.
        Console.WriteLine("""
            Usage:
              NorlaVia.InstallBootstrap --database <path> --email <email> (--password <password> | --password-file <path>) [--organization <name>] [--currency PLN] [--ensure-admin]
              NorlaVia.InstallBootstrap --record-eula-acceptance --data-directory <path> --email <email> --license-id <id> --eula-directory <path> [--pending-notification] [--accepted-at <iso>]
              NorlaVia.InstallBootstrap --notify-registration --email <email> --version <ver> --license-id <id> [--accepted-at <iso>]
            """);
    }

    /// <summary>
    /// Carries the parsed bootstrap values from ParseBootstrapArguments to Main, where all but
    /// EnsureAdministrator become the service request.
    /// </summary>
    private sealed record BootstrapOptions(
        string DatabasePath,
        string Email,
        string Password,
        string OrganizationName,
        string BaseCurrency,
        bool EnsureAdministrator);

    /// <summary>
    /// A minimal ILogger that writes each entry it receives to standard error as "Level: message",
    /// followed by the full exception when one is attached.
    /// </summary>
    private sealed class StderrLogger<T> : ILogger<T>
    {
        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;
        /// <summary>
        /// True for Warning, Error, Critical and also None, since None has the highest value. The
        /// Log method below does not consult this itself.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            Console.Error.WriteLine($"{logLevel}: {formatter(state, exception)}");
            if (exception is not null)
                Console.Error.WriteLine(exception);
        }

        /// <summary>
        /// Scopes are not tracked. BeginScope always returns this one shared instance, whose
        /// Dispose does nothing, so disposing it any number of times is harmless.
        /// </summary>
        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose() { }
        }
    }
}
