// Stands in for the company's server that the app calls through src/Services/ApiServices.cs. The
// same calls answer under /API/, /API-HU/ and / (one shared state). Users, routes and box types come
// from seed.json; moves, barcodes, one-time PINs and package inventories live in memory behind one
// lock. LORDETOR_TOKEN_HOURS (default 8) and LORDETOR_PIN_MINUTES (default 5), as environment
// variables or --LORDETOR_TOKEN_HOURS=0.01 arguments, shorten the token's and the PIN's lives.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LordeTor.Stubs.Api;

public static class ApiServer
{
    /// <summary>
    /// The server, not yet started; args as for the command line (e.g. --urls http://127.0.0.1:5080),
    /// seedPath defaults to seed.json beside the assembly.
    /// </summary>
    public static WebApplication Build(string[] args, string seedPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var tokenHours = builder.Configuration.GetValue("LORDETOR_TOKEN_HOURS", 8.0);
        var pinMinutes = builder.Configuration.GetValue("LORDETOR_PIN_MINUTES", 5.0);
        seedPath ??= Path.Combine(AppContext.BaseDirectory, "seed.json");
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web);
        var app = builder.Build();

        var gate = new object();
        var tokens = new Dictionary<string, (string User, DateTime Expires)>();
        var moves = new List<Move>();
        var codes = new List<Code>();
        var pins = new List<OtCode>();
        var packages = new List<PackageItem>();
        var nextId = 1;

        string UserOf(HttpContext http) => (string)http.Items["user"];
        Move Find(Guid id) => moves.FirstOrDefault(m => m.IdMove == id);
        // A move that is unknown or closed can no longer change.
        IResult Refused(Move move) => move == null ? Results.NotFound(Fail("Unknown move")) : move.IsOpen == 1 ? Results.Conflict(Fail("Move is closed")) : null;
        string TypeName(int idType) => seed.MoveTypes.FirstOrDefault(t => t.Id == idType)?.Name;
        BoxType TypeOf(string barcode) => seed.BoxTypes
            .Where(t => !string.IsNullOrEmpty(t.Barcode) && barcode != null && barcode.StartsWith(t.Barcode, StringComparison.Ordinal))
            .OrderByDescending(t => t.Barcode.Length).FirstOrDefault();
        List<BoxType> Counted(IEnumerable<Code> of) => seed.BoxTypes
            .Select(t => t.With(of.Count(c => c.Type == t.Type))).ToList();
        IResult Moves(int state)
        {
            lock (gate)
            {
                return Results.Ok(moves.Where(m => m.IsOpen == state).OrderByDescending(m => m.Created).Select(m => m.Clone()).ToList());
            }
        }

        async ValueTask<object> Authorize(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            lock (gate)
            {
                if (!tokens.TryGetValue(token, out var entry) || entry.Expires <= DateTime.UtcNow)
                {
                    return Results.Unauthorized();
                }
                context.HttpContext.Items["user"] = entry.User;
            }
            return await next(context);
        }

