using System;

namespace NorlaVia.Application.Alpha;

/// <summary>
/// Trafność wykrytego wzorca historycznego. NIE jest prognozą ceny: to kubełkowa
/// trafność, a nie kalibrowane prawdopodobieństwo per szansa. Pola etykiety
/// (hit-rate / N / Confidence / Methodology) są jawne. <c>HitRate</c> może być null.
/// </summary>
public sealed record AlphaProbabilityEstimate(
    string Bucket,
    int N,
    double? HitRate,
    string Confidence,
    string Methodology,
    string ModelVersion,
    string Message);

/// <summary>
/// Upsert danych fundamentalnych point-in-time (PiT) dla spółki i okresu sprawozdawczego.
/// <c>AvailableAt</c> to moment, od którego dane były dostępne.
/// </summary>
public sealed record AlphaFundamentalPitUpsert(
    long     CompanyId,
    string   FiscalPeriod,
    DateOnly PeriodEnd,
    DateTime AvailableAt,        // moment dostępności danych (PiT)
    string   PeriodType,
    string   Currency,
    double?  Revenue,            // przychody
    double?  Ebit,
    double?  NetIncome,
    double?  Equity,
    double?  Debt,
    string   Source);

/// <summary>
/// Proweniencja elementu danych z feedu: źródło, jakość, pewność, komunikat
/// oraz moment pobrania (UTC).
/// </summary>
public sealed record AlphaFeedMeta(
    string         Source,
    string         Quality,
    double?        Confidence,
    string         Message,
    DateTime       IngestedAtUtc);

/// <summary>
/// Symbol instrumentu w uniwersum. Tożsamość to ISIN; ticker zależy od giełdy.
/// <c>EodhdSymbol</c> jest symbolem w formie dostawcy danych.
/// </summary>
public sealed record AlphaExchangeSymbol(
    string       Ticker,
    string       Isin,
    string       Name,
    string       EodhdSymbol,
    string       Exchange,
    string?      Currency,
    string?      ListingStatus,
    AlphaFeedMeta Meta);
