using TelneMex;
using UnityEngine;

namespace IxsaRa.ViewingSetupModule
{
	/// <summary>
	/// This class handles networking of a geometry prefab.
	/// All actions on an instance of this class are synced over network
	/// When adding NetworkGeometryPrefab object to scene, it's automaticaly instantiated in other networked peers
	/// </summary>
	public class NetworkGeometryPrefab : NetworkWorldspaceTransformObject
	{
		//Server -> Client properties
		private NetworkProperty<bool> enabledFlag;
		private NetworkProperty<string> prefabPath;
		private NetworkProperty<string> materialPath;
		private NetworkProperty<string> layerMask;
		private NetworkProperty<Color> color;

		/// <summary>
		/// Loaded geometry
		/// </summary>
		private GameObject geometryGO;

		/// <summary>
		/// method that initializes the network properties
		/// Must be called before base.Awake
		/// </summary>
		protected override void Awake()
		{
			// The properties must exist and be registered before base.Awake runs; each callback
			// applies a received value.
			enabledFlag = new NetworkProperty<bool>(ApplyEnableFlag);
			prefabPath = new NetworkProperty<string>(ApplySetPrefabPath);
			materialPath = new NetworkProperty<string>(ApplySetMaterialPath);
			layerMask = new NetworkProperty<string>(ApplyLayerMask);
			color = new NetworkProperty<Color>(ApplySetColor);

			//Add the synvronized properties to the object
			AddProperty("enabledFlag", enabledFlag);
			AddProperty("prefabPath", prefabPath);
			AddProperty("materialPath", materialPath);
			AddProperty("layerMask", layerMask);
			AddProperty("color", color);

			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
		}

		/// <summary>
		/// Server method that toggles visibility of the geometry
		/// Other players are updated automatically
		/// </summary>
		/// <param name="flag">True for enabling visability of the geometry, false for disabling visability of the geometry</param>
		public void SetEnableFlag(bool flag)
        {
			enabledFlag.Set(flag);
        }

		/// <summary>
		/// client callback method. Is called both on clients, and on the server.
		/// </summary>
		/// <param name="flag">New visibility flag</param>
		private void ApplyEnableFlag(bool flag)
        {
			// Deactivates this whole networked object, not only the loaded geometry.
			gameObject.SetActive(flag);
        }

		/// <summary>
		/// Returns the visibility flag of the geometry
		/// </summary>
		public bool GetEnableFlag()
        {
			return enabledFlag.Get();
        }

		/// <summary>
		/// Server method that updates the geometryPrefab instance to use another prefab. 
		/// Other players are updated automatically
		/// </summary>
		/// <param name="value">New prefab path</param>
		public void SetPrefabPath(string value)
        {
			prefabPath.Set(value);
        }

		/// <summary>
		/// Client callback method that loads new prefab and instantiates it into the scene. 
		/// </summary>
		/// <param name="value">Prefab path</param>
		private void ApplySetPrefabPath(string value)
        {
			// A new path replaces any existing instance. A path not found in Resources makes
			// Instantiate fail.
			if(geometryGO != null)
				Destroy(geometryGO);

			geometryGO = Instantiate(Resources.Load(value, typeof(GameObject))) as GameObject;
			// Names the instance after the last path segment. Example: "Models/Chair" gives
			// "Chair".
			var strArray = value.Split(char.Parse("/"));
			geometryGO.name = strArray[strArray.Length - 1];
			geometryGO.transform.SetParent(transform, false);
        }

		/// <summary>
		/// Server method that updates the geometryPrefab instance to use another material. 
		/// Other players are updated automatically
		/// </summary>
		/// <param name="value">New material path</param>
		public void SetMaterialPath(string value)
		{
			materialPath.Set(value);
		}

		/// <summary>
		/// Client callback method that loads new material and applie it to mesh renderers
		/// </summary>
		/// <param name="value">New material path</param>
		private void ApplySetMaterialPath(string value)
		{
			// Material and color arriving before the prefab are not applied, so the prefab path
			// must be set first.
			if(geometryGO != null)
            {
				var material = Resources.Load<Material>(value);
				var meshRenderers = geometryGO.GetComponentsInChildren<MeshRenderer>(true);
				foreach(var r in meshRenderers)
                {
					// Assigning .material gives each renderer its own material instance.
					r.material = material;
                }
            }
		}

		/// <summary>
		/// Server method that updates the geometryPrefab instance to use another layer mask. 
		/// Other players are updated automatically
		/// </summary>
		/// <param name="value">New layer mask</param>
		public void SetLayerMask(string value)
		{
			layerMask.Set(value);
		}

		/// <summary>
		/// Client callback method that applies new layer mask to geometry object
		/// </summary>
		/// <param name="value">Layer mask</param>
		private void ApplyLayerMask(string value)
		{
			void Traverse(GameObject entry)
			{
				// The name is looked up again for every object. An unknown name gives -1.
				entry.layer = LayerMask.NameToLayer(value);
				foreach (var child in entry.transform)
					Traverse(((Transform)child).gameObject);
			}

			if(geometryGO != null)
				Traverse(geometryGO);
		}

		/// <summary>
		/// Server method that updates the world transform of the geometryPrefab object
		/// </summary>
		/// <param name="pos">New world position</param>
		/// <param name="rot">New world rotation</param>
		/// <param name="scale">New local scale</param>
		public void SetTransform(Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
		{
			if (pos != null)
			{
				transform.position = (Vector3)pos;
			}
			if (rot != null)
			{
				transform.rotation = (Quaternion)rot;
			}
			if (scale != null)
			{
				transform.localScale = (Vector3)scale;
			}
		}

		/// <summary>
		/// Server method that updates color of mesh renderers
		/// </summary>
		/// <param name="color"> new color </param>
		public void SetColor(Color color)
		{
			this.color.Set(color);
		}

		public Color GetColor()
		{
			return color.Get();
		}

		private void ApplySetColor(Color color)
		{
			if(geometryGO != null)
            {
				var meshRenderers = geometryGO.GetComponentsInChildren<MeshRenderer>(true);
				foreach (var r in meshRenderers)
				{
					// Only affects shaders that expose a "_Color" property. Accessing .material
					// creates a per-renderer material instance.
					r.material.SetColor("_Color", color);
				}
			}
		}
	}
}
