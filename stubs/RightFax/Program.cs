// Stand-in for the RightFax fax server's REST API, which can't be had here: only the calls that
// src/Default.aspx.cs makes, on 127.0.0.1:8090 under /RightFax/. It keeps what it is sent in store/.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

var app = WebApplication.Create(args);
var attachments = Directory.CreateDirectory("store/attachments").FullName;
var jobs = Directory.CreateDirectory("store/jobs").FullName;
var handedOut = new ConcurrentDictionary<string, bool>();
var api = app.MapGroup("/RightFax/API");

// The account of the Basic credentials that the caller sends.
api.MapGet("", (HttpRequest request) =>
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Basic ")) return Results.Unauthorized();
    var user = Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0];
    return Results.Json(new { Account = new { UserId = user }, User = new { DisplayName = user } });
});

// Stores the posted file and answers with its URL.
api.MapPost("Attachments", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    if (file == null) return Results.BadRequest("no file");
    var id = Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(file.FileName);
    using (var target = File.Create(Path.Combine(attachments, id))) await file.CopyToAsync(target);
    var url = $"{request.Scheme}://{request.Host}/RightFax/API/Attachments/{id}";
    handedOut[url] = true;
    return Results.Created(url, null);
});

// Takes a send job whose attachments it handed out, and writes it with its time to store/jobs.
api.MapPost("sendjobs", async (HttpRequest request) =>
{
    using var job = await JsonDocument.ParseAsync(request.Body);
    foreach (var url in job.RootElement.GetProperty("AttachmentUrls").EnumerateArray())
        if (!handedOut.ContainsKey(url.GetString() ?? "")) return Results.BadRequest("unknown attachment " + url);
    var time = DateTime.UtcNow;
    var record = JsonSerializer.Serialize(new { Time = time, Request = job.RootElement });
    await File.WriteAllTextAsync(Path.Combine(jobs, Guid.NewGuid().ToString("N") + ".json"), record);
    return Results.Json(new { Status = "Queued", CreateTime = time }, statusCode: 201);
});

app.Run("http://127.0.0.1:8090");
