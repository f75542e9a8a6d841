/*
 * Contract for one asynchronous, cancellable call that applies local schema changes.
 */
namespace NorlaVia.Application.Abstractions;

public interface ILocalSchemaPatcher
{
    Task ApplyAsync(CancellationToken cancellationToken = default);
}
