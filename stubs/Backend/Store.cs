// Stand-in for the IxsaRa REST backend: the data it keeps (rooms, generic things/objects, uploads),
// in memory and, when a data folder is given, in store.json and uploads/ there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxsaRa.Backend
{
	public sealed class Store
	{
		private readonly object gate = new object();
		private readonly string dataPath;
		private readonly List<JsonObject> rooms = new List<JsonObject>();
		// Collections keyed by their normalized base path, e.g. "/api/scenes/s1/labelAnnotation/".
		private readonly Dictionary<string, List<JsonObject>> collections = new Dictionary<string, List<JsonObject>>();
		private readonly Dictionary<string, byte[]> uploads = new Dictionary<string, byte[]>();

		public Store(string dataPath)
		{
			this.dataPath = dataPath;
			if (dataPath == null)
				return;
			Directory.CreateDirectory(dataPath);
			string file = Path.Combine(dataPath, "store.json");
			if (!File.Exists(file))
				return;
			JsonObject root = JsonNode.Parse(File.ReadAllText(file)).AsObject();
			foreach (JsonNode room in root["rooms"]?.AsArray() ?? new JsonArray())
				rooms.Add(room.DeepClone().AsObject());
			foreach (var pair in root["collections"]?.AsObject() ?? new JsonObject())
				collections[pair.Key] = pair.Value.AsArray().Select(n => n.DeepClone().AsObject()).ToList();
		}

		// ---- rooms ----

		public List<JsonObject> Rooms()
		{
			lock (gate) return rooms.Select(r => r.DeepClone().AsObject()).ToList();
		}

		public JsonObject Room(string name)
		{
			lock (gate) return (JsonObject)FindRoom(name)?.DeepClone();
		}

		public JsonObject AddRoom(JsonObject room, string roomServerUrl)
		{
			lock (gate)
			{
				string slug = Slug(room["title"]?.ToString());
				string name = slug;
				for (int i = 2; FindRoom(name) != null; i++)
					name = slug + "-" + i;
				room["id"] = Guid.NewGuid().ToString();
				room["name"] = name;
				room["open"] = true;
				if (string.IsNullOrEmpty(room["url"]?.ToString()) && !string.IsNullOrEmpty(roomServerUrl))
					room["url"] = roomServerUrl.TrimEnd('/') + "/" + name;
				rooms.Add(room);
				Save();
				return (JsonObject)room.DeepClone();
			}
		}

		public JsonObject UpdateRoom(string name, JsonObject changes)
		{
			lock (gate)
			{
				JsonObject room = FindRoom(name);
				if (room == null)
					return null;
				room["title"] = changes["title"]?.DeepClone();
				room["description"] = changes["description"]?.DeepClone();
				Save();
				return (JsonObject)room.DeepClone();
			}
		}

		public JsonObject RemoveRoom(string name)
		{
			lock (gate)
			{
				JsonObject room = FindRoom(name);
				if (room == null)
					return null;
				rooms.Remove(room);
				Save();
				return room;
			}
		}

		private JsonObject FindRoom(string name)
		{
			return rooms.FirstOrDefault(r => r["name"]?.ToString() == name);
		}

		private static string Slug(string title)
		{
			var sb = new StringBuilder();
			foreach (char c in (title ?? "").ToLowerInvariant())
			{
				if (char.IsAsciiLetterOrDigit(c))
					sb.Append(c);
				else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
					sb.Append('-');
			}
			string slug = sb.ToString().Trim('-');
			return slug.Length == 0 ? "room" : slug;
		}

		// ---- generic collections ----

		public JsonArray List(string basePath)
		{
			lock (gate)
			{
				var result = new JsonArray();
				if (collections.TryGetValue(basePath, out var items))
					foreach (JsonObject item in items)
						result.Add(item.DeepClone());
				return result;
			}
		}

		public JsonObject Get(string basePath, string id)
		{
			lock (gate) return (JsonObject)Find(basePath, id)?.DeepClone();
		}

		public JsonObject Add(string basePath, JsonObject item)
		{
			lock (gate)
			{
				if (!collections.TryGetValue(basePath, out var items))
					collections[basePath] = items = new List<JsonObject>();
				string key = IdKey(item);
				JsonNode id = item[key];
				// A client-sent id that is already taken in the collection is replaced like an empty one.
				bool taken = Find(basePath, id?.ToString()) != null;
				if (id is JsonValue v && v.GetValueKind() == JsonValueKind.Number)
				{
					// Numeric ids (e.g. POI.id) stay numeric: 0 means "new", so the next free number is given.
					if (v.GetValue<double>() == 0 || taken)
						item[key] = items.Select(i => i[key] is JsonValue n && n.GetValueKind() == JsonValueKind.Number ? n.GetValue<long>() : 0).DefaultIfEmpty(0).Max() + 1;
				}
				else if (string.IsNullOrEmpty(id?.ToString()) || taken)
					item[key] = Guid.NewGuid().ToString();
				items.Add(item);
				Save();
				return (JsonObject)item.DeepClone();
			}
		}

		public JsonObject Replace(string basePath, string id, JsonObject item)
		{
			lock (gate)
			{
				JsonObject old = Find(basePath, id);
				if (old == null)
					return null;
				string key = IdKey(old);
				item[key] = old[key]?.DeepClone();
				var items = collections[basePath];
				items[items.IndexOf(old)] = item;
				Save();
				return (JsonObject)item.DeepClone();
			}
		}

		public bool Remove(string basePath, string id)
		{
			lock (gate)
			{
				JsonObject old = Find(basePath, id);
				if (old == null)
					return false;
				collections[basePath].Remove(old);
				Save();
				return true;
			}
		}

		private JsonObject Find(string basePath, string id)
		{
			if (!collections.TryGetValue(basePath, out var items))
				return null;
			return items.FirstOrDefault(i => i[IdKey(i)]?.ToString() == id);
		}

		private static string IdKey(JsonObject item)
		{
			return item.ContainsKey("uid") ? "uid" : "id";
		}

		// ---- entries kept in a list of their item (a POI's poses and transitions, an instruction's pages) ----

		// Puts the entry into the item's list, replacing the entry that is the same (it keeps that entry's id), else
		// adding it with the next free id; null when the item is not there.
		public JsonObject PutEntry(string basePath, string id, string list, Func<JsonObject, bool> same, JsonObject entry)
		{
			lock (gate)
			{
				JsonObject item = Find(basePath, id);
				if (item == null)
					return null;
				if (item[list] is not JsonArray entries)
					item[list] = entries = new JsonArray();
				JsonObject old = entries.OfType<JsonObject>().FirstOrDefault(same);
				entry["id"] = old != null ? PageId(old) : entries.OfType<JsonObject>().Select(PageId).DefaultIfEmpty(0).Max() + 1;
				if (old != null)
					entries[entries.IndexOf(old)] = entry;
				else
					entries.Add(entry);
				Save();
				return (JsonObject)entry.DeepClone();
			}
		}

		// ---- instruction pages: kept in the "pages" array of their instruction, numbered per instruction ----

		// Pages sent with id 0 (new) get the next free number; the instruction is then added or replaced as usual.
		public static JsonObject NumberPages(JsonObject instruction)
		{
			if (instruction["pages"] is not JsonArray pages)
				return instruction;
			long next = pages.OfType<JsonObject>().Select(PageId).DefaultIfEmpty(0).Max() + 1;
			foreach (JsonObject page in pages.OfType<JsonObject>())
				if (PageId(page) == 0)
					page["id"] = next++;
			return instruction;
		}

		// Adds (pageId null), replaces or removes (page null) one page; null when the instruction or page is not there.
		public JsonObject ChangePage(string basePath, string instructionId, string pageId, JsonObject page)
		{
			lock (gate)
			{
				JsonObject instruction = Find(basePath, instructionId);
				if (instruction == null)
					return null;
				if (instruction["pages"] is not JsonArray pages)
					instruction["pages"] = pages = new JsonArray();
				JsonObject old = pageId == null ? null : pages.OfType<JsonObject>().FirstOrDefault(p => PageId(p).ToString() == pageId);
				if (pageId != null && old == null)
					return null;
				if (page != null)
					return PutEntry(basePath, instructionId, "pages", p => p == old, page); // in the old page's place, or added
				pages.Remove(old);
				Save();
				return new JsonObject();
			}
		}

		private static long PageId(JsonObject page)
		{
			return page["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<long>() : 0;
		}

		// ---- uploads ----

		public void PutUpload(string path, byte[] data)
		{
			lock (gate)
			{
				uploads[path] = data;
				if (dataPath != null)
				{
					string file = UploadFile(path);
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					File.WriteAllBytes(file, data);
				}
			}
		}

		public byte[] GetUpload(string path)
		{
			lock (gate)
			{
				if (uploads.TryGetValue(path, out byte[] data))
					return data;
				string file = dataPath != null ? UploadFile(path) : null;
				return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
			}
		}

		// An upload to "/a/b/" is kept as <data>/uploads/a/b/.upload; ".." segments never reach here
		// because the path is normalized by the caller.
		private string UploadFile(string path)
		{
			return Path.Combine(dataPath, "uploads", path.Trim('/').Replace('/', Path.DirectorySeparatorChar), ".upload");
		}

		private void Save()
		{
			if (dataPath == null)
				return;
			var colls = new JsonObject();
			foreach (var pair in collections)
				colls[pair.Key] = new JsonArray(pair.Value.Select(i => i.DeepClone()).ToArray());
			var root = new JsonObject
			{
				["rooms"] = new JsonArray(rooms.Select(r => r.DeepClone()).ToArray()),
				["collections"] = colls
			};
			File.WriteAllText(Path.Combine(dataPath, "store.json"), root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}
	}
}
