using UnityEngine;

namespace vBELTARIA
{
    /// <summary>
    /// Drives the truck's motor and suction sounds. Suction steps one level at a time through
    /// transition clips before the looping clip for the target level starts.
    /// </summary>
    public class TruckAudioController : MonoBehaviour
    {
        [SerializeField]
        private ArmController armController;
        /// <summary>
        /// AudioSource, die für den Sound des Motors zuständig ist
        /// </summary>
        [SerializeField]
        private AudioSource motorAudio;
        /// <summary>
        /// AudioSource, die für den Sound des Absaugens zuständig ist
        /// </summary>
        [SerializeField]
        private AudioSource suctionAudio;

        /// <summary>
        /// AudioClip, welcher beim Motor zugeschaltet wird.
        /// </summary>
        [SerializeField]
        private AudioClip motorStart;

        [SerializeField]
        private AudioClip motorStop;

        /// <summary>
        /// Audio, welches vom Motor im stand/Unruhig im Leerlauf ausgesendet wird.
        /// </summary>
        [SerializeField]
        private AudioClip motorLoop;

        /// <summary>
        /// Logische Sounds des Absauggeräusches
        /// </summary>
        [SerializeField]
        private AudioClip suction1;
        [SerializeField]
        private AudioClip suction2;
        [SerializeField]
        private AudioClip suction3;

        /// <summary>
        /// Übergangssounds des Absaugens
        /// </summary>
        [SerializeField]
        private AudioClip suction01;
        [SerializeField]
        private AudioClip suction12;
        [SerializeField]
        private AudioClip suction23;
        [SerializeField]
        private AudioClip suction32;
        [SerializeField]
        private AudioClip suction21;
        [SerializeField]
        private AudioClip suction10;

        /// <summary>
        /// Speichert die motor RPM für Coroutine
        /// </summary>
        private int motorRPM;

        /// <summary>
        /// Speichert die aktuelle Absaugstufe des Sounds.
        /// </summary>
        private int currentSuctionSound;

        /// <summary>
        /// Speichert, welcher Absaugsound als nächstes kommen soll.
        /// </summary>
        private int targetSuctionSound;

        /// <summary>
        /// Ist true, solange ein Übergang zwischen zwei Absaugstufen abgespielt wird.
        /// </summary>
        private bool inTransition;

        /// <summary>
        /// Coroutine für das vom Controller gesteuerte Startup und Shutdown-Verhalten des Motors
        /// </summary>
        private System.Collections.IEnumerator motorCoroutine;

        private float motorSoundLoud;

        private float motorSoundQuiet;

        void Start()
        {
            motorSoundLoud = motorAudio.volume;
            motorSoundQuiet = motorSoundLoud;
        }

        /// <summary>
        /// Kontrolliert den Motorsound vom Truck. Ist der Motor still, ist newMotorRPM bei 0, sonst läuft der Motor.
        /// </summary>
        /// <param name="newMotorRPM">Drehzahl (RPM) des Motors, muss bei Stillstand 0 sein.</param>
        public void UpdateMotorSound(int newMotorRPM)
        {
            // The same RPM value would restart the start or stop clip, so it is ignored.
            if (newMotorRPM == motorRPM)
            {
                return;
            }

            // A start or stop still waiting must be cancelled, or its delayed clip switch would
            // override the new state.
            if (motorCoroutine != null)
            {
                StopCoroutine(motorCoroutine);
            }

            if (newMotorRPM == 0)
            {
                motorCoroutine = StopMotor();
            }
            else
            {
                motorCoroutine = StartMotor();
            }
            StartCoroutine(motorCoroutine);
            // Any nonzero RPM counts as running, so a change between two nonzero values replays
            // the start sound.
            motorRPM = newMotorRPM;
        }

