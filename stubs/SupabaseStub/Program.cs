// Stand-in for the Supabase project that BrileZa for Windows talks to: the auth routes and the
// BrileZa backend functions of ../shared/backend-api.md, kept in memory and computed from the
// requests. Two parts are stand-ins within the stand-in: Google's sign-in page signs in the account
// named by the GoogleAccountEmail setting, and the speech model builds its text from the request
// (model, duration and byte count). For local runs and tests only.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
// Recordings and crash dumps are larger than Kestrel's default request limit.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 100 * 1024 * 1024);
var app = builder.Build();
var config = app.Configuration;
var models = JsonSerializer.Deserialize<List<StubModel>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "models.json")), JsonSerializerOptions.Web)!;
// Users, tokens and items live only in memory and vanish when the process stops, unlike Supabase,
// which keeps them in its database.
var store = new StubStore();

string AnonKey() => config["AnonKey"] ?? string.Empty;
int FreeOperationsLimit() => config.GetValue("FreeOperationsLimit", 100);

app.Use(async (context, next) =>
{
    // A browser opens these without headers: Google's sign-in page and a recording's signed URL.
    var path = context.Request.Path;
    if (path.StartsWithSegments("/auth/v1/authorize") ||
        path.StartsWithSegments("/storage/v1/object/sign") ||
        context.Request.Headers["apikey"] == AnonKey())
    {
        await next();
        return;
    }

    context.Response.StatusCode = 401;
    await context.Response.WriteAsJsonAsync(new { message = "Invalid API key" });
});

static IResult Error(int statusCode, string message) => Results.Json(new { message }, statusCode: statusCode);

static IResult InvalidToken() => Error(401, "Invalid or expired token");

static IResult GrantError(string description) =>
    Results.Json(new { error = "invalid_grant", error_description = description }, statusCode: 400);

// Tokens are random hex strings here, where Supabase issues access tokens as signed JWTs.
static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

string BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : string.Empty;
}

string? UserEmail(HttpRequest request)
{
    lock (store)
    {
        return store.AccessTokens.TryGetValue(BearerToken(request), out var token) && token.ExpiresAt > DateTimeOffset.UtcNow
            ? token.Email
            : null;
    }
}

(string AccessToken, string RefreshToken, int Lifetime, DateTimeOffset ExpiresAt) IssueTokens(string email)
{
    var lifetime = config.GetValue("AccessTokenLifetimeSeconds", 3600);
    var tokens = (NewToken(), NewToken(), lifetime, DateTimeOffset.UtcNow.AddSeconds(lifetime));
    lock (store)
    {
        store.AccessTokens[tokens.Item1] = (email, tokens.Item4);
        store.RefreshTokens[tokens.Item2] = email;
    }

    return tokens;
}

object SessionBody(string email)
{
    var tokens = IssueTokens(email);
    return new
    {
        access_token = tokens.AccessToken,
        refresh_token = tokens.RefreshToken,
        token_type = "bearer",
        expires_in = tokens.Lifetime,
        expires_at = tokens.ExpiresAt.ToUnixTimeSeconds(),
        user = new { email },
    };
}

// Credits a user spent this calendar month (UTC); callers hold the store lock.
int CreditsUsedThisMonth(string email, DateTimeOffset now) =>
    store.Items.Where(item => item.Email == email && item.CreatedAt.Year == now.Year && item.CreatedAt.Month == now.Month)
        .Sum(item => item.Credits);

app.MapPost("/auth/v1/signup", (Credentials body) =>
{
    if (string.IsNullOrWhiteSpace(body.Email))
    {
        return Error(422, "An email address is required.");
    }

    if ((body.Password?.Length ?? 0) < 6)
    {
        return Error(422, "Password should be at least 6 characters.");
    }

    var requireConfirmation = config.GetValue<bool>("RequireEmailConfirmation");
    lock (store)
    {
        if (!store.Users.TryAdd(body.Email, new StubUser(body.Email, body.Password!, !requireConfirmation)))
        {
            return Error(422, "User already registered");
        }
    }

    return requireConfirmation ? Results.Json(new { user = new { email = body.Email } }) : Results.Json(SessionBody(body.Email));
});

app.MapPost("/auth/v1/token", ([FromQuery(Name = "grant_type")] string grantType, Credentials body) =>
{
    if (grantType == "refresh_token")
    {
        string? email;
        lock (store)
        {
            // The old refresh token is spent here, so it cannot be used twice.
            store.RefreshTokens.Remove(body.RefreshToken ?? string.Empty, out email);
        }

        return email is null ? GrantError("Invalid Refresh Token: Refresh Token Not Found") : Results.Json(SessionBody(email));
    }

    StubUser? user;
    lock (store)
    {
        store.Users.TryGetValue(body.Email ?? string.Empty, out user);
    }

    if (user is null || user.Password != body.Password)
    {
        return GrantError("Invalid login credentials");
    }

    return user.Confirmed ? Results.Json(SessionBody(user.Email)) : GrantError("Email not confirmed");
});

