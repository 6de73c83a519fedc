using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using System.Net.Http.Headers;
namespace IdleHub.Services.Update;

public delegate Task<IReadOnlyList<IPAddress>> HappyEyeballsDnsResolver(string host, CancellationToken cancellationToken);
public delegate Task<System.IO.Stream> HappyEyeballsAddressConnector(IPAddress address, int port, CancellationToken cancellationToken);
