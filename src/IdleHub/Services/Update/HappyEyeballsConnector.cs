/*
 * ConnectAsync orders the resolved addresses through Interleave, then races attempts under one
 * linked cancellation source. On each turn it starts the next address and waits for an attempt to
 * finish or the delay to pass. The winner's stream goes to the caller, who then owns it. Failures
 * are collected and thrown together once every address has failed. Resolving and connecting go
 * through delegates, with DNS and plain TCP sockets as the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace IdleHub.Services.Update;

/// <summary>
/// Connects to a host the "happy eyeballs" way: the resolved IPv6 and IPv4 addresses are
/// interleaved, a further attempt starts after a short delay while earlier ones are still
/// pending (or at once when one fails), the first connection wins and the others are
/// cancelled and disposed.
/// </summary>
public sealed class HappyEyeballsConnector
{
    /// <summary>
    /// How long the newest attempt runs alone before the next address starts beside it; a failed
    /// attempt cuts the wait short.
    /// </summary>
    private static readonly TimeSpan AttemptDelay = TimeSpan.FromMilliseconds(250);

    private readonly HappyEyeballsDnsResolver _resolve;
    private readonly HappyEyeballsAddressConnector _connect;

    public HappyEyeballsConnector()
        : this(ResolveAsync, ConnectSocketAsync)
    {
    }

    public HappyEyeballsConnector(
        HappyEyeballsDnsResolver resolver,
        HappyEyeballsAddressConnector connector)
    {
        _resolve = resolver;
        _connect = connector;
    }

    public async ValueTask<Stream> ConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        var addresses = Interleave(await _resolve(host, cancellationToken).ConfigureAwait(false));
        if (addresses.Count == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        // Linked so that a caller's cancellation reaches every attempt, and so that the winner can
        // cancel the losers without touching the caller's token.
        using var attemptsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var pending = new List<Task<Stream>>();
        var errors = new List<Exception>();
        var next = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With addresses A, B and C, A starts at 0 ms, and B at 250 ms if A is still pending;
            // if B fails at 300 ms, C starts on the next turn at once.
            if (next < addresses.Count)
            {
                pending.Add(AttemptAsync(addresses[next++], port, attemptsCts.Token));
            }

            if (pending.Count == 0)
            {
                break;
            }

            // There is no delay once every address has started, so the wait is on pending attempts
            // only. The delay uses the caller's token: cancelling ends it, and the check at the
            // top of the loop then throws.
            var delay = next < addresses.Count ? Task.Delay(AttemptDelay, cancellationToken) : null;
            var completed = await Task.WhenAny(delay is null ? pending : pending.Append(delay)).ConfigureAwait(false);
            if (completed == delay)
            {
                continue;
            }

            var attempt = (Task<Stream>)completed;
            pending.Remove(attempt);
            if (attempt.Status == TaskStatus.RanToCompletion)
            {
                attemptsCts.Cancel();
                foreach (var loser in pending)
                {
                    // A loser that connects despite the cancellation would keep its stream open,
                    // so any loser that still completes is disposed; failed or cancelled ones are
                    // left alone.
                    _ = loser.ContinueWith(
                        t => t.Result.Dispose(),
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion,
                        TaskScheduler.Default);
                }

                return attempt.Result;
            }

            // A cancelled attempt carries no exception, so an OperationCanceledException is
            // recorded for it.
            errors.Add(attempt.Exception?.InnerException ?? new OperationCanceledException());
        }

        throw new AggregateException($"Could not connect to {host}:{port}.", errors);
    }

    // A connector that throws before its first await still fails only its own attempt.
    private async Task<Stream> AttemptAsync(IPAddress address, int port, CancellationToken cancellationToken) =>
        await _connect(address, port, cancellationToken).ConfigureAwait(false);

    /// <summary>IPv6 first, then alternating families, keeping the resolver's order within each.</summary>
    internal static IReadOnlyList<IPAddress> Interleave(IReadOnlyList<IPAddress> addresses)
    {
        // Example: [v4a, v4b, v6a] gives [v6a, v4a, v4b]; every family other than IPv6 goes into
        // the second queue.
        var v6 = new Queue<IPAddress>(addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6));
        var v4 = new Queue<IPAddress>(addresses.Where(a => a.AddressFamily != AddressFamily.InterNetworkV6));
        var ordered = new List<IPAddress>(addresses.Count);
        while (v6.Count > 0 || v4.Count > 0)
        {
            if (v6.Count > 0) ordered.Add(v6.Dequeue());
            if (v4.Count > 0) ordered.Add(v4.Dequeue());
        }

        return ordered;
    }

    private static async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
        await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);

    private static async Task<Stream> ConnectSocketAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        // NoDelay turns off Nagle's algorithm, so small writes are sent at once.
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
            // The stream owns the socket, so disposing the returned stream closes it; on failure
            // or cancellation the catch disposes the socket instead.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
