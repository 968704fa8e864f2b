// Stand-in server, started by hand: dotnet run --project stubs/Server -- --port 5055 [--data file.json]
namespace SelviLio.Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 5055;
        string? data = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port" && int.TryParse(args[i + 1], out var p)) port = p;
            else if (args[i] == "--data") data = args[i + 1];
        }
        using var server = StubServer.Start(port, data);
        Console.WriteLine($"SelviLio stand-ins on {server.BaseUrl} (data: {server.Data.File}). Ctrl+C stops.");
        server.WaitForShutdown();
        return 0;
    }
}