// Answers with the email alone, where Supabase returns the whole user record, its id included.
app.MapGet("/auth/v1/user", (HttpRequest request) =>
    UserEmail(request) is { } email ? Results.Json(new { email }) : InvalidToken());

app.MapGet("/auth/v1/authorize", (string? provider, [FromQuery(Name = "redirect_to")] string? redirectTo) =>
{
    if (provider != "google" || string.IsNullOrWhiteSpace(redirectTo))
    {
        return Error(400, "Unsupported provider or missing redirect_to.");
    }

    // Signs the configured account in at once and redirects straight back with tokens in the
    // fragment, where Supabase first sends the browser to Google's own sign-in page.
    var email = config["GoogleAccountEmail"] ?? "google.user@example.com";
    lock (store)
    {
        // The Google account has no password, so a random one keeps password sign-in closed.
        store.Users.TryAdd(email, new StubUser(email, NewToken(), true));
    }

    var tokens = IssueTokens(email);
    return Results.Redirect(
        $"{redirectTo}#access_token={tokens.AccessToken}&refresh_token={tokens.RefreshToken}&expires_in={tokens.Lifetime}&token_type=bearer");
});

var functions = app.MapGroup("/functions/v1");

functions.MapGet("/models", (HttpRequest request) =>
    BearerToken(request) == AnonKey() || UserEmail(request) is not null
        ? Results.Json(models)
        : InvalidToken());

functions.MapPost("/transcribe", async (HttpRequest request) =>
{
    if (UserEmail(request) is not { } email)
    {
        return InvalidToken();
    }

    var form = await request.ReadFormAsync();
    var file = form.Files.GetFile("file");
    var modelId = form["model"].ToString();
    var model = models.FirstOrDefault(candidate => candidate.Id == modelId);
    double.TryParse(form["duration"], NumberStyles.Float, CultureInfo.InvariantCulture, out var duration);
    var audio = new byte[file?.Length ?? 0];
    if (file is not null)
    {
        await using var stream = file.OpenReadStream();
        await stream.ReadExactlyAsync(audio);
    }

    var now = DateTimeOffset.UtcNow;
    lock (store)
    {
        store.Attempts.TryGetValue(email, out var attempts);
        store.Attempts[email] = (attempts.Total + 1, attempts.Succeeded);
        if (model is null)
        {
            return Error(400, $"Unknown transcription model '{modelId}'.");
        }

        if (audio.Length == 0)
        {
            return Error(400, "A non-empty audio file is required.");
        }

        if (model.IsPaid)
        {
            return Error(402, $"{model.Name} needs a paid plan; the free plan cannot use it.");
        }

        if (CreditsUsedThisMonth(email, now) + model.CreditsPerRun > FreeOperationsLimit())
        {
            return Error(402, "The free plan's monthly quota is used up.");
        }

        var text = $"{model.Name} heard {duration.ToString("0.0", CultureInfo.InvariantCulture)} seconds of audio in {audio.Length} bytes.";
        var item = new StubItem(
            Guid.NewGuid().ToString("N"), email, text, model.Id, duration, audio.Length, now, audio, NewToken(), model.CreditsPerRun,
            request.Headers["X-Device-Id"], request.Headers["X-Client-Platform"], request.Headers["X-App-Version"]);
        store.Items.Add(item);
        store.Attempts[email] = (attempts.Total + 1, attempts.Succeeded + 1);
        return Results.Json(new { id = item.Id, text, model = model.Id, duration });
    }
});

functions.MapGet("/history", (HttpRequest request, int? limit, int? offset, string? keyword, DateTimeOffset? startTime, DateTimeOffset? endTime) =>
{
    if (UserEmail(request) is not { } email)
    {
        return InvalidToken();
    }

    List<StubItem> matches;
    lock (store)
    {
        // Items are kept in creation order, so reversing gives newest first.
        matches = store.Items
            .Where(item => item.Email == email &&
                (string.IsNullOrWhiteSpace(keyword) || item.Text.Contains(keyword, StringComparison.OrdinalIgnoreCase)) &&
                (startTime is null || item.CreatedAt >= startTime) &&
                (endTime is null || item.CreatedAt <= endTime))
            .Reverse()
            .ToList();
    }

    var take = limit ?? 10;
    var skip = offset ?? 0;
    var data = matches.Skip(skip).Take(take).Select(item => new
    {
        id = item.Id,
        text = item.Text,
        model = item.Model,
        duration = item.Duration,
        fileSize = item.FileSize,
        createdAt = item.CreatedAt,
        audioUrl = $"{request.Scheme}://{request.Host}/storage/v1/object/sign/recordings/{item.Id}.wav?token={item.AudioToken}",
    });
    return Results.Json(new { data, pageInfo = new { total = matches.Count, limit = take, offset = skip, hasMore = skip + take < matches.Count } });
});

