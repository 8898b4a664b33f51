// Stand-in for the ACS that lights the tables (another program, not here): serves the named pipe that the
// plugin's setting PipeName names and prints each JSON-RPC command that it receives.
using System;
using System.IO;
using System.IO.Pipes;
using LormeDor.iiko.Front.Tariffing.PipeDto;
using Newtonsoft.Json;

namespace AcsPipe
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var pipeName = args.Length > 0 ? args[0] : "LormeDorACSCards";
            Console.WriteLine($"ACS serves the pipe '{pipeName}'");
            while (true)
            {
                using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    Console.WriteLine("Plugin connected");
                    var reader = new JsonTextReader(new StreamReader(pipe)) { SupportMultipleContent = true };
                    while (reader.Read())
                    {
                        var command = new JsonSerializer().Deserialize<JsonRpcRequest>(reader);
                        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {command.Method} {string.Join(", ", command.Params)}");
                    }
                    Console.WriteLine("Plugin disconnected");
                }
            }
        }
    }
}
