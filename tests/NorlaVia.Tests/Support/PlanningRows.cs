/*
 * Extension methods on TestApp that insert finance rows with plain SQL through Scalar and return
 * the new id read back from RETURNING id. Every row belongs to the bootstrap user and organisation
 * account and carries fixed timestamps, and amounts go through Money so the SQL text does not
 * depend on the current culture.
 */
using System.Globalization;

namespace NorlaVia.Tests.Support;

/// <summary>Wiersze finansów (konta, kategorie, transakcje) wpisane SQL-em dla testów celów, projektów, planera i najmu.</summary>
public static class PlanningRows
{
    /// <summary>
    /// Adds an active BANK account that is included in cash flow, is not the default and has both
    /// login security flags off.
    /// </summary>
    public static int Account(this TestApp app, string name, decimal openingBalance, string currency = "PLN") => int.Parse(app.Scalar($"""
        INSERT INTO pf_accounts (name, type, currency, opening_balance, is_active, include_in_cashflow, is_default, login_security_sms, login_security_app, user_id, account_id, created_at, updated_at)
        VALUES ('{name}', 'BANK', '{currency}', '{Money(openingBalance)}', 1, 1, 0, 0, 0, {app.Bootstrap.UserId}, {app.Bootstrap.OrganizationAccountId}, '2026-01-01', '2026-01-01') RETURNING id;
        """), CultureInfo.InvariantCulture);

    /// <summary>
    /// A null parentId becomes the SQL literal NULL, which gives a top-level category.
    /// </summary>
    public static int Category(this TestApp app, string name, string kind = "EXPENSE", int? parentId = null) => int.Parse(app.Scalar($"""
        INSERT INTO pf_categories (parent_id, kind, name, sort_order, is_active, is_fixed_monthly_cost, user_id, account_id, created_at, updated_at)
        VALUES ({parentId?.ToString(CultureInfo.InvariantCulture) ?? "NULL"}, '{kind}', '{name}', 0, 1, 0, {app.Bootstrap.UserId}, {app.Bootstrap.OrganizationAccountId}, '2026-01-01', '2026-01-01') RETURNING id;
        """), CultureInfo.InvariantCulture);

    /// <summary>Transakcja PLN; <paramref name="links"/> to dodatkowe kolumny, np. <c>("project_id", 3)</c>.</summary>
    public static long Transaction(this TestApp app, string type, decimal amount, string date, string payee, params (string Column, long Value)[] links) => long.Parse(app.Scalar($"""
        INSERT INTO pf_transactions (transaction_date, type, amount, currency, payee, user_id, account_id, created_at, updated_at{string.Concat(links.Select(link => ", " + link.Column))})
        VALUES ('{date}', '{type}', '{Money(amount)}', 'PLN', '{payee}', {app.Bootstrap.UserId}, {app.Bootstrap.OrganizationAccountId}, '2026-01-01', '2026-01-01'{string.Concat(links.Select(link => ", " + link.Value))}) RETURNING id;
        """), CultureInfo.InvariantCulture);

    /// <summary>
    /// Always two decimals with a dot, whatever the culture: 1234.5m gives "1234.50" and 7m gives
    /// "7.00".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
