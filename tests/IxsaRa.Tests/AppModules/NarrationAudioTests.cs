/*
 * Checks narration audio served by a local backend started in a fresh temporary folder. The first
 * play downloads the clip, and a later play reuses the cached clip even after the backend is
 * disposed. A stop fades the source's volume to zero and then calls back. The volume set through
 * the manager is saved in PlayerPrefs and read by a new manager on start. Two requests for one URL
 * made before the first download finishes must each play.
 */
using System;
using System.IO;
using System.Linq;
using IxsaRa.AudioContent;
using IxsaRa.Backend;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class NarrationAudioTests
    {
        /// <summary>A backend serving one narration file, and the player's data folder, in a fresh temporary folder.</summary>
        static BackendServer NarrationBackend(out string dir)
        {
            // Resetting first keeps plays recorded by earlier tests out of AudioOutput.Played.
            Player.Reset();
            dir = Path.Combine(Path.GetTempPath(), "ixsara-audio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "content"));
            File.WriteAllBytes(Path.Combine(dir, "content", "intro.mp3"), new byte[] { 0xFF, 0xFB, 0x90, 0x00 });
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"users\":[],\"contentDir\":\".\"}");
            // Pointing the data root into the temporary folder keeps this test's saved data apart
            // from other runs.
            Application.DataRoot = Path.Combine(dir, "player");
            return BackendServer.Start(0, Path.Combine(dir, "settings.json"));
        }

        [Fact]
        public void NarrationIsDownloadedOncePlayedFadedOutAndItsVolumeSaved()
        {
            var backend = NarrationBackend(out string dir);
            string url = backend.BaseUrl + "/content/intro.mp3";

            var go = new GameObject("AudioContent");
            var source = go.AddComponent<AudioSource>();
            var audio = go.AddComponent<AudioContentManager>();
            // Set before the play, so the source starts at 0.5, and this is the value later found
            // saved.
            audio.SetSceneContentVolume(0.5f);
            audio.PlayAudioClipFromURL(url);
            // Polls in 1/60 s steps, up to 600 of them, until the download ends and one play is
            // recorded.
            Assert.True(Player.StepUntil(() => AudioOutput.Played.Count == 1, 1f / 60f, 600, 2));
            // The loaded clip is named after its URL.
            Assert.Equal(url, AudioOutput.Played[0].clip.name);
            Assert.Equal(0.5f, source.volume);

            backend.Dispose(); // the second play comes from the cache
            audio.PlayAudioClipFromURL(url);
            Player.Step(0.01f);
            Assert.Equal(2, AudioOutput.Played.Count);
            // The same clip object for both plays shows the second came from the cache, since the
            // backend is already gone.
            Assert.Same(AudioOutput.Played[0].clip, AudioOutput.Played[1].clip);

            bool stopped = false;
            // The fade lasts one second. After five 0.1 s steps, half way, the volume is near 0.5
            // × 0.5 = 0.25, hence the 0.2–0.3 range. Eight more steps pass the end, when the
            // callback has run and the volume is 0.
            audio.StopAudioClip(1f, () => stopped = true);
            for (int i = 0; i < 5; i++) Player.Step(0.1f);
            Assert.InRange(source.volume, 0.2f, 0.3f);
            for (int i = 0; i < 8; i++) Player.Step(0.1f);
            Assert.True(stopped);
            Assert.Equal(0f, source.volume);

            // the saved volume is the next start's volume
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("SceneContentVolume"));
            // Resetting before the second manager means its start reads only the 0.7 set here.
            Player.Reset();
            PlayerPrefs.SetFloat("SceneContentVolume", 0.7f);
            var next = new GameObject("AudioContent"); next.AddComponent<AudioSource>();
            Assert.Equal(0.7f, next.AddComponent<AudioContentManager>().GetSceneContentVolume());
            Player.Reset();
            // Deletion errors from files still in use are ignored, so cleanup never fails the
            // test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void TheSameNarrationRequestedTwiceWhileLoadingPlaysTwice()
        {
            // The using declaration disposes the backend when the test ends.
            using var backend = NarrationBackend(out string dir);
            var go = new GameObject("AudioContent");
            go.AddComponent<AudioSource>();
            var audio = go.AddComponent<AudioContentManager>();

            audio.PlayAudioClipFromURL(backend.BaseUrl + "/content/intro.mp3");
            // This call comes before the first download can finish, so both requests must end in a
            // play rather than the second being dropped.
            audio.PlayAudioClipFromURL(backend.BaseUrl + "/content/intro.mp3");
            Assert.True(Player.StepUntil(() => AudioOutput.Played.Count == 2, 1f / 60f, 600, 2));
            Player.Reset();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
