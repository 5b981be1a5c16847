// Stand-in for the target device that 190 Targets sends presets to, which can't be had here. It is
// not the device's firmware: it keeps limits in numbered slots and answers as MainWindow expects.
//   dotnet run --project stubs/Device -- tcp PORT          (listens on 127.0.0.1:PORT)
//   dotnet run --project stubs/Device -- serial PORTNAME   (9600 8N1)
// A message runs from "\n" to "\r". "Xl<slot>,<lower>,<upper>" keeps the limits in that slot and
// answers "\nID:<slot>\r"; "Xi<slot>" activates the slot and answers nothing; anything else gets "\n?\r".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
Dictionary<int, float[]> slots = new Dictionary<int, float[]>();

if (args.Length == 2 && args[0] == "tcp")
{
    TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
    listener.Start();
    Console.WriteLine("Device listening on 127.0.0.1:" + args[1]);
    while (true)
    {
        using (TcpClient client = listener.AcceptTcpClient())
        {
            Serve(client.GetStream());
        }
    }
}

if (args.Length == 2 && args[0] == "serial")
{
    using (SerialPort port = new SerialPort(args[1], 9600, Parity.None, 8, StopBits.One))
    {
        port.Open();
        Console.WriteLine("Device on " + args[1]);
        Serve(port.BaseStream);
    }
    return 0;
}

Console.Error.WriteLine("usage: tcp PORT | serial PORTNAME");
return 2;

void Serve(Stream stream)
{
    StringBuilder message = null;
    int b;
    while ((b = stream.ReadByte()) >= 0)
    {
        if (b == '\n')
        {
            message = new StringBuilder();
        }
        else if (b == '\r' && message != null)
        {
            string reply = Answer(message.ToString());
            message = null;
            if (reply != null)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }
        else if (message != null)
        {
            message.Append((char)b);
        }
    }
}

string Answer(string message)
{
    int slot;
    if (message.StartsWith("Xl"))
    {
        string[] parts = message.Substring(2).Split(',');
        float lower, upper;
        if (parts.Length == 3 && int.TryParse(parts[0], out slot)
            && float.TryParse(parts[1], out lower) && float.TryParse(parts[2], out upper))
        {
            slots[slot] = new float[] { lower, upper };
            Console.WriteLine("Slot " + slot + ": lower " + lower + ", upper " + upper);
            return "\nID:" + slot + "\r";
        }
    }
    else if (message.StartsWith("Xi") && int.TryParse(message.Substring(2), out slot))
    {
        float[] limits;
        Console.WriteLine(slots.TryGetValue(slot, out limits)
            ? "Slot " + slot + " activated: lower " + limits[0] + ", upper " + limits[1]
            : "Slot " + slot + " activated: the slot is empty");
        return null;
    }
    return "\n?\r";
}
