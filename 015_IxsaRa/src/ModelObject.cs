/*
 * Loads a streamed model for a networked object and attaches it as a child once both the network
 * state and the streaming runtime are ready. Awake registers the synced properties and defers
 * loading. LoadModel builds a config from the url, shader and gamma properties and queues the load
 * on AsyncActionQueue. Destroy and Teardown hand the loaded object back to the shared runtime and
 * queue its deletion on the same queue, so loads and deletes run one after another.
 */
using UnityEngine;
using TelneMex;



using IxsaRa.GLoD;
using IxsaRa.Core;

public class ModelObject : NetworkLocalTransformObject
{
    protected static GLoDRuntime Streamer
    {
        get
        {
            // Looked up once and cached in a static field shared by all instances; if none exists,
            // one is created and initialized with the first camera found.
            if (streamer == null)
            {
                streamer = FindFirstObjectByType<GLoDRuntime>();
                if (streamer == null)
                {
                    Debug.LogWarning("No GLoDRuntime found, creating one.");
                    streamer = new GameObject("GLoDRuntime").AddComponent<GLoDRuntime>();

                    var camera = FindFirstObjectByType<Camera>();
                    streamer.enabled = true;
                    streamer.Initialize(camera, false);
                }
                    
            }

            return streamer;
        }
    }

    private static GLoDRuntime streamer;
    
    private NetworkProperty<string> url;
    private NetworkProperty<string> overrideShader;
    private NetworkProperty<bool> skipGammaCorrection;
    private NetworkProperty<bool> serialized;
    private NetworkProperty<Vector3> bboxCenter;
    private NetworkProperty<Vector3> bboxSize;
    private NetworkProperty<uint> memoryFootprint;
    private NetworkProperty<uint> triangleCount;

    protected GLoDObject modelObject;

    protected override void Awake()
    {
        base.Awake();

        // The change callbacks are empty, so values are read only when LoadModel runs; later
        // changes do not reload the model.
        AddProperty("url", url = new NetworkProperty<string>((string _url) =>
        {
        }));

        AddProperty("overrideShader", overrideShader = new NetworkProperty<string>((string _shader) =>
        {
        }, ""));

        AddProperty("skipGammaCorrection", skipGammaCorrection = new NetworkProperty<bool>((bool _skip) =>
        {
        }, false));

        AddProperty("serialized", serialized = new NetworkProperty<bool>((bool _serialized) =>
        {
        }, false));

        AddProperty("bboxCenter", bboxCenter = new NetworkProperty<Vector3>((Vector3 _center) =>
        {
        }, Vector3.zero));

        AddProperty("bboxSize", bboxSize = new NetworkProperty<Vector3>((Vector3 _size) =>
        {
        }, Vector3.zero));

        AddProperty("memoryFootprint", memoryFootprint = new NetworkProperty<uint>((uint _footprint) =>
        {
        }, 0));

        AddProperty("triangleCount", triangleCount = new NetworkProperty<uint>((uint _count) =>
        {
        }, 0));

        WhenReady(LoadModelWhenRuntimeStarted);
    }

    protected override void OnDestroy()
    {
        // OnDestroy and Teardown may both run; DeleteObject nulls the reference first, so the
        // second call finds nothing to delete.
        DeleteObject();
        base.OnDestroy();
    }

    public override void Teardown()
    {
        base.Teardown();
        DeleteObject();
    }

    protected void DeleteObject()
    {
        if (modelObject != null)
        {
            // Moving the model under the runtime keeps it from being destroyed along with this
            // object's hierarchy before the queued delete runs.
            modelObject.transform.SetParent(Streamer.transform);

            // Avoid async/unity deadlock by queueing the delete.
            GLoDObject modelToDelete = modelObject;
            modelObject = null;
            AsyncActionQueue.Instance.Enqueue(async () =>
            {
                await Streamer.Delete(modelToDelete, true);
            });
        }
    }

    // Wait until GLoDRuntimew is initialized, then attempt to load the model 
    protected void LoadModelWhenRuntimeStarted()
    {
        if (GLoDLoaderManager.instance.glodRuntimeInitialized)
        {
            LoadModel();
        }
        else
        {
            // OnRuntimeLoaded removes itself, so this event triggers the load at most once.
            GLoDLoaderManager.instance.glodRuntimeInitializedEvent.AddListener(OnRuntimeLoaded);
        }
    }

    // Called when GLoDRuntime is initialized
    protected void OnRuntimeLoaded()
    {
        GLoDLoaderManager.instance.glodRuntimeInitializedEvent.RemoveListener(OnRuntimeLoaded);
        LoadModel();
    }

    // Actually load this GLoDObject
    protected void LoadModel()
    {
        Debug.Log("Load GLoD ModelObject " + name + ": " + url.Get() + "\n");


        var cfg = new GLoDConfig();
        cfg.url = url.Get();

        cfg.overrideShader = overrideShader.Get();
        // A null shader is replaced with an empty string before it goes into the config.
        if (cfg.overrideShader == null)
        {
            cfg.overrideShader = "";
        }

        cfg.skipGammaCorrection = skipGammaCorrection.Get();
        AsyncActionQueue.Instance.Enqueue(async () =>
        {
            GLoDObject newObject = await Streamer.Load(cfg);
            modelObject = newObject;
            // Unity's equality check reports a destroyed component as null, so if this object was
            // destroyed during the load, the new model is deleted instead of attached. That delete
            // is enqueued while the queue is still processing, so it runs right after this action.
            if (this == null)
            {
                if (modelObject != null)
                {
                    DeleteObject();
                }
                return;
            }

            // Passing false keeps the model's local transform values instead of preserving its
            // world pose.
            modelObject.transform.SetParent(gameObject.transform, false);
            RegisterForCameraRaycast(modelObject.gameObject);

            // Add visualization for advanced visibility handling.
            modelObject.gameObject.AddComponent<GLoDObjectVisualizationManager>();
        });
    }

    protected void RegisterForCameraRaycast(GameObject gameObject)
    {
        // enable raycast for colliders underneath GLoDObject
        CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, true);
    }
}
