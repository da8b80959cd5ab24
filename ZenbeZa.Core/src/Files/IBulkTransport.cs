using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeZa.Core.Files;

// canal por el que viajan los chunks de un archivo; cada transferencia (fid)
// abre su propio enlace.
public interface IBulkTransport
{
    // abre el lado que le toque de la transferencia. sending: quien envía el
    // archivo y pide el cupo; el otro lado solo espera.
    Task<IBulkLink> OpenAsync(string fid, bool sending, CancellationToken ct);
}

// un canal de datagramas (binarios) hacia el otro lado
public interface IBulkLink : IAsyncDisposable
{
    Task SendAsync(byte[] frame, CancellationToken ct);
    ValueTask<byte[]?> ReceiveAsync(CancellationToken ct); // null = canal cerrado
}
