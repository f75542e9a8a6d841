/*
 * Contract for one asynchronous, cancellable call that applies schema changes.
 */
namespace NorlaVia.Application.Abstractions;

public interface IAlphaSchemaPatcher
{
    Task ApplyAsync(CancellationToken cancellationToken = default);
}