functions.MapGet("/statistics", (HttpRequest request, string? timeRange, bool? includeTrends) =>
{
    if (UserEmail(request) is not { } email)
    {
        return InvalidToken();
    }

    var now = DateTimeOffset.UtcNow;
    DateTimeOffset? since = timeRange switch
    {
        "all" => null,
        "month" => now.AddDays(-30),
        _ => now.AddDays(-7),
    };

    List<StubItem> mine;
    (int Total, int Succeeded) attempts;
    int used;
    lock (store)
    {
        mine = store.Items.Where(item => item.Email == email).ToList();
        store.Attempts.TryGetValue(email, out attempts);
        used = CreditsUsedThisMonth(email, now);
    }

    var items = mine.Where(item => since is null || item.CreatedAt >= since).ToList();
    var statistics = new
    {
        totalTranscriptions = items.Count,
        totalDuration = items.Sum(item => item.Duration),
        totalFileSize = items.Sum(item => item.FileSize),
        averageDuration = items.Count == 0 ? 0 : items.Average(item => item.Duration),
        thisWeekCount = mine.Count(item => item.CreatedAt >= now.AddDays(-7)),
        thisMonthCount = mine.Count(item => item.CreatedAt >= now.AddDays(-30)),
        modelUsage = items.GroupBy(item => item.Model).Select(group => new
        {
            model = group.Key,
            count = group.Count(),
            percentage = 100.0 * group.Count() / items.Count,
            avgDuration = group.Average(item => item.Duration),
        }),
        successRate = attempts.Total == 0 ? 0 : 100.0 * attempts.Succeeded / attempts.Total,
    };

    // One point a day from the start of the range, or from the first item for all time, to today.
    object? trends = null;
    if (includeTrends == true)
    {
        var firstDay = DateOnly.FromDateTime((since ?? (items.Count > 0 ? items.Min(item => item.CreatedAt) : now)).UtcDateTime);
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        trends = Enumerable.Range(0, today.DayNumber - firstDay.DayNumber + 1)
            .Select(day => firstDay.AddDays(day))
            .Select(day =>
            {
                var dayItems = items.Where(item => DateOnly.FromDateTime(item.CreatedAt.UtcDateTime) == day).ToList();
                return new
                {
                    date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    count = dayItems.Count,
                    duration = dayItems.Sum(item => item.Duration),
                    fileSize = dayItems.Sum(item => item.FileSize),
                };
            })
            .ToList();
    }

    var limit = FreeOperationsLimit();
    var nextReset = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
    var quota = new
    {
        plan = new { code = "free", name = "Free", operations_limit = limit },
        usage = new { operations_used = used },
        hard_reached = used >= limit,
        soft_reached = used >= limit * 0.8,
        next_reset_at = nextReset,
        status = used >= limit ? "hard_limit" : used >= limit * 0.8 ? "soft_limit" : "ok",
        nextResetReadable = $"in {Math.Ceiling((nextReset - now).TotalDays)} days",
    };

    return Results.Json(new { statistics, trends, quota });
});

functions.MapPost("/crash-reports", async (HttpRequest request) =>
{
    if (BearerToken(request) != AnonKey())
    {
        return Error(401, "Crash reports take the anon key.");
    }

    var form = await request.ReadFormAsync();
    var file = form.Files.GetFile("file");
    var kind = form["kind"].ToString();
    if (file is null || file.Length == 0 || kind is not ("managed" or "dump"))
    {
        return Error(400, "A non-empty file and a kind of managed or dump are required.");
    }

    var id = Guid.NewGuid().ToString("N");
    using var content = new MemoryStream();
    await file.CopyToAsync(content);
    lock (store)
    {
        store.CrashReports.Add(new StubCrashReport(id, kind, file.FileName, content.ToArray()));
    }

    return Results.Json(new { id });
});

app.MapGet("/storage/v1/object/sign/recordings/{id}.wav", (string id, string? token) =>
{
    StubItem? item;
    lock (store)
    {
        item = store.Items.FirstOrDefault(candidate => candidate.Id == id);
    }

    return item is null || item.AudioToken != token
        ? Error(400, "Invalid signature")
        : Results.File(item.Audio, "audio/wav");
});

app.Run();

sealed record Credentials(
    string? Email,
    string? Password,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken);

sealed record StubModel(string Id, string Name, string Owner, bool IsPaid, int CreditsPerRun, JsonElement Metadata);

sealed record StubUser(string Email, string Password, bool Confirmed);

sealed record StubItem(
    string Id,
    string Email,
    string Text,
    string Model,
    double Duration,
    long FileSize,
    DateTimeOffset CreatedAt,
    byte[] Audio,
    string AudioToken,
    int Credits,
    string? DeviceId,
    string? ClientPlatform,
    string? AppVersion);

sealed record StubCrashReport(string Id, string Kind, string FileName, byte[] Content);

sealed class StubStore
{
    public Dictionary<string, StubUser> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (string Email, DateTimeOffset ExpiresAt)> AccessTokens { get; } = [];
    public Dictionary<string, string> RefreshTokens { get; } = [];
    public Dictionary<string, (int Total, int Succeeded)> Attempts { get; } = [];
    public List<StubItem> Items { get; } = [];
    public List<StubCrashReport> CrashReports { get; } = [];
}

public partial class Program;