        /// <summary>
        /// Spielt den Startsound des Motors ab und geht danach in den Leerlauf-Loop über.
        /// </summary>
        private System.Collections.IEnumerator StartMotor()
        {
            // Loop is set before the start clip, so the start clip loops until the coroutine
            // switches to motorLoop.
            motorAudio.loop = true;
            motorAudio.clip = motorStart;
            motorAudio.Play();
            yield return new WaitForSeconds(motorStart.length);
            motorAudio.clip = motorLoop;
            motorAudio.Play();
        }

        /// <summary>
        /// Spielt den Abschaltsound des Motors ab und stoppt danach die Audio.
        /// </summary>
        private System.Collections.IEnumerator StopMotor()
        {
            // Loop is off so the stop clip ends on its own.
            motorAudio.loop = false;
            motorAudio.clip = motorStop;
            motorAudio.Play();
            yield return new WaitForSeconds(motorStop.length);
            motorAudio.Stop();
        }

        /// <summary>
        /// Bringt den Sound des Absaugens auf den gewünschten Wert (0: Kein Absaugen = Stop, 1: Start Absaugen, 2: wie 1 nur höherer Spot, 3: Baggerschalter
        /// voll betätigt)
        /// </summary>
        /// <param name="newSuctionStrength"></param>
        public void UpdateSuctionSound(int newSuctionStrength)
        {
            // Compared with the target, not the current level, so a repeat request during a
            // transition starts nothing new.
            if (newSuctionStrength == targetSuctionSound)
            {
                return;
            }
            targetSuctionSound = newSuctionStrength;
            // Only one ChangeSuction coroutine may run; a running one picks up the new target on
            // its next step.
            if (!inTransition)
            {
                inTransition = true;
                StartCoroutine(ChangeSuction());
            }

        }

        private System.Collections.IEnumerator ChangeSuction()
        {
            suctionAudio.loop = false;
            AudioClip sound;
            // The first step goes one level toward the target; e.g. current 1 and target 3 gives
            // next 2.
            int next = currentSuctionSound > targetSuctionSound ? currentSuctionSound - 1 : currentSuctionSound + 1;


            // The target can change while a clip plays, since UpdateSuctionSound only rewrites
            // targetSuctionSound; the loop re-reads it after each step.
            while (currentSuctionSound != targetSuctionSound)
            {
                // From level 0 the only step is up, so suction01 is used without checking next.
                if (currentSuctionSound == 0)
                {
                    sound = suction01;
                }
                else if (currentSuctionSound == 1 && next == 0)
                {
                    sound = suction10;
                }
                else if (currentSuctionSound == 1 && next == 2)
                {
                    sound = suction12;
                }
                else if (currentSuctionSound == 2 && next == 1)
                {
                    sound = suction21;
                }
                else if (currentSuctionSound == 2 && next == 3)
                {
                    sound = suction23;
                }
                else
                {
                    sound = suction32;
                }
                
                suctionAudio.clip = sound;
                suctionAudio.Play();
                yield return new WaitForSeconds(sound.length);
                // The level advances only after the transition clip has fully played.
                currentSuctionSound = next;
                // Recomputed against the current target, so a target that changed mid-transition
                // turns the path around; e.g. at 2 heading to 3 with the target now 1, next
                // becomes 1.
                next = next > targetSuctionSound ? next - 1 : next + 1;
            }
            PlaySuctionSound(currentSuctionSound);
            inTransition = false;
        }

        /// <summary>
        /// Values outside 0 to 3 change nothing.
        /// </summary>
        private void PlaySuctionSound(int sound)
        {
            //stop
            if(sound == 0)
            {
                suctionAudio.Stop();
            }
            //1
            if(sound == 1)
            {
                suctionAudio.loop = true;
                suctionAudio.clip = suction1;
                suctionAudio.Play();
            }
            //2
            if(sound == 2)
            {
                suctionAudio.loop = true;
                suctionAudio.clip = suction2;
                suctionAudio.Play();
            }
            //3
            if(sound == 3)
            {
                suctionAudio.loop = true;
                suctionAudio.clip = suction3;
                suctionAudio.Play();
            }
        }
    }
}
