// Stand-in for the IxsaRa REST backend's scene-object create route (SceneObjectManager): the object keeps
// the uid it is sent with and gets a database id; update, delete and the list go through the things store.
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace IxsaRa.Backend
{
	public sealed partial class BackendServer
	{
		/// <summary>POST /scenes/{scene}/obj/create/{parent}/: stored under /scenes/{scene}/obj/ (listed by GET there).</summary>
		private async Task CreateSceneObject(HttpContext ctx, string[] seg)
		{
			JsonObject body = await ReadJson(ctx);
			if (body == null) { await Error(ctx, 400, "JSON parse error."); return; }
			if (string.IsNullOrEmpty(body["id"]?.ToString()))
				body["id"] = Guid.NewGuid().ToString();
			body["parent"] = seg[4];
			await Json(ctx, 200, store.Add("/scenes/" + seg[1] + "/obj/", body));
		}
	}
}
