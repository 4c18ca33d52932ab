/*
 * A tour control panel that forwards button, input-field and toggle actions to
 * TourManager.instance and shows TourManager events in the same widgets. Awake wires both
 * directions, so TourManager.instance must already exist when this component wakes. OnDestroy
 * removes the manager event listeners. Updates coming from the manager use the WithoutNotify
 * setters, so refreshing a widget doesn't fire its own listener and send the value back to the
 * manager.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using IxsaRa.UI;

namespace IxsaRa.POI
{
    public class TourMenu : MonoBehaviour
    {
        TourManager tourManager;

        [SerializeField]
        UIText activeTourText;

        [SerializeField]
        UnityEngine.UI.Button priorTourButton;

        [SerializeField]
        UnityEngine.UI.Button nextTourButton;

        [SerializeField]
        UIImageButton playButton;

        [SerializeField]
        UIImageButton pauseButton;

        [SerializeField]
        UIText progressText;

        [SerializeField]
        UIImageButton stopAndResetButton;

        [SerializeField]
        UIInputField overwriteDwellTimeInputField;

        [SerializeField]
        UnityEngine.UI.Toggle loopToggle;

        private void Awake() {

            tourManager = TourManager.instance;

            // The previous and next buttons step the tour selection by -1 and +1.
            priorTourButton.onClick.AddListener(() => {
                tourManager.ToggleTour(-1);
                });

            nextTourButton.onClick.AddListener(() => {
                tourManager.ToggleTour(1);
            });

            playButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => {
                tourManager.StartTour();
            });

            pauseButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => {
                tourManager.StopTour();
            });


            stopAndResetButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => {
                tourManager.StopAndReset();
            });


            // includeInactive is true, so the field is found even while hidden.
            TMP_InputField _inputField = overwriteDwellTimeInputField.GetComponentInChildren<TMP_InputField>(true);
            _inputField.onValueChanged.AddListener((string value) => {

                // Any text that isn't a whole number becomes 0, for example "", "abc" and "12a".
                // "7" becomes 7.
                int _value = int.TryParse(value, out _value) ? _value : 0;


                // Rewriting the text normalises what is shown, so "007" becomes "7" and an emptied
                // field shows "0". Doing it without notify avoids calling this listener again.
                _inputField.SetTextWithoutNotify(_value.ToString());
                tourManager.SetOverwriteDwellTime(_value);
            });

            loopToggle.onValueChanged.AddListener((bool flag)=> {
                tourManager.SetLoopState(flag);
            });


            tourManager.tourSelectionInfoEvent.AddListener(OnTourSelectionInfoEvent);
            tourManager.tourProgressInfoEvent.AddListener(OnTourProgressInfoEvent);
            tourManager.playFlagChangedEvent.AddListener(OnPlayFlagChangedEvent);
            tourManager.dwellTimeOverwriteChangedEvent.AddListener(OnDwellTimeOverwriteChangedEvent);
            tourManager.loopStateChangedEvent.AddListener(OnLoopStateChangedEvent);

        }

        void OnTourSelectionInfoEvent(string text) {
            activeTourText.SetText(text);
        }

        void OnTourProgressInfoEvent(string text) {
            progressText.SetText(text);
        }

        /// <summary>
        /// Play and pause are shown as opposite pressed states.
        /// </summary>
        void OnPlayFlagChangedEvent(bool flag) {
            if (flag) {
                playButton.SetItemState(UIButton.ItemState.ACTIVELY_PRESSED);
                pauseButton.SetItemState(UIButton.ItemState.DEFAULT);
            }
            else {
                playButton.SetItemState(UIButton.ItemState.DEFAULT);
                pauseButton.SetItemState(UIButton.ItemState.ACTIVELY_PRESSED);
            }
        }

        void OnDwellTimeOverwriteChangedEvent(float value) {
            if (overwriteDwellTimeInputField != null) {
                TMP_InputField _inputField = overwriteDwellTimeInputField.GetComponentInChildren<TMP_InputField>(true);
                // The float is shown with ToString, so 5 shows "5" and 2.5 shows "2.5".
                _inputField.SetTextWithoutNotify(value.ToString());
            }
        }

        void OnLoopStateChangedEvent(bool flag) {
            loopToggle.SetIsOnWithoutNotify(flag);
        }

        /// <summary>
        /// Unsubscribes from the manager's events so they no longer call into this destroyed menu.
        /// </summary>
        void OnDestroy() {
            tourManager.tourSelectionInfoEvent.RemoveListener(OnTourSelectionInfoEvent);
            tourManager.tourProgressInfoEvent.RemoveListener(OnTourProgressInfoEvent);
            tourManager.playFlagChangedEvent.RemoveListener(OnPlayFlagChangedEvent);
            tourManager.dwellTimeOverwriteChangedEvent.RemoveListener(OnDwellTimeOverwriteChangedEvent);
            tourManager.loopStateChangedEvent.RemoveListener(OnLoopStateChangedEvent);
        }
    }
}
