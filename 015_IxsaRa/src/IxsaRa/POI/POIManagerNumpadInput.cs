/*
 * Turns digit keys into POI selection and passes three tour keys on to the TourManager singleton.
 * Each digit press is added to a string buffer and restarts a 0.6 second wait. When the wait ends
 * with no further digit, the buffer is parsed as an index, sent to POIManager.SetActivePOIByIndex
 * and then emptied. All key handling is paused while ApplicationManager reports that a text input
 * field is selected.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using IxsaRa.Core;

namespace IxsaRa.POI
{
    public class POIManagerNumpadInput : MonoBehaviour
    {

        /// <summary>
        /// Taken from the same GameObject in Start; HandleInput does nothing while it is null.
        /// </summary>
        private POIManager poiManager = null;
        private TourManager tourManager = null;

        InputAction poiSelection_Key0;
        InputAction poiSelection_Key1;
        InputAction poiSelection_Key2;
        InputAction poiSelection_Key3;
        InputAction poiSelection_Key4;
        InputAction poiSelection_Key5;
        InputAction poiSelection_Key6;
        InputAction poiSelection_Key7;
        InputAction poiSelection_Key8;
        InputAction poiSelection_Key9;
        InputAction startStopTour;
        InputAction selectNextTour;
        InputAction selectPriorTour;

        /// <summary>
        /// Handle of the pending wait, kept so the next digit press can stop it and start a fresh
        /// one.
        /// </summary>
        System.Collections.IEnumerator waitAndCollectInputCoroutine = null;

        /// <summary>
        /// Set only by the input-field listener registered in Start.
        /// </summary>
        bool inputAllowed = true;
        /// <summary>
        /// Digits typed so far, in press order. It is emptied when a wait finishes, whether or not
        /// the digits parsed.
        /// </summary>
        string bufferedInput = "";

        // Start is called before the first frame update
        void Start()
        {
            poiManager = GetComponent<POIManager>();
            tourManager = TourManager.instance;

            poiSelection_Key0 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key0");
            poiSelection_Key1 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key1");
            poiSelection_Key2 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key2");
            poiSelection_Key3 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key3");
            poiSelection_Key4 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key4");
            poiSelection_Key5 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key5");
            poiSelection_Key6 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key6");
            poiSelection_Key7 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key7");
            poiSelection_Key8 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key8");
            poiSelection_Key9 = ApplicationManager.instance.ixsaraIA.FindAction("PoiSelection_Key9");
            startStopTour = ApplicationManager.instance.ixsaraIA.FindAction("StartStopTour");
            selectNextTour = ApplicationManager.instance.ixsaraIA.FindAction("SelectNextTour");
            selectPriorTour = ApplicationManager.instance.ixsaraIA.FindAction("SelectPriorTour");

            // The listener inverts the selection state: selecting a field blocks input, and
            // deselecting it allows input again.
            ApplicationManager.instance.inputFieldSelectedEvent.AddListener((bool selected) => {
                inputAllowed = (selected == false);
            });
        }        

        // Update is called once per frame
        void Update()
        {
            HandleInput();
        }

        void HandleInput()
        {
            if (poiManager == null) return;

            // This check also blocks the tour keys further down, not only the digits.
            if (inputAllowed == false) return;

            // Keys are checked from 0 to 9, so digits pressed in the same frame are added in that
            // order, not in the order they were pressed.
            if (poiSelection_Key0.WasPressedThisFrame())
            {
                bufferedInput += "0";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key1.WasPressedThisFrame())
            {
                bufferedInput += "1";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key2.WasPressedThisFrame())
            {
                bufferedInput += "2";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key3.WasPressedThisFrame())
            {
                bufferedInput += "3";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key4.WasPressedThisFrame())
            {
                bufferedInput += "4";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key5.WasPressedThisFrame())
            {
                bufferedInput += "5";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key6.WasPressedThisFrame())
            {
                bufferedInput += "6";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key7.WasPressedThisFrame())
            {
                bufferedInput += "7";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key8.WasPressedThisFrame())
            {
                bufferedInput += "8";
                StartWaitAndCollectInputCoroutine();
            }
            if (poiSelection_Key9.WasPressedThisFrame())
            {
                bufferedInput += "9";
                StartWaitAndCollectInputCoroutine();
            }

            // Tour keys act at once and do not use the digit buffer or its wait.
            if (startStopTour.WasPressedThisFrame()) tourManager.StartStopTour();

            if (selectNextTour.WasPressedThisFrame()) tourManager.ToggleTour(1);
            if (selectPriorTour.WasPressedThisFrame()) tourManager.ToggleTour(-1);

        }




        void StartWaitAndCollectInputCoroutine()
        {
            // Stopping the previous wait lets digits chain. Pressing 1 and then 2 within 0.6
            // seconds gives "12" and index 12, while a longer pause selects index 1 and then index
            // 2.
            if (waitAndCollectInputCoroutine != null) StopCoroutine(waitAndCollectInputCoroutine);
            waitAndCollectInputCoroutine = WaitAndCollectInputCoroutine(0.6f);
            StartCoroutine(waitAndCollectInputCoroutine);
        }

        System.Collections.IEnumerator WaitAndCollectInputCoroutine(float waitTime)
        {
            yield return new WaitForSeconds(waitTime);

            int poiIndex = 0;
            // TryParse fails if the buffer holds more digits than an int can take, and then no POI
            // is selected. Leading zeros drop out, so "05" gives index 5.
            if(int.TryParse(bufferedInput, out poiIndex))
            {
                poiManager.SetActivePOIByIndex(poiIndex);
            }

            bufferedInput = "";
        }

    }
}
