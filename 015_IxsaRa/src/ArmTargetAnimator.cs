/*
 * Plays a recorded pose path back on a target object, with the playback index and the on/off flag
 * held as network properties. Once the network object is ready, and again on each lock change, the
 * lock holder does several things. It starts the index at indexOffset if it is still unset, resets
 * animate to startAnimated, and either locks the target's drag handle or takes ownership of it.
 * While animating, the owning client interpolates the target between the current sample and the
 * next, using the recorded timestamps. It advances the index as time passes, and each applied
 * index raises indexChangedEvent for path visualizers.
 */
using TelneMex;
using System;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;


public class ArmTargetAnimator : NetworkObject
{
    /// <summary>
    /// Parallel arrays indexed by sample. The loader passes equal-length arrays, and
    /// positions.Length is the wrap-around modulus.
    /// </summary>
    private Vector3[] positions = null;
    private Quaternion[] rotations = null;
    private DateTime[] times = null;

    [SerializeField]
    private bool startAnimated = false;

    [SerializeField]
    private float speed = 1;
    
    [SerializeField]
    private GameObject target;
    /// <summary>
    /// Scaled seconds elapsed since the current index's sample. It goes back to 0 whenever the
    /// index advances.
    /// </summary>
    private float timer = 0;

    public UnityEvent<int> indexChangedEvent = new UnityEvent<int>();

    private NetworkProperty<int> index;
    private NetworkProperty<bool> animate;

    [SerializeField]
    private int indexOffset;


    //------------------------------------------------------------------------------------------

    // Network object:
    protected override void Awake()
    {
        // -1 marks an index that was never set; OnLockChanged replaces it with indexOffset.
        AddProperty("animationIndex", index = new NetworkProperty<int>(ApplyIndex, -1));
        AddProperty("animate", animate = new NetworkProperty<bool>(ApplyAnimate));
        base.Awake();
    }

    protected override void Start()
    {
        // Covers both the case where readiness already happened before Start and the case where it
        // comes later.
        if (isReady)
        {
            OnReady();
        }
        else
        {
            ready.AddListener(OnReady);
        }

        base.Start();
    }


    //------------------------------------------------------------------------------------------

    // Network Property changes:
    private void OnReady()
    {
        lockChange.AddListener(OnLockChanged);
        OnLockChanged();
    }


    private void OnLockChanged()
    {
        Lock((locked) =>
        {
            if (!locked)
            {
                return;
            }
            // Only the first initialisation uses indexOffset; later lock changes keep the current
            // index.
            if (index.Get() == -1)
            {
                index.Set(indexOffset);
            }
            animate.Set(startAnimated);
            if (animate.Get())
            {
                // An animated target stays locked; a static one becomes owned by this client,
                // presumably so it can be dragged.
                target.GetComponent<DragHandle>().Lock(null);
            }
            else
            {
                target.GetComponent<DragHandle>().TakeOwnership();
            }
        });
    }


    private void Update()
    {
        // Only the owning client drives the path.
        if (animate.Get() && IsOwnedByMe())
        {
            // animate the target
            UpdateTarget();
        }
    }

    private void UpdateTarget()
    {
        if (positions == null || rotations == null || times == null)
        {
            return;
        }

        int idx0 = index.Get();
        int idx1 = (index.Get() + 1) % positions.Length;
        int idx2 = (index.Get() + 2) % positions.Length;
        int idx3 = (index.Get() + 3) % positions.Length;
        int idx4 = (index.Get() + 4) % positions.Length;

        // For an index inside the array this only happens with a single sample, where there is
        // nothing to interpolate and t1 would be zero.
        if (idx0 == idx1)
        {
            return;
        }

        // Seconds from the current sample to each of the next four.
        float t1 = (float) (times[idx1] - times[idx0]).TotalSeconds;
        float t2 = (float) (times[idx2] - times[idx0]).TotalSeconds;
        float t3 = (float) (times[idx3] - times[idx0]).TotalSeconds;
        float t4 = (float) (times[idx4] - times[idx0]).TotalSeconds;
        // Fraction of the way to the next sample. If the samples are 0.5 s apart and timer is 0.2,
        // the fraction is 0.4. Unity's Lerp clamps it to the range 0 to 1.
        float currentPercentage = timer / t1;

        
        Vector3 target_pos = Vector3.Lerp(positions[idx0], positions[idx1], currentPercentage);
        Quaternion target_rot = Quaternion.Lerp(rotations[idx0], rotations[idx1], currentPercentage);

        // With speed 2, the recorded timing plays back twice as fast.
        timer += Time.deltaTime * speed;
        // Thresholds are checked from the farthest first, so a long frame can skip up to four
        // samples. With 0.1 s gaps and timer reaching 0.25, t2=0.2 is passed but t3=0.3 is not, so
        // the index advances by 2. The timer then resets, which discards the 0.05 s remainder.
        if (timer >= t4)
        {
            index.Set((index.Get() + 4) % positions.Length);
            timer = 0;
        }
        else if (timer >= t3)
        {
            index.Set((index.Get() + 3) % positions.Length);
            timer = 0;
        }
        else if (timer >= t2)
        {
            index.Set((index.Get() + 2) % positions.Length);
            timer = 0;
        }
        else if (timer >= t1)
        {
            index.Set((index.Get() + 1) % positions.Length);
            timer = 0;
        }

        target.GetComponent<DragHandle>().Lock(null);
        // The pose computed before the index advanced is still applied this frame. The position is
        // converted from this object's local space to world space, and the rotation is composed
        // with this object's local rotation.
        target.transform.position = transform.TransformPoint(target_pos);
        target.transform.localRotation = transform.localRotation * target_rot;
    }


    //------------------------------------------------------------------------------------------

    public void SetPositions(Vector3[] pos)
    {
        positions = pos;
    }
    public void SetRotations(Quaternion[] rot)
    {
        rotations = rot;
    }
    public void SetTimes(DateTime[] t)
    {
        times = t;
    }

    
    //------------------------------------------------------------------------------------------

    private void ApplyIndex(int i)
    {
        indexChangedEvent.Invoke(i);
    }

    /// <summary>
    /// While animating, the target's renderers and colliders are all turned off; they are turned
    /// back on when animation stops.
    /// </summary>
    private void ApplyAnimate(bool a)
    {
        //toggle rendering
        foreach (Renderer r in target.gameObject.GetComponentsInChildren<Renderer>())
        {
            r.enabled = !a;
        }
        // disable collisions
        foreach (Collider c in target.gameObject.GetComponentsInChildren<Collider>())
        {
            c.enabled = !a;
        }
    }
    

    //------------------------------------------------------------------------------------------

    private void CreateRandomPath()
    {
        // A random walk from the target's current local pose: steps of ±0.1 in x and z, ±0.01 in
        // y, and ±5 degrees per Euler axis. The arrays must already be allocated.
        positions[0] = target.transform.localPosition;
        rotations[0] = target.transform.localRotation;

        for (int i = 1; i < positions.Length; i++)
        {
            positions[i] = positions[i-1] + new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), UnityEngine.Random.Range(-0.01f, 0.01f), UnityEngine.Random.Range(-0.1f, 0.1f));
            rotations[i] = Quaternion.Euler(rotations[i - 1].eulerAngles + new Vector3(UnityEngine.Random.Range(-5.0f, 5.0f), UnityEngine.Random.Range(-5.0f, 5.0f), UnityEngine.Random.Range(-5.0f, 5.0f)));
        }
    }
}
