/*
 * Checks the transform recorder and player end to end. A Record component samples the local pose
 * of the listed objects while the engine is stepped, then writes a binary file under the streaming
 * assets folder. A Playback component reads that file back into the same objects. The first test
 * parses the file header and frames directly, then drives playback through play, pause, rewind and
 * frame skipping. The second checks that frame times keep increasing across two takes on one
 * recorder. Both tests reset the engine first and make sure the streaming assets directory exists
 * before any file is written.
 */
using System.Collections.Generic;
using System.IO;
using Galdatec.RalbeTorPlayback;
using Record = Galdatec.RalbeTorPlayback.Record;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.GraphicsContent
{
    /// <summary>
    /// Every test in the Engine collection shares the static Player engine state, and xUnit runs
    /// the tests of one collection one after another, so one test's Reset cannot disturb another
    /// that is running.
    /// </summary>
    [Collection("Engine")]
    public class TransformRecordingTests
    {
        [Fact]
        public void RecordedLocalTransformsArePlayedBackPausedRewoundAndSkipped()
        {
            // Starting from a reset engine keeps objects and time left by other tests out of the
            // recording.
            Player.Reset();
            // The recorder writes into Application.streamingAssetsPath, so the directory has to
            // exist before the file is written.
            Directory.CreateDirectory(Application.streamingAssetsPath);
            var carrier = new GameObject("Carrier");
            // Moving and turning the carrier makes the arm's world pose differ from its local
            // pose, which is what gives the local-pose assertion after playback its meaning.
            carrier.transform.position = new Vector3(5, 0, 0);
            carrier.transform.rotation = Quaternion.Euler(0, 90, 0);
            var arm = new GameObject("Arm");
            // With worldPositionStays false the arm keeps a zero local pose under the carrier
            // rather than keeping its world position.
            arm.transform.SetParent(carrier.transform, false);
            var objects = new List<GameObject> { arm };

            var record = new GameObject("Recorder").AddComponent<Record>();
            // At 10 frames per second, 40 steps of 0.05 s cover 2 s, which matches about 20
            // frames. The assertion below only asks for at least 10.
            record.Initialize("arm.rec", objects, 10);
            record.StartRecording();
            for (int i = 0; i < 40; i++)
            {
                // Local x grows by 0.05 each step, from 0 up to 1.95, so the last recorded frame
                // must lie further along x than the first.
                arm.transform.localPosition = new Vector3(i * 0.05f, 0, 0);
                arm.transform.localRotation = Quaternion.Euler(0, i, 0);
                Player.Step(0.05f);
            }
            record.StopRecording();

            // File: objects, frames, fps, then per object its name and frames of 44 bytes.
            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, "arm.rec"))));
            Assert.Equal(1, reader.ReadInt32());
            int frames = reader.ReadInt32();
            Assert.Equal(10, reader.ReadInt32());
            // The object name is stored as an Int32 length followed by that many characters.
            Assert.Equal("Arm", new string(reader.ReadChars(reader.ReadInt32())));
            var positions = new List<Vector3>();
            for (int f = 0; f < frames; f++)
            {
                // Only the first 12 bytes of each frame, three floats, are taken as the local
                // position. The other 32 are skipped, and the second test reads the last four of
                // them as the frame time.
                positions.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                reader.ReadBytes(44 - 12);
            }
            Assert.True(frames >= 10);
            Assert.True(positions[frames - 1].x > positions[0].x);

            // A pose that was never recorded, so the assertion below can only pass if playback
            // overwrote it.
            arm.transform.localPosition = new Vector3(-3, -3, -3);
            var playback = new GameObject("Playback").AddComponent<Playback>();
            playback.Initialize("arm.rec", objects);
            playback.Play();
            Assert.Equal(Playback.PlaybackMode.Play, playback.GetPlaybackMode());
            // The assertion requires playback to report finished within StepUntil's step budget at
            // 0.05 s per step.
            Assert.True(Player.StepUntil(playback.IsFinished, 0.05f));
            // The arm is parented: the recorded values are its local pose, not its world pose.
            Assert.Equal(positions[frames - 1], arm.transform.localPosition);

            // After a rewind and one step, pausing must freeze the pose: a further step may not
            // move the arm.
            playback.Rewind();
            Player.Step(0.05f);
            playback.Pause();
            Assert.Equal(Playback.PlaybackMode.Paused, playback.GetPlaybackMode());
            Vector3 paused = arm.transform.localPosition;
            Player.Step(0.05f);
            Assert.Equal(paused, arm.transform.localPosition);

            // Rewind runs playback toward the start: stepping until it finishes leaves the arm on
            // the first recorded frame.
            playback.Rewind();
            Assert.True(Player.StepUntil(playback.IsFinished, 0.05f));
            Assert.Equal(positions[0], arm.transform.localPosition);

            // From frame 0, Forward(1) lands on frame 10, which fits one second at the recorded 10
            // frames per second. Backward(1) then returns to frame 0.
            playback.Forward(1);
            Assert.Equal(positions[10], arm.transform.localPosition);
            playback.Backward(1);
            Assert.Equal(positions[0], arm.transform.localPosition);
        }

        [Fact]
        public void ARecordingStartedAgainHoldsOnlyItsOwnFramesOnOneTimeline()
        {
            Player.Reset();
            Directory.CreateDirectory(Application.streamingAssetsPath);
            var record = new GameObject("Recorder").AddComponent<Record>();
            // The arm is never moved, so only the frame times written by the two takes matter
            // here.
            record.Initialize("arm_twice.rec", new List<GameObject> { new GameObject("Arm") }, 10);
            // Both takes use the same Record component and the same file, with 20 steps of 0.05 s
            // each.
            for (int take = 0; take < 2; take++)
            {
                record.StartRecording();
                for (int i = 0; i < 20; i++) Player.Step(0.05f);
                record.StopRecording();
            }

            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, "arm_twice.rec"))));
            // Object count, frame rate and name are read only to reach the frames. The frame count
            // is kept as the loop bound.
            reader.ReadInt32();
            int frames = reader.ReadInt32();
            reader.ReadInt32();
            reader.ReadChars(reader.ReadInt32());
            float last = -1;
            for (int f = 0; f < frames; f++)
            {
                // The first 40 bytes of each 44-byte frame are skipped so that the trailing float,
                // the frame time, can be read.
                reader.ReadBytes(40);
                float time = reader.ReadSingle();
                // Times must rise strictly over the whole file, so the second take may neither
                // restart at zero nor overlap the first.
                Assert.True(time > last, "frame " + f + " at " + time + " after " + last);
                last = time;
            }
        }
    }
}
