using System;
using brarenex.pipe;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace brarenex.pipe.example
{
    /// <summary>
    /// Starts the pipe server as the monitor, prints what clients register, broadcast and answer,
    /// and sends each request typed on its input: target command [json], or target command data2 json.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? args[0] : Client.DefaultPipeName);
            server.ClientRegistered += (s, name) => Console.WriteLine("registered: " + name);
            server.Error += (s, e) => Console.WriteLine("error: " + e);
            server.DataReceived += (s, p) => Console.WriteLine(
                (p.PacketType == PacketType.Send ? "monitor " + p.DataInfo : "reply " + p.Command + " " + p.RequestId + " " + p.Code)
                + " from " + p.IdSender + ": " + JsonConvert.SerializeObject(p.Data1));
            server.Start();
            Console.WriteLine("listening");

            var requestId = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                try
                {
                    var packet = new Packet
                    {
                        IdReceiver = parts[0], Command = (Command)Enum.Parse(typeof(Command), parts[1], true),
                        RequestId = ++requestId
                    };
                    var rest = parts.Length > 2 ? parts[2].Split(new[] { ' ' }, 2) : new string[0];
                    if (rest.Length == 2 && int.TryParse(rest[0], out var data2))
                    {
                        packet.Data2 = data2;
                        packet.Data1 = JToken.Parse(rest[1]);
                    }
                    else if (rest.Length > 0) packet.Data1 = JToken.Parse(parts[2]);
                    Console.WriteLine(server.Send(packet) ? "sent " + requestId : "no client " + parts[0]);
                }
                catch (Exception e) when (e is ArgumentException || e is JsonReaderException)
                {
                    Console.WriteLine("not sent: " + e.Message);
                }
            }
            server.Stop();
        }
    }
}