        IResult Login(LoginRequest request)
        {
            lock (gate)
            {
                var user = seed.Users.FirstOrDefault(u => string.Equals(u.Name, request?.UserName, StringComparison.OrdinalIgnoreCase) && u.PasswordHash == request?.Password);
                if (user == null)
                {
                    return Results.Unauthorized();
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                var expiration = DateTime.UtcNow.AddHours(tokenHours);
                tokens[token] = (user.Name, expiration);
                return Results.Ok(new { token, expiration, userName = user.Name });
            }
        }

        void Map(RouteGroupBuilder api)
        {
            api.MapGet("routes", () => seed.Routes);
            api.MapGet("routes/{id:int}", (int id) =>
            {
                var found = seed.Routes.Where(r => r.Id == id).ToList();
                return found.Count == 0 ? Results.NotFound() : Results.Ok(found);
            });

            api.MapGet("moves/open", () => Moves(0));
            api.MapGet("moves/printed", () => Moves(10));
            api.MapGet("moves/{id:guid}", (Guid id) =>
            {
                lock (gate)
                {
                    var move = Find(id);
                    return move == null ? Results.NotFound() : Results.Ok(move.Clone());
                }
            });
            api.MapPost("moves", (HttpContext http, Move request) =>
            {
                lock (gate)
                {
                    var route = seed.Routes.FirstOrDefault(r => r.Id == request.IdRoute);
                    if (TypeName(request.IdType) == null || (request.IdRoute != null && route == null))
                    {
                        return Results.BadRequest(Fail("Unknown move type or route"));
                    }
                    var id = request.IdMove == Guid.Empty ? Guid.NewGuid() : request.IdMove;
                    if (Find(id) != null)
                    {
                        return Results.Conflict(Fail("Move exists"));
                    }
                    var user = UserOf(http);
                    var move = new Move { IdMove = id, IdType = request.IdType, IdRoute = request.IdRoute, Descr = request.Descr, Created = DateTime.Now, TypeName = TypeName(request.IdType), RouteName = route?.Description, CreatorName = user, SetterName = user };
                    moves.Add(move);
                    return Results.Ok(move.Clone());
                }
            });
            api.MapPost("moves/print", (HttpContext http, Move request) =>
            {
                lock (gate)
                {
                    var move = Find(request.IdMove);
                    if (Refused(move) is IResult refused)
                    {
                        return refused;
                    }
                    move.IsOpen = 10;
                    move.SetterName = UserOf(http);
                    return Results.Ok(move.Clone());
                }
            });
            api.MapPost("moves/close", (HttpContext http, Move request) =>
            {
                lock (gate)
                {
                    var move = Find(request.IdMove);
                    if (Refused(move) is IResult refused)
                    {
                        return refused;
                    }
                    var pin = pins.FirstOrDefault(p => p.Pin == request.Pin && !p.Used && p.Expiration > DateTime.Now);
                    if (pin == null)
                    {
                        return Results.BadRequest(Fail("Wrong or expired PIN"));
                    }
                    pin.Used = true;
                    move.IsOpen = 1;
                    move.GetterName = UserOf(http);
                    return Results.Ok(move.Clone());
                }
            });
            api.MapPost("moves/takeover", (HttpContext http, TakeOver request) =>
            {
                lock (gate)
                {
                    var old = Find(request.IdMove);
                    var id = request.IdMoveNew == Guid.Empty ? Guid.NewGuid() : request.IdMoveNew;
                    if (Refused(old) is IResult refused)
                    {
                        return refused;
                    }
                    if (Find(id) != null)
                    {
                        return Results.Conflict(Fail("Move exists"));
                    }
                    var user = UserOf(http);
                    var move = new Move { IdMove = id, IdType = 1, IdRoute = old.IdRoute, Descr = request.Descr, Created = DateTime.Now, TypeName = TypeName(1), RouteName = old.RouteName, CreatorName = user, SetterName = user, PlaceString = request.PlaceString };
                    moves.Add(move);
                    foreach (var code in codes.Where(c => c.IdMove == old.IdMove).ToList())
                    {
                        codes.Add(code with { Id = nextId++, IdMove = id, PlaceString = request.PlaceString, UserName = user });
                    }
                    old.IsOpen = 1;
                    old.GetterName = user;
                    return Results.Ok(move.Clone());
                }
            });

            api.MapPost("otcode", (HttpContext http) =>
            {
                lock (gate)
                {
                    var now = DateTime.Now;
                    int pin;
                    do
                    {
                        pin = RandomNumberGenerator.GetInt32(1000, 1000000);
                    }
                    while (pins.Any(p => p.Pin == pin && !p.Used && p.Expiration > now));
                    var code = new OtCode { Pin = pin, UserName = UserOf(http), Created = now, Expiration = now.AddMinutes(pinMinutes) };
                    pins.Add(code);
                    return code;
                }
            });

            api.MapPost("barcodes", (HttpContext http, Code request) =>
            {
                lock (gate)
                {
                    var type = TypeOf(request.Barcode);
                    if (type == null)
                    {
                        return Fail($"Unknown barcode {request.Barcode}");
                    }
                    if (request.IdMove != null && Find(request.IdMove.Value) == null)
                    {
                        return Fail("Unknown move");
                    }
                    if (request.IdMove != null && Find(request.IdMove.Value).IsOpen != 0)
                    {
                        return Fail("Move is closed");
                    }
                    var count = Math.Max(1, request.Count);
                    if (count > 1000)
                    {
                        return Fail("Count over 1000");
                    }
                    var now = DateTime.Now;
                    for (var i = 0; i < count; i++)
                    {
                        codes.Add(new Code(nextId++, request.Barcode, now, request.PlaceString, request.DeviceID, request.IdMove, 1, type.BoxName, type.Type, UserOf(http)));
                    }
                    return new ApiResponse(true, count == 1 ? "OK" : $"OK {count}x");
                }
            });
            api.MapGet("barcodes", (HttpContext http) =>
            {
                lock (gate)
                {
                    return codes.Where(c => c.IdMove == null && c.UserName == UserOf(http)).OrderByDescending(c => c.Created).ThenByDescending(c => c.Id).ToList();
                }
            });
            api.MapGet("barcodes/move/{id:guid}", (Guid id) =>
            {
                lock (gate)
                {
                    return Find(id) == null ? Results.NotFound() : Results.Ok(codes.Where(c => c.IdMove == id).OrderByDescending(c => c.Created).ThenByDescending(c => c.Id).ToList());
                }
            });
            api.MapDelete("barcodes/{id:int}", (HttpContext http, int id) =>
            {
                lock (gate)
                {
                    var code = codes.FirstOrDefault(c => c.Id == id);
                    if (code == null)
                    {
                        return Results.NotFound(Fail("Unknown barcode"));
                    }
                    if (code.IdMove == null && code.UserName != UserOf(http))
                    {
                        return Results.Json(Fail("Not yours"), statusCode: 403);
                    }
                    if (code.IdMove != null && Find(code.IdMove.Value).IsOpen != 0)
                    {
                        return Results.Conflict(Fail("Move is closed"));
                    }
                    codes.Remove(code);
                    return Results.Ok(new ApiResponse(true, "Deleted"));
                }
            });
            api.MapPost("barcodes/truncate", (HttpContext http) =>
            {
                lock (gate)
                {
                    var removed = codes.RemoveAll(c => c.IdMove == null && c.UserName == UserOf(http));
                    return new ApiResponse(true, $"{removed} deleted");
                }
            });

            api.MapGet("boxes", (HttpContext http) =>
            {
                lock (gate)
                {
                    return Counted(codes.Where(c => c.IdMove == null && c.UserName == UserOf(http)));
                }
            });
            api.MapGet("boxes/move/{id:guid}", (Guid id) =>
            {
                lock (gate)
                {
                    return Find(id) == null ? Results.NotFound() : Results.Ok(Counted(codes.Where(c => c.IdMove == id)));
                }
            });

            api.MapPost("packages", (HttpContext http, List<PackageItem> items) =>
            {
                lock (gate)
                {
                    var now = DateTime.Now;
                    packages.AddRange((items ?? new List<PackageItem>()).Select(p => p with { UserName = UserOf(http), Created = now }));
                    return new ApiResponse(true, $"{items?.Count ?? 0} stored");
                }
            });
            api.MapGet("packages", () =>
            {
                lock (gate)
                {
                    return packages.ToList();
                }
            });
        }

        foreach (var prefix in new[] { "/API/", "/API-HU/", "/" })
        {
            app.MapPost(prefix + "login", Login);
            Map(app.MapGroup(prefix).AddEndpointFilter(Authorize));
        }
        return app;
    }

