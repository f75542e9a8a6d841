/*
 * Tracks the active help context as a last-in-first-out stack. Push adds an id and returns a scope
 * whose disposal removes the top entry, so scopes should be disposed in reverse order of pushing.
 * Assigning CurrentContextId replaces the whole stack.
 */
using NorlaVia.Application.Help;

namespace NorlaVia.Desktop.Help;

/// <summary>
/// Stack of current help context ids. The top of the stack is the most recently
/// entered panel / subpopup.
/// </summary>
public sealed class HelpContextAccessor : IHelpContextAccessor
{
    private readonly Stack<string> _stack = new();

    /// <inheritdoc />
    public string? CurrentContextId
    {
        get => _stack.Count > 0 ? _stack.Peek() : null;
        set
        {
            // Assignment discards every pushed entry, so a blank or null value leaves the stack
            // empty and the getter then returns null.
            _stack.Clear();
            if (!string.IsNullOrWhiteSpace(value))
            {
                _stack.Push(value.Trim());
            }
        }
    }

    /// <inheritdoc />
    public IDisposable Push(string contextId)
    {
        _stack.Push(contextId);
        return new PopScope(this);
    }

    private void Pop()
    {
        if (_stack.Count > 0)
        {
            _stack.Pop();
        }
    }

    private sealed class PopScope : IDisposable
    {
        private HelpContextAccessor? _owner;

        public PopScope(HelpContextAccessor owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            var owner = _owner;
            if (owner == null)
            {
                return;
            }

            // Clearing the owner before popping makes a second Dispose a no-op, so disposing the
            // same scope twice cannot pop an unrelated entry.
            _owner = null;
            owner.Pop();
        }
    }
}
