// Stand-in for the online leaderboard, in memory: names, runs with their splits, each player's
// best per board, review of new #1 runs, a whitelist, bans and a minimum plugin version.
// Options: --urls http://127.0.0.1:PORT, --min-version V, --whitelist NAME, --ban NAME.
using System.Text.Json;

var app = WebApplication.Create(args);
string minVersion = app.Configuration["min-version"];
string whitelist = app.Configuration["whitelist"], ban = app.Configuration["ban"];
var players = new List<Player>();
var runs = new Dictionary<string, RunRec>();
object gate = new object();

bool Named(string who, string name) => who != null && string.Equals(who, name, StringComparison.OrdinalIgnoreCase);
// Names that differ only by case, spaces, _ and - are the same name.
string Key(string name) => new string(name.ToLowerInvariant().Where(c => c != ' ' && c != '_' && c != '-').ToArray());
IResult Fail(int code, string error, string reason = null) => Results.Json(new { error, reason }, statusCode: code);

// Each player's best accepted run on a board, fastest first.
List<RunRec> Bests(string board, int? character) => runs.Values
    .Where(r => r.Board == board && r.Status == "ok" && (character == null || r.Character == character))
    .GroupBy(r => r.Player).Select(g => g.OrderBy(r => r.Igt).First()).OrderBy(r => r.Igt).ToList();

app.Use(async (c, next) =>
{
    Version.TryParse(c.Request.Headers["X-SpeedrunCU-Version"].ToString(), out Version v);
    if (minVersion != null && (v == null || v < Version.Parse(minVersion)))
    {
        c.Response.StatusCode = 426;
        await c.Response.WriteAsJsonAsync(new { error = "update_required", minVersion });
        return;
    }
    await next();
});

// The player behind the Bearer token, or the reply that refuses the request.
(Player, IResult) Auth(HttpRequest req)
{
    string h = req.Headers.Authorization.ToString();
    Player p = h.StartsWith("Bearer ") ? players.FirstOrDefault(x => x.Token == h.Substring(7)) : null;
    if (p == null) return (null, Fail(401, "unauthorized"));
    return Named(ban, p.Name) ? (null, Fail(403, "banned")) : (p, null);
}

app.MapPost("/v1/register", (JsonElement b) =>
{
    string name = b.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
    if (name.Length < 3 || name.Length > 16)
        return Fail(422, "bad_name", "A name has 3 to 16 characters.");
    if (name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != ' ' && c != '_' && c != '-'))
        return Fail(422, "bad_name", "A name has only the letters A to Z, digits, spaces, _ and -.");
    lock (gate)
    {
        if (players.Any(p => Key(p.Name) == Key(name))) return Fail(409, "name_taken");
        Player p = new Player("p" + (players.Count + 1), Guid.NewGuid().ToString("N"), name);
        players.Add(p);
        return Results.Json(new { id = p.Id, token = p.Token, name });
    }
});

app.MapGet("/v1/me", (HttpRequest req) =>
{
    lock (gate)
    {
        var (p, refused) = Auth(req);
        if (p == null) return refused;
        var pbs = runs.Values.Where(r => r.Player == p && r.Status == "ok").Select(r => r.Board).Distinct()
            .Select(board => { List<RunRec> bests = Bests(board, null); RunRec mine = bests.First(r => r.Player == p); return new { board, igt = mine.Igt, rank = bests.IndexOf(mine) + 1 }; });
        return Results.Json(new { name = p.Name, whitelisted = Named(whitelist, p.Name), pbs = pbs.ToList() });
    }
});

app.MapGet("/v1/board", (string ending, string preset, string @char) =>
{
    lock (gate)
    {
        string board = ending + ":" + preset;
        int? character = @char == "all" || @char == null ? null : int.Parse(@char);
        var entries = Bests(board, character).Select((r, i) => new { rank = i + 1, name = r.Player.Name, igt = r.Igt, character = r.Character });
        return Results.Json(new { entries = entries.ToList(), pending = runs.Values.Count(r => r.Board == board && r.Status == "review") });
    }
});

app.MapPost("/v1/run/start", (HttpRequest req, JsonElement b) =>
{
    lock (gate)
    {
        var (p, refused) = Auth(req);
        if (p == null) return refused;
        RunRec r = new RunRec { Id = "r" + (runs.Count + 1), Player = p, Preset = b.GetProperty("preset").GetString(), Character = b.GetProperty("character").GetInt32() };
        runs[r.Id] = r;
        return Results.Json(new { run = r.Id });
    }
});

app.MapPost("/v1/run/split", (HttpRequest req, JsonElement b) =>
{
    lock (gate)
    {
        var (p, refused) = Auth(req);
        if (p == null) return refused;
        if (!runs.TryGetValue(b.GetProperty("run").GetString(), out RunRec r) || r.Player != p) return Fail(404, "no_run");
        r.Splits.Add((b.GetProperty("depth").GetInt32(), b.GetProperty("igt").GetInt64(), b.GetProperty("rta").GetInt64()));
        return Results.Json(new { });
    }
});

app.MapPost("/v1/run/finish", (HttpRequest req, JsonElement b) =>
{
    lock (gate)
    {
        var (p, refused) = Auth(req);
        if (p == null) return refused;
        if (!runs.TryGetValue(b.GetProperty("run").GetString(), out RunRec r) || r.Player != p) return Fail(404, "no_run");
        bool cheated = b.GetProperty("cheated").GetBoolean();
        long igt = b.GetProperty("igt").GetInt64(), rta = b.GetProperty("rta").GetInt64();
        long parts = igt + b.GetProperty("paused").GetInt64() + b.GetProperty("loading").GetInt64();
        if (cheated && !Named(whitelist, p.Name)) return Fail(409, "run_rejected", "Cheats were on, and this account isn't whitelisted.");
        if (r.Status != null) return Fail(409, "run_rejected", "This run was already finished.");
        if (Math.Abs(parts - rta) > 1000) return Fail(409, "run_rejected", "The run's times don't add up.");

        string board = b.GetProperty("ending").GetString() + ":" + r.Preset;
        List<RunRec> bests = Bests(board, null);
        RunRec mine = bests.FirstOrDefault(x => x.Player == p);
        r.Board = board;
        r.Igt = igt;
        r.Status = cheated ? "test" : bests.Count > 0 && igt < bests[0].Igt ? "review" : "ok";
        if (cheated) return Results.Json(new { status = r.Status, pb = false, rank = (int?)null });
        return Results.Json(new { status = r.Status, pb = mine == null || igt < mine.Igt, rank = 1 + bests.Count(x => x.Igt < igt) });
    }
});

app.Run();

record Player(string Id, string Token, string Name);

class RunRec
{
    public string Id, Preset, Board, Status;   // Status: null until finished, then ok, review or test
    public Player Player;
    public int Character;
    public long Igt;
    public List<(int Depth, long Igt, long Rta)> Splits = new();
}
