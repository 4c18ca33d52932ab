/*
 * Moves a machine toward networked target positions and rotations each frame. Movement happens
 * only on the client that owns this object. Targets come from activated PositionListView entries
 * or the public setters, which require ownership and set the target together with an animate flag.
 * Update checks the flags and advances through MachineMovement by velocity × factor × deltaTime,
 * and on arrival it snaps to the target, clears the flag and raises an event. Continuous rotation
 * takes precedence over rotating to a target.
 */
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using IxsaRa.Core;

public class MachineAnimator : NetworkObject
{
    /// <summary>
    /// control is taken from the same GameObject, and listView from the first PositionListView in
    /// the scene, in Start.
    /// </summary>
    private MachineMovement control;
    private PositionListView listView;

    /// <summary>
    /// Scales transVelocity and rotationSpeed but not continuousRotationSpeed. The value is
    /// replaced whenever the calculator raises velocityFactorChangedEvent.
    /// </summary>
    [SerializeField]
    float movementVelocityFactor = 1;
    [SerializeField]
    private float transVelocity;
    [SerializeField]
    private float rotationSpeed;
    [SerializeField]
    private float continuousRotationSpeed;
    [SerializeField]
    private float minPosDistance;
    [SerializeField]
    private float maxRotDistance;

    NetworkProperty<Vector3> targetPos;
    NetworkProperty<float> targetRotation;
    NetworkProperty<bool> animateAxis;
    NetworkProperty<bool> animateRotation;
    NetworkProperty<bool> continuousRotation;

    public UnityEvent targetReachedEvent = new UnityEvent();
    public UnityEvent rotationReachedEvent = new UnityEvent();

    protected override void Awake()
    {
        AddProperty("targetPos", targetPos = new NetworkProperty<Vector3>(ApplyTargetPos));
        AddProperty("animateAxis", animateAxis = new NetworkProperty<bool>(ApplyAnimateAxis));
        AddProperty("targetRotation", targetRotation = new NetworkProperty<float>(ApplyTargetRotation));
        AddProperty("animateRotation", animateRotation = new NetworkProperty<bool>(ApplyAnimateRotation));
        AddProperty("continuousRotation", continuousRotation = new NetworkProperty<bool>(ApplyAnimateContinuousRotation));
        base.Awake();
        Fixture.Reference<ProgramMovementVelocityFactorCalculator>("ProgramMovementVelocityFactorCalculator", (knob) =>
        {
            knob.velocityFactorChangedEvent.AddListener((factor) =>
            {
                movementVelocityFactor = factor;
            });
        });
    }

    protected override void Start()
    {
        if (control == null)
        {
            control = GetComponent<MachineMovement>();
        }

        if (listView == null)
        {
            listView = FindFirstObjectByType<PositionListView>();
        }

        if (listView != null)
        {
            // Activating a list entry starts a move only on the client that already owns this
            // object.
            listView.OnEntryActivated.AddListener(SetTargetPosition);
        }

        base.Start();
    }

    /// <summary>
    /// Runs on every client, but the three step methods return at once unless this client owns the
    /// object.
    /// </summary>
    private void Update()
    {
        if (animateAxis.Get())
        {
            MoveToTarget();
        }

        // animateRotation is left untouched while continuous rotation runs, so a pending targeted
        // rotation continues once continuous rotation is switched off.
        if (continuousRotation.Get())
        {
            ContinuousRotation();
        }
        else if (animateRotation.Get())
        {
            RotateToTarget();
        }
    }

    private void ApplyTargetPos(Vector3 newTargetPos)
    {

    }

    private void ApplyAnimateAxis(bool animate)
    {

    }

    private void ApplyTargetRotation(float newAngle)
    { 
 
    }

    private void ApplyAnimateRotation(bool animate)
    {

    }

    private void ApplyAnimateContinuousRotation(bool animate)
    {

    }

