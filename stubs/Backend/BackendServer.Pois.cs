// Stand-in for the IxsaRa REST backend's POI routes (POIManager) and the FBGS wire pose (FBGSVisualization):
// a POI keeps its poses (one per role) and its transitions (one per target and role, the camera path kept as a
// scene file), and the scene description carries the FBGS wire where it was last dropped.
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace IxsaRa.Backend
{
	public sealed partial class BackendServer
	{
		private static readonly string[] PoiLists = { "poses", "transitions" };

		/// <summary>POST /scenes/{s}/pois/ (new POI, stored with its lists, listed by GET there), PUT /scenes/{s}/pois/{poi}/ (its fields; its lists stay),
		/// POST /scenes/{s}/pois/{poi}/{role}/ (the role's pose) and POST /scenes/{s}/pois/{from}/to/{to}/{role}/ (a transition).</summary>
		private async Task ChangePoi(HttpContext ctx, string method, string[] seg)
		{
			string pois = "/scenes/" + seg[1] + "/pois/";
			JsonObject body = await ReadJson(ctx);
			if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
			JsonObject result;
			if (seg.Length == 3 && method == "POST")
			{
				foreach (string name in PoiLists)
					if (body[name] is not JsonArray)
						body[name] = new JsonArray();
				result = store.Add(pois, body);
			}
			else if (seg.Length == 4 && method == "PUT")
			{
				JsonObject old = store.Get(pois, seg[3]);
				foreach (string name in PoiLists)
					body[name] = old?[name]?.DeepClone() ?? new JsonArray();
				result = store.Replace(pois, seg[3], body);
			}
			else if (seg.Length == 5 && method == "POST")
			{
				body["role"] = seg[4];
				result = store.PutEntry(pois, seg[3], "poses", p => p["role"]?.ToString() == seg[4], body);
			}
			else if (seg.Length == 7 && seg[4] == "to" && method == "POST")
			{
				// The camera path is kept as a file of the scene (served by GET /scenes/{s}/{cameraPathUrl}).
				string url = "camerapaths/" + seg[3] + "-" + seg[5] + "-" + seg[6] + ".json";
				JsonNode path = body["cameraPath"];
				body.Remove("cameraPath");
				body["role"] = seg[6];
				body["cameraPathUrl"] = url;
				string to = body["toPoiId"]?.ToString();
				result = store.PutEntry(pois, seg[3], "transitions", t => t["toPoiId"]?.ToString() == to && t["role"]?.ToString() == seg[6], body);
				if (result != null)
					store.PutUpload("/scenes/" + seg[1] + "/" + url + "/", Encoding.UTF8.GetBytes(path?.ToJsonString() ?? "{}"));
			}
			else
			{
				await Error(ctx, 405, "Method " + method + " not allowed.");
				return;
			}
			await (result != null ? Json(ctx, 200, result) : Error(ctx, 404, "Not found."));
		}

		/// <summary>POST /scenes/{scene}/update/fbgs/: the dropped wire's pose, kept for the scene description.</summary>
		private async Task SaveFbgsPose(HttpContext ctx, string scene)
		{
			JsonObject body = await ReadJson(ctx);
			if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
			string wires = "/scenes/" + scene + "/fbgs/";
			JsonObject pose = new JsonObject { ["id"] = "wire", ["pos"] = body["pos"]?.DeepClone(), ["rot"] = body["rot"]?.DeepClone() };
			JsonObject result = store.Replace(wires, "wire", pose) ?? store.Add(wires, pose);
			result.Remove("id");
			await Json(ctx, 200, result);
		}

		// The scene's (first) FBGS wire takes the pose it was last dropped at.
		private void PlaceFbgsWire(string scene, JsonObject description)
		{
			JsonObject pose = store.Get("/scenes/" + scene + "/fbgs/", "wire");
			JsonObject wire = (description["visualizationObjectSettings"]?["visualizationObjects"] as JsonArray)?.OfType<JsonObject>()
				.FirstOrDefault(v => v["visualizationType"]?.ToString() == "FBGSWire");
			if (pose == null || wire == null)
				return;
			wire["pos"] = pose["pos"]?.DeepClone();
			wire["rot"] = pose["rot"]?.DeepClone();
		}
	}
}
