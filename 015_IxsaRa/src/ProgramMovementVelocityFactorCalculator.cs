/*
 * Turns a rotation knob's local y angle into a velocity factor between 0 and 1, shared over the
 * network. A knob transform change computes the value, and SetVelocityFactor takes ownership and
 * sets the property. The property's apply callback then raises velocityFactorChangedEvent with it.
 */
using UnityEngine;
using TelneMex;
using IxsaRa.Core;
using UnityEngine.Events;
using System;

public class ProgramMovementVelocityFactorCalculator : NetworkObject
{
    // This is the event that the Velocity Factor Text listener LINSTENS TO. Do not touch!
    public UnityEvent<float> velocityFactorChangedEvent = new UnityEvent<float>();
    NetworkProperty<float> speed;

    protected override void Awake()
    {
        speed = new NetworkProperty<float>(ApplyVelocityFactor);
        AddProperty("speed", speed);
        GetComponent<RotationKnobHandle>().transformChangedEvent.AddListener(OnTransformChanged);
        base.Awake();
    }

    private void OnTransformChanged()
    {
        // DeltaAngle gives the signed difference from 90°. After adding 90, clamping to 0..180 and
        // dividing by 180: y = 0 gives 0, y = 90 gives 0.5, y = 180 or 270 gives 1, and y = 300
        // (delta -150) gives 0. The result is rounded to two decimals, e.g. 0.4567 becomes 0.46.
        float val = Mathf.Clamp(Mathf.DeltaAngle(90f, transform.localRotation.eulerAngles.y) + 90f, 0, 180) / 180f;
        val = (float)Math.Round(val, 2);
        SetVelocityFactor(val);
    }
    public void SetVelocityFactor(float value)
    {
        TakeOwnership();
        speed.Set(value);
    }

    private void ApplyVelocityFactor(float value)
    {
        velocityFactorChangedEvent.Invoke(value);
    }

    public float GetVelocityFactor()
    {
        return speed.Get();
    }
}
