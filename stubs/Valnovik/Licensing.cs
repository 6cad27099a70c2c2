// Stand-in for VALNOVIK.Licensing, the maker's licence library, and for its licence server.
// It answers this PC's id and the trial state; activation always refuses, as a server that
// can't be reached would.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VALNOVIK.Licensing;

public static class Licence
{
    public static Task<JsonObject?> Handle(JsonObject message)
    {
        var op = message["op"]?.ToString();
        JsonObject? answer = op switch
        {
            "device" => new JsonObject { ["id"] = DeviceId() },
            "status" => new JsonObject { ["state"] = "trial" },
            "activate" => new JsonObject { ["ok"] = false, ["error"] = "This key could not be activated." },
            _ => null,
        };
        return Task.FromResult(answer);
    }

    // Stable for this machine and user, and says nothing about either.
    static string DeviceId()
    {
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
        return string.Concat(h.Take(8).Select(b => b.ToString("x2")));
    }
}
