using System;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The rhythm demo in a room joined from the program start: the metronome and sound objects on the room's shared clock,
    /// the timeline settings the start scene's connection object holds.</summary>
    [Collection("Engine")]
    public class RhythmTests : IDisposable
    {
        readonly AppStartHost host = new AppStartHost();
        NetworkConnection connection;
        GameObject even, odd;
        Metronome metronome;

        void Room()
        {
            connection = host.EnterHall().NetworkConnection;
            GameObject root = SceneFields.InactiveRoot("Metronome");
            metronome = root.AddComponent<Metronome>();
            metronome.networkName = "Metronome";
            metronome.registrationMode = NetworkRegistrationMode.FromLocal;
            metronome.bip = root.AddComponent<AudioSource>();
            metronome.bop = root.Child("Bop").AddComponent<AudioSource>();
            metronome.even = even = root.Child("Even");
            metronome.odd = odd = root.Child("Odd");
            root.SetActive(true);
            Assert.True(Pump(() => metronome.IsReady()));
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Waits run their frames in real time too: frames faster than the wall clock carry the room clock ahead of the
        /// server's, and a clock more than 1 s ahead snaps back, leaving the metronome's last beat in its future.
        /// </summary>
        static bool Pump(Func<bool> until, int frames = 500) => Player.StepUntil(until, 0.02f, frames, 20);

        /// <summary>Frames in real time (the room clock follows the frames and the server's time samples); after each the shown beat is the room time's.</summary>
        void Beats(float seconds, float beatTime, bool check = true)
        {
            for (int i = 0; i < seconds / 0.02f; i++)
            {
                double before = connection.GetTime();
                Player.Step(0.02f);
                System.Threading.Thread.Sleep(20);
                // a frame in which the clock snapped to the server's time (a slow machine) is not checked
                if (check && Math.Abs(connection.GetTime() - before - 0.02) < 0.01)
                    Assert.Equal(Math.Floor(connection.GetTime() / beatTime) % 2 == 0, even.activeSelf && !odd.activeSelf);
            }
        }

        [Fact]
        public void MetronomeBeatsOnTheRoomClockAndThreeSwingsSetTheOffsetAndTempo()
        {
            Room();
            Beats(0.7f, 0.6f, false); // the room clock starts with the server: the first beat is at 0.6 s
            Beats(1.3f, 0.6f); // 100 BPM
            Assert.True(metronome.bip.isPlaying && metronome.bop.isPlaying);

            GameObject stick = SceneFields.InactiveRoot("Stick");
            var holder = stick.AddComponent<NetworkObject>();
            holder.networkName = "Stick";
            holder.registrationMode = NetworkRegistrationMode.FromLocal;
            stick.AddComponent<RhythemCalculation>();
            stick.SetActive(true);
            Assert.True(Pump(() => holder.IsReady() && holder.IsOwnedByMe()));
            // swung ahead of and behind its rest point: the first three reversals (the first counted from its start) give
            // one estimate, then swings of 0.4, 0.5 and 0.6 s give the next
            int dir = 1;
            foreach (int frames in new[] { 20, 25, 25, 20, 25, 30, 1 })
            {
                stick.transform.localPosition = new Vector3(0, 0, 0.1f * dir);
                for (int i = 0; i < frames; i++) { Player.Step(0.02f); System.Threading.Thread.Sleep(20); }
                dir = -dir;
            }
            Assert.Equal(0.5f, InterpolatedNetworkTransform.Settings.timelineOffset, 1);
            Beats(0.6f, 0.5f, false);
            Beats(1.2f, 0.5f); // 120 BPM
        }

        [Fact]
        public void ChosenOffsetButtonSetsTheTempoAndTheOwnersHitSoundsAfterTheOffset()
        {
            Room();
            GameObject menu = SceneFields.InactiveRoot("Offsets");
            UIButton Option(string seconds)
            {
                GameObject b = menu.Child("Option" + seconds);
                b.AddComponent<UnityEngine.UI.Button>();
                b.AddComponent<UnityEngine.UI.Image>();
                b.Child("Label").AddComponent<TextMeshProUGUI>().text = seconds;
                var button = b.AddComponent<UIButton>();
                button.networkName = b.name;
                button.registrationMode = NetworkRegistrationMode.FromLocal;
                return button;
            }
            var select = menu.AddComponent<SelectTimeLineOffset>();
            select.options.Add(Option("0.25"));
            select.options.Add(Option("0.5"));
            menu.SetActive(true);
            Assert.True(Pump(() => select.options.TrueForAll(o => o.IsReady())));
            select.options[0].button.onClick.Invoke();
            select.options[1].button.onClick.Invoke(); // radio buttons: the other option is normal again
            Assert.Equal(UIStyle.instance.GetSelectedColor(ElementStyle.PRIMARY), select.options[1].GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(UIStyle.instance.GetNormalColor(ElementStyle.PRIMARY), select.options[0].GetComponent<UnityEngine.UI.Image>().color);
            Assert.Equal(0.5f, InterpolatedNetworkTransform.Settings.timelineOffset);
            Beats(0.6f, 0.5f, false);
            Beats(1.2f, 0.5f);

            GameObject bell = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bell.GetComponent<Collider>().isTrigger = true;
            var sound = bell.AddComponent<PlaySoundOnCollision>();
            sound.sound = bell.AddComponent<AudioSource>();
            sound.sound.clip = new AudioClip { length = 0.2f };
            GameObject ball = SceneFields.InactiveRoot("Ball");
            ball.AddComponent<SphereCollider>();
            ball.AddComponent<Rigidbody>();
            var mine = ball.AddComponent<NetworkObject>();
            mine.networkName = "Ball";
            mine.registrationMode = NetworkRegistrationMode.FromLocal;
            ball.transform.position = new Vector3(5, 0, 0);
            ball.SetActive(true);
            Assert.True(Pump(() => mine.IsReady() && mine.IsOwnedByMe()));
            Color Bell() => bell.GetComponent<Renderer>().material.GetColor("_Color");
            Color before = Bell();

            ball.transform.position = Vector3.zero; // the owner's ball hits: sounds after the 0.5 s offset
            Player.Step(0.1f);
            Player.Step(0.3f);
            Assert.Equal(before, Bell());
            Assert.True(Pump(() => Bell() == Color.yellow, 20));
            Assert.True(sound.sound.isPlaying);
            Assert.True(Pump(() => Bell() == Color.blue, 15)); // back once the 0.2 s clip has ended
        }
    }
}
