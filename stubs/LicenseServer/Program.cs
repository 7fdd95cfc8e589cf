// Stand-in for the Dodo Payments licence API used by Ixnotor's DodoLicenseService
// (002_IxnotorPlatform/.../Licensing/DodoLicenseService.cs). It ALWAYS refuses: no key is ever valid.
// Usage: dotnet run --project stubs/LicenseServer -- 5099, then run the app with IXNOTOR_LICENSE_API=http://127.0.0.1:5099/
//   POST /licenses/activate   -> 404 {"message":"license key not found"}  (LicenseRejectedException(404, message))
//   POST /licenses/validate   -> 200 {"valid":false}                      (LicenseValidation.IsValid == false)
//   POST /licenses/deactivate -> 404 {"message":"license key not found"}
//   anything else             -> 404 {"message":"not found"}
using System.Net;
using System.Text;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LicenseServer <port>");
    return 2;
}

var prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var (status, body) = (request.HttpMethod, request.Url?.AbsolutePath.TrimEnd('/')) switch
    {
        ("POST", "/licenses/activate") => (404, """{"message":"license key not found"}"""),
        ("POST", "/licenses/validate") => (200, """{"valid":false}"""),
        ("POST", "/licenses/deactivate") => (404, """{"message":"license key not found"}"""),
        _ => (404, """{"message":"not found"}"""),
    };
    Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> {status}");
    var bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
