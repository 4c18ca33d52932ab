/*
 * Runs a two-lever puzzle in which both PieMenu levers must be turned to the same highlighted
 * section, step after step, to raise a door. Each lever's section change recolours its slices and
 * is written to a networked property. The apply callbacks compare the value to the current target
 * step. When both levers match, the door rises 0.3 and the target advances; a wrong section lowers
 * it 0.1 while its local height is above 0. SetNextStep cycles the target through 0..3 and marks
 * it yellow on both levers. The restart button resets the ball, the door and the step.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa;
using IxsaRa.UI;
using TMPro;
using Unity.Mathematics;

public class RotatingLeverGame : NetworkObject
{
    public GameObject movingDoor;
    public GameObject ball;
    public UIButton restartGame;
    /// <summary>
    /// Starts at -1 so that the first increment in SetNextStep lands on 0.
    /// </summary>
    int leverNextStep = -1;
    public PieMenu lever1;
    public PieMenu lever2;
    public TMP_Text text;
    public Image image;

    private NetworkProperty<int> lever1ActiveSection;
    private NetworkProperty<int> lever2ActiveSection;

    Vector3 ballInitialPosition;
    Vector3 doorInitialPosition2;
    protected override void Awake()
    {
        // World-space start positions are recorded for the restart handler.
        ballInitialPosition = ball.transform.position;
        doorInitialPosition2 = movingDoor.transform.position;

        lever1ActiveSection = new NetworkProperty<int>(ApplyLever1ActiveSection);
        lever2ActiveSection = new NetworkProperty<int>(ApplyLever2ActiveSection);
        AddProperty("lever1ActiveSection", lever1ActiveSection);
        AddProperty("lever2ActiveSection", lever2ActiveSection);

        // The first target is chosen once the network object signals ready.
        ready.AddListener(() => { SetNextStep(); });

        lever1.activeSectionisChange.AddListener(SetLever1ActiveSection);
        lever2.activeSectionisChange.AddListener(SetLever2ActiveSection);
        restartGame.stateChange.AddListener((state) => 
        {
            if(state == UIButton.ItemState.PRESSED)
            {
                ball.transform.position = ballInitialPosition;
                movingDoor.transform.position = doorInitialPosition2;
                leverNextStep = -1;
                SetNextStep();
            }
        });
        base.Awake();
    }

    void SetNextStep()
    {
        // Wraps from 3 back to 0, so each lever needs at least four sections.
        if (lever1ActiveSection == null || leverNextStep == 3)
        {
            leverNextStep = 0;
        }
        else
        {
            leverNextStep++;
        }
        lever1.sections[leverNextStep].SetImageColor(Color.yellow);
        lever2.sections[leverNextStep].SetImageColor(Color.yellow);
    }

    private void ApplyLever2ActiveSection(int value)
    {
        if (value == leverNextStep)
        {
            CheckLeverState();
        }
        else
        {
            // A wrong section lowers the door 0.1 along its own up axis, but only while its local
            // height is above zero.
            if (movingDoor.transform.localPosition.y > 0)
            {
                movingDoor.transform.Translate(0, -(0.1f), 0);
            }
        }
    }

    private void ApplyLever1ActiveSection(int value)
    {
        if (value == leverNextStep)
        {
            CheckLeverState();
        }
        else
        {
            if (movingDoor.transform.localPosition.y > 0)
            {
                movingDoor.transform.Translate(0, -(0.1f), 0);
            }
        }
    }

    void CheckLeverState()
    {
        // Both stored values must equal the target. Because this runs from either lever's callback
        // and reads both, it does not matter which update arrives first.
        if (lever1ActiveSection.Get() == leverNextStep && lever2ActiveSection.Get() == lever1ActiveSection.Get())
        {
            movingDoor.transform.Translate(0, 0.3f, 0);
            SetNextStep();
        }
    }

    void SetLever1ActiveSection(int newactiveSection)
    {
        // Before the new value is stored, the old active slice is restored: yellow if it was the
        // target, otherwise red. The new slice then turns green.
        if (lever1ActiveSection.Get() == leverNextStep)
        {
            lever1.sections[leverNextStep].SetImageColor(Color.yellow);
        }
        else
        {
            lever1.sections[lever1ActiveSection.Get()].SetImageColor(Color.red);
        }
        lever1.sections[newactiveSection].SetImageColor(Color.green);

        TakeOwnership();
        lever1ActiveSection.SetIfChanged(newactiveSection);
    }

    void SetLever2ActiveSection(int newactiveSection)
    {
        if (lever2ActiveSection.Get() == leverNextStep)
        {
            lever2.sections[leverNextStep].SetImageColor(Color.yellow);
        }
        else
        {
            lever2.sections[lever2ActiveSection.Get()].SetImageColor(Color.red);
        }
        lever2.sections[newactiveSection].SetImageColor(Color.green);

        TakeOwnership();
        lever2ActiveSection.Set(newactiveSection);
    }

    void Update()
    {

    }

    void CalculateLeverPower(float rotationOfKnob1, float rotationOfKnob2)
    {
        // Twice the smaller rotation minus the larger, divided by 1000; e.g. 30 and 40 give
        // (60-40)/1000 = 0.02.
        float distance = rotationOfKnob1 < rotationOfKnob2 ? (2*rotationOfKnob1 - rotationOfKnob2) / 1000f : (2*rotationOfKnob2 - rotationOfKnob1) / 1000f;
        text.text = "knob1rotation: " + rotationOfKnob1.ToString() + "\nknob2rotation: " + rotationOfKnob2.ToString() + "\ndistance: " + distance.ToString();


        float rotationDifference = rotationOfKnob1 - rotationOfKnob2;
        // Bounds are exclusive: a difference under 10 doubles the distance, 10 to under 20 keeps
        // it, and 20 or more halves it. For example, a difference of exactly 10 shows yellow.
        if (rotationDifference < 10f && rotationDifference > -10f)
        {
            image.color = Color.green;
            distance = distance * 2f;
        }
        else if (rotationDifference < 20f && rotationDifference > -20f)
        {
            image.color = Color.yellow;
        }
        else
        {
            image.color = Color.red;
            distance = distance / 2f;
        }

        // A downward move larger than the current local height is replaced by a move of
        // -localPosition.y, so the door stops at zero instead of going below it.
        if (distance < 0 && math.abs(distance) > movingDoor.transform.localPosition.y)
        {
            movingDoor.transform.Translate(0, -movingDoor.transform.localPosition.y, 0);
        }
        else
            movingDoor.transform.Translate(0, distance, 0);
    }
}
