// Stand-in for the Dodo Payments licence API, which can't be reached here: it refuses every request
// with 403, so nothing run here ever activates a licence. Started with
// `dotnet run --file stubs/LicenceServer.cs -- http://127.0.0.1:5080/`, and pointed at by the setting
// ZENVITRO_API_BASE.
using System;
using System.Net;

static class LicenceServer
{
    public static void Main(string[] args)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("refusing every licence request at " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            context.Response.StatusCode = 403;
            context.Response.Close();
        }
    }
}
