/*
 * Runs a networked two-handle saw. Each frame the blade's z follows the average z of both handles,
 * and the distance it travels is added to a shared progress value, written only by the owner and
 * only below progressLimit. Each progress change runs ApplySawProgress, which resets the scene on
 * zero, raises sawProgressChanged and emits particles. OnProgressChanged then lowers the blade
 * with progress and releases the logs once the limit is reached.
 */
using TelneMex;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;

public class SawGame : NetworkObject
{
    float lastBladePos;
    NetworkProperty<float> sawProgress;

    [SerializeField]
    float sawPosRange;
    float sawPosTop;
    float sawPosBottom;

    [SerializeField] float bladeLimt = 0.3f;
    [SerializeField] float progressLimit = 50;

    public GameObject sawBlade;

    [SerializeField]
    GameObject leftHandle;

    [SerializeField]
    GameObject rightHandle;

    [SerializeField]
    GameObject logLeft;

    [SerializeField]
    GameObject logRight;

    Vector3 startPosLeftLog;
    Vector3 startPosRightLog;
    Quaternion startRotLeftLog;
    Quaternion startRotRightLog;

    Vector3 bladeStartPos;
    Vector3 startPosSawBlade;

    public Vector3 leftHandleOffset;
    public Vector3 rightHandleOffset;

    [SerializeField]
    ParticleSystem sawParticles;

    [SerializeField]
    AudioSource sawAudio;

    public UnityEvent<float> sawProgressChanged = new UnityEvent<float>();

    float lastProgress;

    protected override void Awake()
    {
        AddProperty("sawProgress", sawProgress = new NetworkProperty<float>(ApplySawProgress, null));

        //Initial pos log
        startPosLeftLog = logLeft.transform.localPosition;
        startRotLeftLog = logLeft.transform.localRotation;

        startPosRightLog = logRight.transform.localPosition;
        startRotRightLog = logRight.transform.localRotation;

        //Initial pos blade
        bladeStartPos = sawBlade.transform.localPosition;

        // Each handle's offset from the blade, read by SawHandle.ResetPos to put a released handle
        // back beside the blade.
        leftHandleOffset = leftHandle.transform.localPosition - sawBlade.transform.localPosition;
        rightHandleOffset = rightHandle.transform.localPosition - sawBlade.transform.localPosition;

        sawPosTop = sawBlade.transform.localPosition.y;
        // The blade sinks from its starting height by sawPosRange as progress goes from 0 to
        // progressLimit.
        sawPosBottom = sawPosTop - sawPosRange;


        sawProgressChanged.AddListener(OnProgressChanged);
        base.Awake();
    }

    private void Update()
    {
        UpdateBladePos();
    }



    public void ResetSawProgress()
    {
        // The zero is written only if ownership is granted; when it reaches ApplySawProgress,
        // ResetSawGame runs.
        if (TakeOwnership())
        {
            sawProgress.Set(0);
        }
    }
    float lastEmit;
    private void ResetSawGame()
    {
        // Zeroing lastBladePos means the next frame adds the blade's distance from z 0; zeroing
        // lastEmit lets particles start again.
        lastBladePos = 0;
        lastEmit = 0;

        logLeft.transform.localPosition = startPosLeftLog;
        logLeft.transform.localRotation = startRotLeftLog;

        logRight.transform.localPosition = startPosRightLog;
        logRight.transform.localRotation = startRotRightLog;

        if (logLeft.GetComponent<Rigidbody>() != null)
            logLeft.GetComponent<Rigidbody>().isKinematic = true;

        if (logRight.GetComponent<Rigidbody>() != null)
            logRight.GetComponent<Rigidbody>().isKinematic = true;

        sawBlade.transform.localPosition = bladeStartPos;

        // A handle moves back only where its DragHandle is owned locally; false means it is not
        // being dragged.
        leftHandle.GetComponent<SawHandle>().ResetPos(false);
        rightHandle.GetComponent<SawHandle>().ResetPos(false);

    }
    private void UpdateUpdateProgress(float progress)
    {
        // Peers that don't own the saw still move the blade locally but take progress only from
        // the network.
        if (!IsOwnedByMe()) return;

        bool L = leftHandle.GetComponent<DragHandle>().IsDragged();
        bool R = rightHandle.GetComponent<DragHandle>().IsDragged();

        sawProgress.Set(progress);
    }
    void ApplySawProgress(float newProgress)
    {

        // Repeated values are skipped, and a zero resets the scene before listeners are told.
        if (lastProgress == newProgress) return;
        if (newProgress == 0f) ResetSawGame();
        sawProgressChanged.Invoke(newProgress);
        // Particles come in steps. With lastEmit at 1.00, progress 1.04 emits nothing, while 1.06
        // emits one and becomes the new mark; a zero never emits.
        if (newProgress != 0f && Mathf.Abs(newProgress - lastEmit) > .05f)
        {
            lastEmit = newProgress;
            sawParticles.Emit(1);
        }
        lastProgress = newProgress;
    }
    private void UpdateBladePos()
    {
        float left = leftHandle.transform.localPosition.z;
        float right = rightHandle.transform.localPosition.z;

        float sawPosNew = (left + right) / 2;
        // For example, handles at z 0.2 and 0.5 average 0.35, which is clamped to the default
        // bladeLimt of 0.3.
        sawPosNew = Mathf.Clamp(sawPosNew, -bladeLimt, bladeLimt);

        var pos = sawBlade.transform.localPosition;
        sawBlade.transform.localPosition = new Vector3(pos.x, pos.y, sawPosNew);

        // Strokes count in both directions: moving from 0.1 to 0.3 or back adds 0.2 to progress.
        float progress = sawProgress.Get() + (Mathf.Abs(lastBladePos - sawPosNew));
        lastBladePos = sawPosNew;
        if (sawProgress.Get() < progressLimit)
            UpdateUpdateProgress(progress);
    }

    void OnProgressChanged(float progress)
    {
        // Lerp clamps t, so with progressLimit 50 a progress of 25 puts the blade halfway down,
        // and anything above 50 stays at the bottom.
        var t = progress / progressLimit;
        var pos = sawBlade.transform.localPosition;
        sawBlade.transform.localPosition = new Vector3(pos.x, Mathf.Lerp(sawPosTop, sawPosBottom, t), pos.z);

        if (progress >= progressLimit)
        {
            // Enable gravity when the game is won
            if (logLeft.GetComponent<Rigidbody>() != null)
                logLeft.GetComponent<Rigidbody>().isKinematic = false;

            if (logRight.GetComponent<Rigidbody>() != null)
                logRight.GetComponent<Rigidbody>().isKinematic = false;
        }
    }
}
