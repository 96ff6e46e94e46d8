// A desk and an operator, each a MuxConnection over a UdpMuxPath lane on its own UDP socket on 127.0.0.1. The operator sends a
// file (the one named on the command line, or 300 KiB of made-up bytes) on a stream; the desk reads it to the end and answers
// with the byte count and a SHA-256 of what it got.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AldaRia.Contracts.Mux;

var file = args.Length > 0 ? await File.ReadAllBytesAsync(args[0]) : RandomNumberGenerator.GetBytes(300 * 1024);
// One key per direction. Both connections get the same two keys in the same order, and only isDesk
// differs.
var (deskToOperator, operatorToDesk) = (RandomNumberGenerator.GetBytes(MuxCrypto.KeyBytes), RandomNumberGenerator.GetBytes(MuxCrypto.KeyBytes));
const uint ConnectionTag = 0xA1DA;

using var deskSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
using var operatorSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
// Port 0 lets the system choose a free port. Both sockets are bound before the lanes read each
// other's LocalEndPoint.
deskSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
operatorSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
var deskLane = new UdpMuxPath(ConnectionTag, d => deskSocket.SendTo(d.Span, operatorSocket.LocalEndPoint!), "desk udp");
var operatorLane = new UdpMuxPath(ConnectionTag, d => operatorSocket.SendTo(d.Span, deskSocket.LocalEndPoint!), "operator udp");
using var desk = new MuxConnection(new MuxCrypto(deskToOperator, operatorToDesk, isDesk: true), true, deskLane);
using var op = new MuxConnection(new MuxCrypto(deskToOperator, operatorToDesk, isDesk: false), false, operatorLane);
using var stop = new CancellationTokenSource();
// These loops are not awaited. They end when stop is cancelled or a socket is disposed.
_ = ReceiveLoop(deskSocket, desk);
_ = ReceiveLoop(operatorSocket, op);

var deskSide = Task.Run(async () =>
{
    var stream = await desk.AcceptStreamAsync();
    var received = new MemoryStream();
    // The copy ends only when the operator completes its side, so without that Complete the desk
    // would wait.
    await stream.AsStream().CopyToAsync(received);
    var reply = $"{received.Length} bytes, sha256 {Convert.ToHexString(SHA256.HashData(received.ToArray()))}";
    Console.WriteLine($"desk: got '{Encoding.UTF8.GetString(stream.Header.Span)}', {reply}");
    await stream.WriteMessageAsync(Encoding.UTF8.GetBytes(reply));
    stream.Complete();
});

var sent = $"{file.Length} bytes, sha256 {Convert.ToHexString(SHA256.HashData(file))}";
Console.WriteLine($"operator: sending {sent}");
var upload = await op.OpenStreamAsync(MuxClass.Bulk, header: Encoding.UTF8.GetBytes(args.Length > 0 ? Path.GetFileName(args[0]) : "made-up bytes"));
await upload.WriteAsync(file);
upload.Complete();
// A missing reply becomes an empty string and fails the hash comparison.
var answer = Encoding.UTF8.GetString(await upload.ReadMessageAsync() ?? []);
await deskSide;
Console.WriteLine($"operator: the desk answered {answer}");
await op.FlushAsync(TimeSpan.FromSeconds(2));
Console.WriteLine($"operator stats: {op.Stats}");
Console.WriteLine($"desk stats:     {desk.Stats}");
op.Close();
desk.Close();
// Cancelling ends both receive loops before the sockets are disposed.
stop.Cancel();
Console.WriteLine(answer == sent ? "the hashes match" : "the hashes DIFFER");
return answer == sent ? 0 : 1;

async Task ReceiveLoop(Socket socket, MuxConnection connection)
{
    // The buffer fits the largest datagram a lane takes.
    var buffer = new byte[UdpMuxPath.MaxDatagram];
    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
    try
    {
        while (true)
        {
            var got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, from, stop.Token);
            // The buffer is reused, so Receive must be done with the span before the next receive.
            // The loop awaits nothing in between.
            connection.Receive(buffer.AsSpan(0, got.ReceivedBytes));
        }
    }
    catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
}
