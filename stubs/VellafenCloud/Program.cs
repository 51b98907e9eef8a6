// Stand-in for the hosted VELLAFEN API: the console program that starts the stand-in server with
// the settings from its arguments or environment and runs until it is stopped.
namespace VellafenCloud;

public static class Program
{
    public static int Main(string[] args)
    {
        CloudSettings settings;
        try
        {
            settings = CloudSettings.FromArguments(args);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("VellafenCloud: " + ex.Message);
            return 2;
        }
        if (settings.Accounts.Count == 0)
            Console.Error.WriteLine("VellafenCloud: no accounts are configured (--accounts FILE or --account EMAIL:PASSWORD); nobody can sign in.");

        using var server = new CloudServer(settings);
        server.Start();
        Console.WriteLine("VellafenCloud (stand-in for the hosted VELLAFEN API) listening on " + server.BaseUrl
                          + " with " + settings.Accounts.Count + " account(s). Stop with Ctrl+C.");
        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        return 0;
    }
}
