/*
 * Cancellable delegates for resolving a host to IP addresses and for opening a stream to one
 * address and port.
 */
using System.Net;

namespace IdleHub.Services.Update;

public delegate Task<IReadOnlyList<IPAddress>> HappyEyeballsDnsResolver(string host, CancellationToken cancellationToken);
public delegate Task<System.IO.Stream> HappyEyeballsAddressConnector(IPAddress address, int port, CancellationToken cancellationToken);