    public void SetTranslationVelocity(float value)
    {
        transVelocity = value;
    }

    /// <summary>
    /// Does not take ownership, so a non-owner's call is ignored. RequestOwnership has to come
    /// first.
    /// </summary>
    public void SetTargetPosition(Vector3 newTargetPos)
    {
        if (IsOwnedByMe())
        {
            targetPos.Set(newTargetPos);
            animateAxis.Set(true);
        }
    }

    public void SetTargetRotation(float newAngle)
    {
        if (IsOwnedByMe())
        {
            targetRotation.Set(newAngle);
            animateRotation.Set(true);
        }
    }

    public void SetContinuousRotation(bool flag)
    {
        if (IsOwnedByMe())
        {
            continuousRotation.Set(flag);
        }
    }

    public void StopAnimationAxis()
    {
        if (IsOwnedByMe())
        {
            animateAxis.Set(false);
        }
    }

    public void StopAnimationRotation()
    {
        if (IsOwnedByMe())
        {
            animateRotation.Set(false);
        }
    }

    private void MoveToTarget()
    {
        if (!IsOwnedByMe())
        {
            return;
        }
        // Example: from (0,0,0) to (3,4,0), dist is 5. With transVelocity 2, factor 1 and
        // deltaTime 0.5, speed is 1 and the machine moves to (0.6,0.8,0). When the remaining dist
        // is no more than speed, it snaps exactly to the target.
        Vector3 currentPosition = control.GetAbsolutePos();
        Vector3 distance = targetPos.Get() - currentPosition;
        float dist = distance.magnitude;

        float speed = transVelocity * movementVelocityFactor * Time.deltaTime;

        if (dist <= speed)
        {
            control.SetAbsoluteInput(targetPos.Get());
            AnimationLinker.instance.UpdateLinkedTransform();
            control.UpdateCoordSysVisualization();
            // The flag is cleared before the event, so a listener can start a new move by setting
            // a new target.
            animateAxis.Set(false);
            targetReachedEvent.Invoke();
        }
        else
        {
            control.SetAbsoluteInput(currentPosition + distance.normalized * speed);
        }
    }

    private void RotateToTarget()
    {
        if (!IsOwnedByMe())
        {
            return;
        }
        float currentRotation = control.GetAbsoluteRotation();
        // The difference is taken on plain numbers, not modulo 360. From 350 to 10 the gap is 340,
        // and the rotation steps downward through 340 degrees.
        float maxSub = Mathf.Max(currentRotation, targetRotation.Get()) - Mathf.Min(currentRotation, targetRotation.Get());

        float speed = rotationSpeed * movementVelocityFactor * Time.deltaTime;
        if (maxSub <= speed)
        {
            control.SetAbsoluteRotation(targetRotation.Get());
            animateRotation.Set(false);
            rotationReachedEvent.Invoke();
        }
        else
        {
            // Steps toward the target by speed. The final partial step is handled by the snap
            // branch above.
            float sign = currentRotation < targetRotation.Get() ? 1f : -1f;
            control.SetAbsoluteRotation(currentRotation + sign * speed);
        }
    }

    public void RequestOwnership()
    {
        if (!IsOwnedByMe())
        {
            TakeOwnership();
        }
    }

    public void SetRotateTowardsVelocity(float velocity)
    {
        rotationSpeed = velocity;
    }

    public void SetContinuousRotationVelocity(float velocity)
    {
        continuousRotationSpeed = velocity;
    }

    private void ContinuousRotation()
    {
        if(!IsOwnedByMe())
        {
            return;
        }
        float speed = continuousRotationSpeed * Time.deltaTime;
        // The modulo wraps the angle: 359.5 + 1 gives 0.5. A negative velocity produces negative
        // angles, because C# % keeps the sign of the left operand.
        float rotation = (control.GetAbsoluteRotation() + speed) % 360;
        control.SetAbsoluteRotation(rotation);
    }
}
