/*
 * Resolves a menu entry to an icon glyph by taking its key, or its route when the key is null,
 * empty or whitespace, lowercasing it, and matching it against a fixed table. Several entries
 * share a glyph, some entries accept alternative spellings, and any unmatched text gets the
 * fallback glyph.
 */
using System;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Mapuje klucze modułów menu (lub trasę, gdy klucz jest pusty)
/// na glify Segoe MDL2 Assets.</summary>
internal static class NavIconMap
{
    public static string ForKey(string key, string route)
    {
        // When the key is blank the route must not be null, since ToLowerInvariant is called on
        // whichever value is picked here.
        var lookup = string.IsNullOrWhiteSpace(key) ? route : key;
        // Lowercasing makes "Finance.Loans" match "finance.loans", but surrounding whitespace is
        // not trimmed, so " finance" falls through to the default arm.
        return lookup.ToLowerInvariant() switch
        {
            "dashboard" => "\uE80F",
            "finance" => "\uE8C7",
            "accounts.status" => "\uE8C8",
            "finance.monthly-status" => "\uE9D9",
            "finance.transactions" => "\uE8AB",
            "finance.summary" => "\uE9D2",
            "finance.budgets" => "\uE9D9",
            "finance.analysis" => "\uE9D2",
            "loans" or "finance.loans" => "\uE8C7",
            "invest" or "invest.invest" or "invest.portfolios" => "\uE9E9",
            "invest.calculators" => "\uE8EF",
            "goals" or "goals.goals" => "\uEAD5",
            "assets" or "assets.assets" => "\uE825",
            "projects" or "projects.projects" => "\uE8B7",
            "planer" or "planer.planer" => "\uE8FD",
            "rentals" or "rentals.rentals" => "\uE775",
            "config" => "\uE713",
            "finance.accounts" => "\uE8C8",
            "finance.budget-rules" => "\uE8FD",
            "finance.bank-import" => "\uE8B5",
            "finance.categories" => "\uE8FD",
            "finance.nbp-rates" or "finance.nbp" => "\uE8EC",
            "config.contribution-limits" => "\uE9F9",
            "updates" => "\uE72C",
            "admin" => "\uE7EE",
            "admin.hub" => "\uE7EE",
            "admin.security" => "\uE72E",
            "admin.backup" => "\uE8B7",
            "admin.audit" => "\uE81C",
            "admin.notifications" => "\uEA8F",
            "admin.tools" => "\uE90F",
            "admin.onboarding" => "\uE77B",
            "license" => "\uE8A1",
            "help" => "\uE897",
            _ => "\uE8A5"
        };
    }
}