    static ApiResponse Fail(string message) => new ApiResponse(false, message);
}

public record ApiResponse(bool Success, string Message);

public record LoginRequest(string UserName, string Password);

public record User(string Name, string PasswordHash);

public record Route(int Id, int IdBranch, string Description);

public record MoveType(int Id, string Name);

public record BoxType(int Type, string Barcode, string BoxName, string Descr, string Picture, bool IsEditable, int? MaxPcs, int Count)
{
    public BoxType With(int count) => this with { Count = count };
}

public record Seed(List<MoveType> MoveTypes, List<User> Users, List<Route> Routes, List<BoxType> BoxTypes);

/// <summary>
/// isOpen: 0 open, 10 printed, 1 closed.
/// </summary>
public class Move
{
    public Guid IdMove { get; set; }
    public int IsOpen { get; set; }
    public int IdType { get; set; }
    public int? IdRoute { get; set; }
    public string Descr { get; set; }
    public DateTime Created { get; set; }
    public int Pin { get; set; }
    public string TypeName { get; set; }
    public string RouteName { get; set; }
    public string CreatorName { get; set; }
    public string SetterName { get; set; }
    public string GetterName { get; set; }
    public string PlaceString { get; set; }

    public Move Clone() => (Move)MemberwiseClone();
}

/// <summary>
/// One scanned box: loose (IdMove null) or in a move. Type is the box type's id.
/// </summary>
public record Code(int Id, string Barcode, DateTime Created, string PlaceString, string DeviceID, Guid? IdMove, int Count, string BoxName, int Type, string UserName);

public class OtCode
{
    public int Pin { get; set; }
    public string UserName { get; set; }
    public DateTime Created { get; set; }
    public DateTime Expiration { get; set; }
    [JsonIgnore]
    public bool Used { get; set; }
}

public record TakeOver(Guid IdMove, Guid IdMoveNew, string PlaceString, string Descr, int IdType);

public record PackageItem(string Barcode, int CodeType, int State, string PlaceString, string UserName, DateTime Created);
