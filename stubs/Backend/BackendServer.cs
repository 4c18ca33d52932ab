// Stand-in for the IxsaRa REST backend: sign-in from a settings file, rooms (pushed on /ws/rooms/),
// scenes, app releases, user config, uploads, static content, a generic things/objects store, instruction pages,
// POIs with their poses and transitions and the FBGS wire pose, on 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxsaRa.Backend
{
	public sealed partial class BackendServer : IDisposable
	{
		private static readonly string[] ThingVerbs = { "get", "create", "update", "delete" };
		// Non-ASCII text goes out as plain UTF-8 rather than \u escapes.
		private static readonly JsonSerializerOptions Output = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		private readonly JsonObject settings;
		private readonly string contentDir;
		private readonly Store store;
		private readonly ConcurrentDictionary<string, JsonObject> tokens = new ConcurrentDictionary<string, JsonObject>();
		private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> sockets = new ConcurrentDictionary<WebSocket, SemaphoreSlim>();
		private WebApplication app;

		public string BaseUrl { get; private set; }

		private BackendServer(string settingsPath, string dataPath)
		{
			var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
			settings = JsonNode.Parse(File.ReadAllText(settingsPath), null, options).AsObject();
			string dir = settings["contentDir"]?.ToString();
			if (!string.IsNullOrEmpty(dir))
				contentDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath)), dir));
			else if (dataPath != null)
				contentDir = Path.GetFullPath(Path.Combine(dataPath, "content"));
			store = new Store(dataPath);
		}

		/// <summary>Starts the backend on 127.0.0.1:port (0 = a free port) and returns once it listens.</summary>
		public static BackendServer Start(int port, string settingsPath, string dataPath = null)
		{
			var server = new BackendServer(settingsPath, dataPath);
			var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
			builder.Logging.ClearProviders();
			builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(2));
			builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
			server.app = builder.Build();
			server.app.UseWebSockets();
			server.app.Run(server.Handle);
			// Run off the caller's SynchronizationContext (a host's main-thread context would never pump it here).
			Task.Run(() => server.app.StartAsync()).GetAwaiter().GetResult();
			string address = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
			server.BaseUrl = address.Replace("localhost", "127.0.0.1").TrimEnd('/');
			return server;
		}

		public void Dispose()
		{
			if (app == null)
				return;
			foreach (WebSocket socket in sockets.Keys)
			{
				try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "server stopping", new CancellationTokenSource(1000).Token).Wait(1000); }
				catch (Exception) { }
			}
			Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();
			((IDisposable)app).Dispose();
			app = null;
		}

		private async Task Handle(HttpContext ctx)
		{
			string method = ctx.Request.Method;
			string rawPath = ctx.Request.Path.Value ?? "/";
			string[] seg = rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != "." && s != "..").ToArray();
			string path = "/" + string.Concat(seg.Select(s => s + "/"));

			if (method == "POST" && path == "/auth/login/")
			{
				await Login(ctx);
				return;
			}
			if (path == "/ws/rooms/")
			{
				await RoomSocket(ctx);
				return;
			}
			// Content files (/content/...) are public, like a CDN: GLB data is fetched without auth
			// (GLoDLoaderManager sends no data auth string); byte ranges are served for packed files.
			// A missing content file is 404, with or without a token.
			if (method == "GET" && seg.Length > 1 && seg[0] == "content")
			{
				if (ContentFile(seg) is string publicFile)
					await Results.File(publicFile, "application/octet-stream", enableRangeProcessing: true).ExecuteAsync(ctx);
				else
					await Error(ctx, 404, "Not found.");
				return;
			}
			JsonObject user = UserOf(ctx.Request.Headers.Authorization.ToString(), "Token ");
			if (user == null)
			{
				await Error(ctx, 401, "Invalid token.");
				return;
			}
			if (seg.Length == 0)
			{
				await Error(ctx, 404, "Not found.");
				return;
			}

			if (path == "/auth/user/" && method == "GET")
				await Json(ctx, 200, PublicUser(user));
			else if (path == "/auth/logout/" && method == "POST")
			{
				tokens.TryRemove(ctx.Request.Headers.Authorization.ToString().Substring("Token ".Length).Trim(), out _);
				await Json(ctx, 200, new JsonObject());
			}
			else if (seg[0] == "rooms" && seg.Length <= 3)
				await Rooms(ctx, method, seg);
			else if (path == "/scenes/" && method == "GET")
				await Json(ctx, 200, new JsonObject { ["list"] = SceneList(ctx.Request.Query["version"], ctx.Request.Query["group"]) });
			else if (path == "/scenes/nxsids/" && method == "GET")
				await Json(ctx, 200, new JsonObject { ["list"] = settings["nxsIds"]?.DeepClone() ?? new JsonArray() });
			else if (seg[0] == "scenes" && seg.Length == 2 && method == "GET")
				await SceneDescription(ctx, seg[1]);
			else if (seg[0] == "scenes" && seg.Length == 3 && seg[2] == "pois" && method == "GET")
				// the points of interest of a scene (POIManager reads them as { "pois": [...] })
				await Json(ctx, 200, new JsonObject { ["pois"] = store.List(path) });
			else if (seg[0] == "scenes" && seg.Length == 3 && seg[2] == "user_start_pose" && method == "DELETE")
				await Json(ctx, 200, new JsonObject());
			else if (seg[0] == "app_release" && seg.Length == 3 && method == "GET")
				await AppRelease(ctx, seg[1], seg[2]);
			else if (path == "/user/config/" && method == "GET")
				await Json(ctx, 200, settings["userConfig"]?.DeepClone() ?? new JsonObject());
			else if (method == "POST" && !IsJson(ctx.Request.ContentType))
			{
				store.PutUpload(path, await ReadBody(ctx));
				await Json(ctx, 200, new JsonObject { ["path"] = rawPath });
			}
			else if (method == "GET" && store.GetUpload(path) is byte[] data)
			{
				ctx.Response.ContentType = "application/octet-stream";
				await ctx.Response.Body.WriteAsync(data);
			}
			else if (method == "GET" && ContentFile(seg) is string file)
				await Results.File(file, "application/octet-stream", enableRangeProcessing: true).ExecuteAsync(ctx);
			else if (seg[0] == "scenes" && seg.Length == 5 && seg[2] == "obj" && seg[3] == "create" && method == "POST")
				await CreateSceneObject(ctx, seg);
			else if (seg[0] == "scenes" && seg.Length >= 3 && seg[2] == "pois" && (method == "POST" || method == "PUT"))
				await ChangePoi(ctx, method, seg);
			else if (seg[0] == "scenes" && seg.Length == 4 && seg[2] == "update" && seg[3] == "fbgs" && method == "POST")
				await SaveFbgsPose(ctx, seg[1]);
			else if (seg.Length >= 6 && seg.Length <= 7 && seg[0] == "api" && seg[1] == "scenes" && seg[3] == "instruction" && seg[5] == "page")
				await InstructionPage(ctx, method, seg);
			else
				await Things(ctx, method, seg);
		}

		// ---- instruction pages: /api/scenes/{id}/instruction/{iid}/page/[{pid}/] ----

		private async Task InstructionPage(HttpContext ctx, string method, string[] seg)
		{
			string instructions = "/" + string.Concat(seg.Take(4).Select(s => s + "/"));
			string pageId = seg.Length == 7 ? seg[6] : null;
			if ((method == "POST") != (pageId == null) || (method != "POST" && method != "PUT" && method != "DELETE"))
			{
				await Error(ctx, 405, "Method " + method + " not allowed.");
				return;
			}
			JsonObject page = null;
			if (method != "DELETE" && (page = await ReadJson(ctx)) == null)
			{
				await Error(ctx, 400, "JSON parse error.");
				return;
			}
			JsonObject result = store.ChangePage(instructions, seg[4], pageId, page);
			await (result != null ? Json(ctx, 200, result) : Error(ctx, 404, "Not found."));
		}

		// ---- sign-in ----

		private async Task Login(HttpContext ctx)
		{
			JsonObject body = await ReadJson(ctx);
			string email = body?["email"]?.ToString();
			string password = body?["password"]?.ToString();
			JsonObject user = settings["users"]?.AsArray().OfType<JsonObject>()
				.FirstOrDefault(u => email != null && u["email"]?.ToString() == email && u["password"]?.ToString() == password);
			if (user == null)
			{
				await Error(ctx, 400, "Unable to log in with provided credentials.");
				return;
			}
			string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
			tokens[token] = user;
			await Json(ctx, 200, new JsonObject { ["token"] = token, ["user"] = PublicUser(user) });
		}

		private JsonObject UserOf(string value, string prefix)
		{
			if (value == null || !value.StartsWith(prefix, StringComparison.Ordinal))
				return null;
			return tokens.TryGetValue(value.Substring(prefix.Length).Trim(), out JsonObject user) ? user : null;
		}

		private static JsonObject PublicUser(JsonObject user)
		{
			return new JsonObject
			{
				["username"] = user["username"]?.DeepClone(),
				["envName"] = user["envName"]?.DeepClone(),
				["envColor"] = user["envColor"]?.DeepClone(),
				["groups"] = user["groups"]?.DeepClone() ?? new JsonArray(),
				["autostartRoom"] = user["autostartRoom"]?.DeepClone()
			};
		}

		// ---- rooms ----

		private async Task Rooms(HttpContext ctx, string method, string[] seg)
		{
			if (seg.Length == 1 && method == "GET")
			{
				await Json(ctx, 200, new JsonObject { ["list"] = new JsonArray(store.Rooms().ToArray()) });
			}
			else if (seg.Length == 2 && seg[1] == "create" && method == "POST")
			{
				JsonObject body = await ReadJson(ctx);
				if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
				JsonObject room = store.AddRoom(body, settings["roomServerUrl"]?.ToString());
				await Push("roomAdded", room);
				await Json(ctx, 200, room);
			}
			else if (seg.Length == 2 && method == "GET")
			{
				JsonObject room = store.Room(seg[1]);
				await (room != null ? Json(ctx, 200, room) : Error(ctx, 404, "Not found."));
			}
			else if (seg.Length == 2 && method == "DELETE")
			{
				JsonObject room = store.RemoveRoom(seg[1]);
				if (room == null) { await Error(ctx, 404, "Not found."); return; }
				await Push("roomRemoved", room);
				await Json(ctx, 200, new JsonObject());
			}
			else if (seg.Length == 3 && seg[2] == "update" && method == "PUT")
			{
				JsonObject body = await ReadJson(ctx);
				if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
				JsonObject room = store.UpdateRoom(seg[1], body);
				if (room == null) { await Error(ctx, 404, "Not found."); return; }
				await Push("roomChanged", room);
				await Json(ctx, 200, room);
			}
			else
				await Error(ctx, seg.Length <= 3 ? 405 : 404, seg.Length <= 3 ? "Method " + method + " not allowed." : "Not found.");
		}

		private async Task RoomSocket(HttpContext ctx)
		{
			if (UserOf(ctx.Request.Query["token"].ToString(), "") == null)
			{
				await Error(ctx, 401, "Invalid token.");
				return;
			}
			if (!ctx.WebSockets.IsWebSocketRequest)
			{
				await Error(ctx, 400, "WebSocket expected.");
				return;
			}
			WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
			var sendLock = new SemaphoreSlim(1, 1);
			await sendLock.WaitAsync();
			try
			{
				// Registered before the snapshot is taken, so no change falls between them; pushes for
				// later changes wait for the lock and arrive after the snapshot.
				sockets[socket] = sendLock;
				foreach (JsonObject room in store.Rooms())
					await SendText(socket, Message("roomAdded", room));
			}
			finally { sendLock.Release(); }

			var buffer = new byte[4096];
			try
			{
				while (socket.State == WebSocketState.Open)
				{
					WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						if (socket.State == WebSocketState.CloseReceived)
							await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
						break;
					}
				}
			}
			catch (Exception) { }
			finally { sockets.TryRemove(socket, out _); }
		}

		private async Task Push(string type, JsonObject room)
		{
			string text = Message(type, room);
			foreach (var pair in sockets.ToArray())
			{
				await pair.Value.WaitAsync();
				try { await SendText(pair.Key, text); }
				catch (Exception) { }
				finally { pair.Value.Release(); }
			}
		}

		private static string Message(string type, JsonObject room)
		{
			return new JsonObject { ["type"] = type, ["room"] = room.DeepClone() }.ToJsonString(Output);
		}

		private static Task SendText(WebSocket socket, string text)
		{
			if (socket.State != WebSocketState.Open)
				return Task.CompletedTask;
			return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
		}

		// ---- scenes, releases, content ----

		private JsonArray SceneList(string versionText, string group)
		{
			int.TryParse(versionText, out int version);
			var list = new JsonArray();
			foreach (JsonObject scene in settings["scenes"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
			{
				int min = scene["minVersion"]?.GetValue<int>() ?? 0;
				int max = scene["maxVersion"]?.GetValue<int>() ?? 0;
				if (version != 0 && ((min != 0 && version < min) || (max != 0 && version > max)))
					continue;
				if (!string.IsNullOrEmpty(group) && scene["group"]?.ToString() != group)
					continue;
				list.Add(new JsonObject
				{
					["name"] = scene["name"]?.DeepClone(),
					["id"] = scene["id"]?.DeepClone(),
					["previewImagePath"] = scene["previewImagePath"]?.DeepClone()
				});
			}
			return list;
		}

		private async Task SceneDescription(HttpContext ctx, string id)
		{
			JsonObject scene = settings["scenes"]?.AsArray().OfType<JsonObject>().FirstOrDefault(s => s["id"]?.ToString() == id);
			if (scene == null)
			{
				await Error(ctx, 404, "Not found.");
				return;
			}
			JsonObject description = scene["description"]?.DeepClone() as JsonObject ?? new JsonObject();
			if (!description.ContainsKey("id"))
				description["id"] = id;
			PlaceFbgsWire(id, description);
			await Json(ctx, 200, description);
		}

		private async Task AppRelease(HttpContext ctx, string appName, string platform)
		{
			JsonObject release = settings["appReleases"]?.AsArray().OfType<JsonObject>()
				.FirstOrDefault(r => r["app"]?.ToString() == appName && r["platform"]?.ToString() == platform);
			if (release == null)
				await Error(ctx, 404, "Not found.");
			else
				await Json(ctx, 200, new JsonObject { ["url"] = release["url"]?.DeepClone(), ["version"] = release["version"]?.ToString() });
		}

		// GET /scenes/{id}/... and /content/... are served from <contentDir>/scenes/{id}/... and
		// <contentDir>/content/...
		private string ContentFile(string[] seg)
		{
			if (contentDir == null || seg.Length < 2 || (seg[0] != "scenes" && seg[0] != "content"))
				return null;
			string file = Path.GetFullPath(Path.Combine(contentDir, Path.Combine(seg)));
			return file.StartsWith(contentDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file) ? file : null;
		}

		// ---- generic things/objects ----

		private async Task Things(HttpContext ctx, string method, string[] seg)
		{
			// Thing layout: base/get/{id}/, base/create/[{parent}/], base/update/{id}/, base/delete/{id}/.
			int verb = Array.FindLastIndex(seg, s => ThingVerbs.Contains(s));
			bool thing = verb > 0 && (verb == seg.Length - 2 || (seg[verb] == "create" && verb == seg.Length - 1));
			string basePath, id;
			if (thing)
			{
				basePath = "/" + string.Concat(seg.Take(verb).Select(s => s + "/"));
				id = seg[verb] == "create" ? null : seg[seg.Length - 1];
				string expected = seg[verb] switch { "get" => "GET", "create" => "POST", "update" => "PUT", _ => "DELETE" };
				if (method != expected)
				{
					await Error(ctx, 405, "Method " + method + " not allowed.");
					return;
				}
			}
			else
			{
				basePath = "/" + string.Concat(seg.Take(seg.Length - 1).Select(s => s + "/"));
				id = seg.Length > 0 ? seg[seg.Length - 1] : "";
			}
			string ownPath = "/" + string.Concat(seg.Select(s => s + "/"));

			if (method == "GET")
			{
				JsonObject item = store.Get(basePath, id);
				if (item != null)
					await Json(ctx, 200, item);
				else if (thing || Guid.TryParse(id, out _) || long.TryParse(id, out _))
					await Error(ctx, 404, "Not found.");
				else
					await Json(ctx, 200, store.List(ownPath));
			}
			else if (method == "POST")
			{
				JsonObject body = await ReadJson(ctx);
				if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
				await Json(ctx, 200, store.Add(thing ? basePath : ownPath, Instruction(ownPath, body)));
			}
			else if (method == "PUT")
			{
				JsonObject body = await ReadJson(ctx);
				if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
				JsonObject item = store.Replace(basePath, id, Instruction(basePath, body));
				await (item != null ? Json(ctx, 200, item) : Error(ctx, 404, "Not found."));
			}
			else if (method == "DELETE")
				await (store.Remove(basePath, id) ? Json(ctx, 200, new JsonObject()) : Error(ctx, 404, "Not found."));
			else
				await Error(ctx, 405, "Method " + method + " not allowed.");
		}

		// An instruction's new pages (id 0) are numbered when it is stored.
		private static JsonObject Instruction(string basePath, JsonObject body)
		{
			return basePath.StartsWith("/api/scenes/", StringComparison.Ordinal) && basePath.EndsWith("/instruction/", StringComparison.Ordinal) ? Store.NumberPages(body) : body;
		}

		// ---- helpers ----

		private static bool IsJson(string contentType)
		{
			return contentType != null && contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase);
		}

		private static async Task<byte[]> ReadBody(HttpContext ctx)
		{
			using var ms = new MemoryStream();
			await ctx.Request.Body.CopyToAsync(ms);
			return ms.ToArray();
		}

		private static async Task<JsonObject> ReadJson(HttpContext ctx)
		{
			try { return JsonNode.Parse(await ReadBody(ctx)) as JsonObject; }
			catch (JsonException) { return null; }
		}

		private static Task Json(HttpContext ctx, int status, JsonNode body)
		{
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json";
			return ctx.Response.WriteAsync(body.ToJsonString(Output));
		}

		private static Task Error(HttpContext ctx, int status, string detail)
		{
			return Json(ctx, status, new JsonObject { ["detail"] = detail });
		}
	}
}
