// The example of Calrelio.IO: connects in poll mode as 190 Targets does, sends each MSG framed as
// "\n" + MSG + "\r" and prints the reply.
//   dotnet run --project Calrelio.IO/example -- tcp HOST PORT MSG...
//   dotnet run --project Calrelio.IO/example -- serial PORTNAME MSG...
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Calrelio.IO;

IConnection connection;
string[] messages;

if (args.Length >= 3 && args[0] == "tcp")
{
    connection = new TcpConnection(new TcpConnectionSettings
    {
        Address = IPAddress.Parse(args[1]),
        Port = int.Parse(args[2])
    }, true);
    messages = args.Skip(3).ToArray();
}
else if (args.Length >= 2 && args[0] == "serial")
{
    connection = new SerialConnection(new SerialConnectionSettings
    {
        Port = args[1],
        Baud = 9600,
        DataBits = 8,
        Parity = Parity.None,
        StopBits = StopBits.One,
        Handshake = Handshake.None
    }, true);
    messages = args.Skip(2).ToArray();
}
else
{
    Console.Error.WriteLine("usage: tcp HOST PORT MSG... | serial PORTNAME MSG...");
    return 2;
}

try
{
    connection.Connect();
}
catch (Exception e)
{
    Console.Error.WriteLine("Could not connect: " + e.Message);
    return 1;
}

foreach (string message in messages)
{
    byte[] bytes = Encoding.ASCII.GetBytes("\n" + message + "\r");
    connection.Write(bytes, 0, bytes.Length);

    // Up to ten polls 100 ms apart, as 190 Targets waits for an answer.
    for (int i = 0; i < 10 && !connection.IsDataAvailable; i++)
    {
        Thread.Sleep(100);
    }

    if (connection.IsDataAvailable)
    {
        // Lets the rest of a reply arrive before it is read.
        Thread.Sleep(50);
        string reply = Encoding.ASCII.GetString(connection.Read());
        Console.WriteLine(message + " -> " + reply.Replace("\n", "\\n").Replace("\r", "\\r"));
    }
    else
    {
        Console.WriteLine(message + " -> nothing came");
    }
}

connection.Disconnect();
return 0;
