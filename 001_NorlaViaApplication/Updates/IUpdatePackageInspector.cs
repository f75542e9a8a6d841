/*
 * Inspects a package at a path against the version it is expected to upgrade from.
 */
namespace NorlaVia.Application.Updates;

public interface IUpdatePackageInspector
{
    Task<UpdatePackageInspection> InspectAsync(
        string packagePath,
        string expectedFromVersion,
        CancellationToken cancellationToken = default);
}
