// Stand-in for the kitchen server (Kitchen Performance Table), which can't be had here: HTTP on 127.0.0.1
// answering the plugin's client (Clients.EvoKitchen). For each point (named by the Token header) it keeps
// the orders it is sent (the newest version of each), the last ping, the menu's categories and items, and
// the point's pause or boost with the minutes left counted from when it was set; the server's settings come
// from a small file of its own. It logs each call. GET api/state shows what a point holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace KitchenServer
{
    public sealed class KitchenServer : IDisposable
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _settingsPath;
        private readonly Dictionary<string, Point> _points = new Dictionary<string, Point>();

        public KitchenServer(int port, string settingsPath)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _settingsPath = settingsPath;
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var settings = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
            using var server = new KitchenServer(port, settings);
            server.Start();
            Console.WriteLine($"Kitchen server stand-in on http://127.0.0.1:{port}/ (settings: {settings}); Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose() => _listener.Close();

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} failed: {e.Message}");
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var token = request.Headers["Token"];
            var route = $"{request.HttpMethod} {request.Url.AbsolutePath.TrimEnd('/')}";
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            int status;
            object answer = null;
            string note;
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    (status, note) = (401, "no token");
                }
                else
                {
                    lock (_points)
                    {
                        if (!_points.TryGetValue(token, out var point))
                        {
                            _points[token] = point = new Point();
                        }
                        (status, answer, note) = Answer(route, point, body);
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
                (status, note) = (400, e.Message);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {route} token={token} -> {status} {note}");
            context.Response.StatusCode = status;
            if (answer != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer as string ?? JsonSerializer.Serialize(answer, Json));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private (int status, object answer, string note) Answer(string route, Point point, string body)
        {
            var now = DateTime.Now;
            switch (route)
            {
                case "GET /api/settings":
                    var settings = File.ReadAllText(_settingsPath);
                    JsonDocument.Parse(settings).Dispose();
                    return (200, settings, settings.Replace(Environment.NewLine, " "));
                case "POST /api/ping":
                    point.LastPing = now;
                    return (200, null, "ping");
                case "GET /api/point/status":
                    var status = point.Status(now);
                    return (200, status, $"paused {status.PausedFor} min, boosted {status.BoostedFor} min");
                case "POST /api/point/pause":
                    var pause = Read<PointChange>(body);
                    point.PausedUntil = now.AddMinutes(pause.Minutes);
                    return (200, null, $"paused for {pause.Minutes} min");
                case "POST /api/point/resume":
                    point.PausedUntil = null;
                    return (200, null, "resumed");
                case "POST /api/point/boost":
                    var boost = Read<PointChange>(body);
                    (point.BoostedUntil, point.BoostRatio) = (now.AddMinutes(boost.Minutes), boost.Ratio);
                    return (200, null, $"boosted for {boost.Minutes} min by {boost.Ratio}");
                case "POST /api/point/unboost":
                    (point.BoostedUntil, point.BoostRatio) = (null, 0);
                    return (200, null, "unboosted");
                case "POST /api/orders":
                    var orders = (Read<OrdersBody>(body).Orders ?? throw new InvalidOperationException("no orders"))
                                 .Select(order => (order, key: Read<OrderKey>(order.GetRawText()))).ToList();
                    foreach (var (order, key) in orders)
                    {
                        if (!point.Orders.TryGetValue(key.Id, out var kept) || Read<OrderKey>(kept.GetRawText()).VersionId <= key.VersionId)
                        {
                            point.Orders[key.Id] = order.Clone();
                        }
                    }
                    return (204, null, "orders " + string.Join(", ", orders.Select(pair => pair.key)));
                case "POST /api/menu/categories":
                    point.Categories = Read<List<JsonElement>>(body);
                    return (200, null, $"{point.Categories.Count} categories");
                case "POST /api/menu/items":
                    point.Items = Read<List<JsonElement>>(body);
                    return (200, null, $"{point.Items.Count} items");
                case "GET /api/state":
                    return (200, new { point.LastPing, Status = point.Status(now), Orders = point.Orders.Values, point.Categories, point.Items }, "state");
                default:
                    return (404, null, "unknown call");
            }
        }

        private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidOperationException("empty body");

        private sealed class Point
        {
            public DateTime? LastPing;
            public DateTime? PausedUntil;
            public DateTime? BoostedUntil;
            public float BoostRatio;
            public readonly Dictionary<Guid, JsonElement> Orders = new Dictionary<Guid, JsonElement>();
            public List<JsonElement> Categories = new List<JsonElement>();
            public List<JsonElement> Items = new List<JsonElement>();

            public PointStatus Status(DateTime now) => new PointStatus
                                                       {
                                                           PausedFor = MinutesLeft(PausedUntil, now),
                                                           BoostedFor = MinutesLeft(BoostedUntil, now),
                                                           BoostRatio = MinutesLeft(BoostedUntil, now) > 0 ? BoostRatio : 0
                                                       };

            private static int MinutesLeft(DateTime? until, DateTime now) =>
                until > now ? (int)Math.Ceiling((until.Value - now).TotalMinutes) : 0;
        }

        public sealed class PointStatus
        {
            public int PausedFor { get; set; }
            public int BoostedFor { get; set; }
            public float BoostRatio { get; set; }
        }

        private sealed class PointChange
        {
            public int Minutes { get; set; }
            public float Ratio { get; set; }
        }

        private sealed class OrdersBody
        {
            public List<JsonElement> Orders { get; set; }
        }

        private sealed class OrderKey
        {
            public Guid Id { get; set; }
            public int Number { get; set; }
            public int VersionId { get; set; }
            public override string ToString() => $"#{Number} v{VersionId}";
        }
    }
}
