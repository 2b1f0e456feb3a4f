// Stands in for the program's cloud backend ({CloudBaseUrl}, /cloud/...), which cannot be had here.
// Start: dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:PORT --data <folder>
// and point the program at it with AIVIDEO_CLOUD_BASE_URL=http://127.0.0.1:PORT/cloud.
// --test-grants turns on the test-only route that gives an account a balance; no start sets it.
namespace CloudStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = StandInServer.Create(args);
        await app.RunAsync();
    }
}
