using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Thread-safe implementation of <see cref="IKestrelEndpointInfo"/>. Locking is
/// coarse because the data is tiny.
/// </summary>
public sealed class KestrelEndpointInfo : IKestrelEndpointInfo
{
    private readonly object _gate = new();
    private bool _isListening;
    private int? _boundPort;
    private IReadOnlyList<IPAddress> _boundAddresses = Array.Empty<IPAddress>();

    public bool IsListening
    {
        get { lock (_gate) return _isListening; }
    }

    public int? BoundPort
    {
        get { lock (_gate) return _boundPort; }
    }

    public IReadOnlyList<IPAddress> BoundAddresses
    {
        get { lock (_gate) return _boundAddresses; }
    }

    /// <summary>
    /// Records a successful bind.
    /// </summary>
    internal void MarkListening(int boundPort, IReadOnlyList<IPAddress> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        // Port must be a real bound port, 1 to 65535; zero is rejected.
        if (boundPort is <= 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(boundPort));

        // The caller's list is copied before publishing, so later changes to it can't alter what
        // readers of BoundAddresses see.
        var copied = addresses.ToArray();
        lock (_gate)
        {
            _isListening = true;
            _boundPort = boundPort;
            _boundAddresses = copied;
        }

        // Raised outside the lock so handlers can read the properties or call back in without
        // deadlocking on _gate.
        RaiseChanged();
    }

    /// <summary>
    /// Records the server no longer listening.
    /// </summary>
    internal void Reset()
    {
        bool wasListening;
        lock (_gate)
        {
            wasListening = _isListening;
            _isListening = false;
            _boundPort = null;
            _boundAddresses = Array.Empty<IPAddress>();
        }

        // Only a real listening-to-stopped transition notifies, so repeated Reset calls stay
        // silent.
        if (wasListening)
            RaiseChanged();
    }

    public event EventHandler? Changed;

    private void RaiseChanged()
    {
        // Copying the delegate first keeps a concurrent unsubscribe from nulling it between the
        // check and the loop.
        var handlers = Changed;
        if (handlers is null) return;
        // Invoke each subscriber in isolation so one bad handler doesn't poison the others.
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
                // A single failing handler shouldn't break the whole event fan-out.
            }
        }
    }
}
