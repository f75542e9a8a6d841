/*
 * Describes a finished backup: file name, output path, encryption flag and format.
 */
namespace NorlaVia.Application.Admin;

public sealed record BackupDownloadResult(
    string Filename,
    string OutputPath,
    bool Encrypted,
    string Format);
