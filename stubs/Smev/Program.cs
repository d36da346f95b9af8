// Stand-in for SMEV, the interagency exchange server, which can't be reached here. It listens on
// 127.0.0.1 at the port given as its argument (default: the one in src/appsettings.json) and keeps
// a queue of messages: SendRequest puts the message under a new id and answers the id; GetRequest
// answers the oldest message's id and the message, taken off the queue, or two empty strings.
// Each frame is one length-prefixed UTF-8 string (BinaryWriter.Write(string)).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 8555;
var queue = new ConcurrentQueue<(string Id, string Message)>();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SMEV stand-in listens on 127.0.0.1:{port}");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using (client)
    {
        var reader = new BinaryReader(client.GetStream());
        var writer = new BinaryWriter(client.GetStream());
        try
        {
            while (true)
            {
                var command = reader.ReadString();
                if (command == "SendRequest")
                {
                    var id = Guid.NewGuid().ToString();
                    queue.Enqueue((id, reader.ReadString()));
                    writer.Write(id);
                }
                else if (command == "GetRequest")
                {
                    var (id, message) = queue.TryDequeue(out var item) ? item : ("", "");
                    writer.Write(id);
                    writer.Write(message);
                }
            }
        }
        catch (IOException)
        {
            // The client closed the connection.
        }
    }
}
