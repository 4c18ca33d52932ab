/*
 * Replays a binary recording of per-object local position, rotation and scale keyframes onto a
 * list of scene objects. Initialize reads the whole file through ReadRecord and pairs each stored
 * object with the GameObject at the same list index. Play and Rewind start one Move coroutine per
 * object, and those coroutines step through the keyframes in time with the recorded timestamps.
 * Forward and Backward jump by whole seconds. Pause and Restart stop every coroutine on the
 * component. All of these methods share currentFrame and mode, so playback always resumes from
 * wherever the last step or jump left off.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Galdatec.RalbeTorPlayback
{
    public class Playback : MonoBehaviour
    {
        public enum PlaybackMode
        {
            Play, Rewind, Paused
        }

        /// <summary>
        /// Field order and types set the marshalled byte layout read from the file, so they have to
        /// match the struct that wrote it.
        /// </summary>
        struct KeyFrameData
        {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
            /// <summary>
            /// Seconds since the first recorded sample; Move uses the difference between
            /// neighbouring values as its interpolation time.
            /// </summary>
            public float keyFrame;
        }

        struct ObjectRecord
        {
            public int nameSize;
            public string name;
            public List<KeyFrameData> keyFrameData;
            public GameObject obj;
        }
        
        /// <summary>
        /// One index shared by all objects. Every running Move coroutine overwrites it as it
        /// advances.
        /// </summary>
        private int currentFrame;
        private int framesPerSecond;
        private string filename;
        private bool disableTranslate;
        private bool disableRotate;
        private List<GameObject> gameObjectsToPlayback;        
        private List<ObjectRecord> objectsToPlayback;
        private int numberOfKeyFrames;
        private bool isFinished;

        private PlaybackMode mode;

        /// <summary>
        /// A missing file makes this return before any field is assigned, so objectsToPlayback
        /// stays unassigned. The list must hold at least as many objects as the file records,
        /// because they are paired by index, not by name.
        /// </summary>
        public void Initialize(string filename, List<GameObject> gameObjectsToPlayback, float loopDistanceThreshold = 5.0f, bool disableTranslate = false, bool disableRotate = false)
        {
            this.filename = Path.Combine(Application.streamingAssetsPath, filename);
            if (!File.Exists(this.filename))
            {
                Debug.LogWarning("WARNING::: File: " + this.filename + " does not exitst.");
                return;
            }
            objectsToPlayback = new List<ObjectRecord>();
            this.gameObjectsToPlayback = gameObjectsToPlayback;
            this.disableTranslate = disableTranslate;
            this.disableRotate = disableRotate;
            mode = PlaybackMode.Paused;
            ReadRecord(this.filename);
            currentFrame = 0;
        }

        /// <summary>
        /// Restarts the coroutines from the current frame. Nothing starts when already on the last
        /// keyframe, so Play at the end leaves the mode Paused.
        /// </summary>
        public void Play()
        {
            // Step 1: Pause()
            if (mode != PlaybackMode.Paused)
            {
                Pause();
            }

            // Step 2: Moves object forward
            if (currentFrame < numberOfKeyFrames - 1)
            {
                mode = PlaybackMode.Play;
                for (int i = 0; i < objectsToPlayback.Count; i++)
                {
                    StartCoroutine(Move(objectsToPlayback[i]));
                }
            }            
        }

        public void Pause()
        {
            mode = PlaybackMode.Paused;
            // Stops every Move coroutine this component started, which freezes each object between
            // keyframes.
            StopAllCoroutines();
        }

        public void Restart()
        {
            Pause();
            currentFrame = 0;
            // Restart reads keyframe 0, so it needs every record to have at least one keyframe.
            foreach (ObjectRecord record in objectsToPlayback)
            {
                record.obj.transform.localPosition = record.keyFrameData[0].position;
                record.obj.transform.localRotation = record.keyFrameData[0].rotation;
                record.obj.transform.localScale = record.keyFrameData[0].scale;
            }
        }

        public void Rewind()
        {
            if (mode != PlaybackMode.Paused)
            {
                Pause();
            }
            // At frame 0 there is nothing to rewind to, and the mode stays Paused.
            if (currentFrame > 0)
            {
                mode = PlaybackMode.Rewind;
                for (int i = 0; i < objectsToPlayback.Count; i++)
                {
                    StartCoroutine(Move(objectsToPlayback[i]));
                }
            }
        }
        
        /// <summary>
        /// Jumps by whole seconds using the recorded rate and clamps to the last frame. With 20 fps
        /// and second 2, the frame moves 40 ahead, so frame 80 of 100 becomes 120 and is clamped to
        /// 99. Running coroutines are not stopped.
        /// </summary>
        public void Forward(int second)
        {
            currentFrame += (second * framesPerSecond);
            if (currentFrame >= numberOfKeyFrames)
            {
                currentFrame   = numberOfKeyFrames - 1;
            }
            for (int i = 0; i < objectsToPlayback.Count; i++)
            {
                objectsToPlayback[i].obj.transform.localPosition = objectsToPlayback[i].keyFrameData[currentFrame].position;
                objectsToPlayback[i].obj.transform.localRotation = objectsToPlayback[i].keyFrameData[currentFrame].rotation;
                objectsToPlayback[i].obj.transform.localScale    = objectsToPlayback[i].keyFrameData[currentFrame].scale;
            }
        }

        /// <summary>
        /// Moves back by second × framesPerSecond frames, clamps at frame 0, and snaps each object
        /// to that keyframe.
        /// </summary>
        public void Backward(int second)
        {
            currentFrame -= (second * framesPerSecond);
        
            if (currentFrame < 0)
            {
                currentFrame = 0;
            }

            for (int i = 0; i < objectsToPlayback.Count; i++)
            {
                objectsToPlayback[i].obj.transform.localPosition = objectsToPlayback[i].keyFrameData[currentFrame].position;
                objectsToPlayback[i].obj.transform.localRotation = objectsToPlayback[i].keyFrameData[currentFrame].rotation;
                objectsToPlayback[i].obj.transform.localScale = objectsToPlayback[i].keyFrameData[currentFrame].scale;
            }
        }
        
        /// <summary>
        /// Each step interpolates from the object's current transform toward keyframe i, then snaps
        /// exactly onto it. Stepping forward times the move by the gap from i to i+1; rewinding
        /// times it by the gap from i-1 to i. For example, timestamps 0.10 and 0.15 give a 0.05 s
        /// glide. When neither branch applies (the last frame in Play, or frame 0 in Rewind), the
        /// previous duration is reused. The loop ends once i leaves the range 0 to
        /// numberOfKeyFrames-1.
        /// </summary>
        IEnumerator Move(ObjectRecord record)
        {
            int i = currentFrame;
            isFinished = false;

            float keyFrameDur = 0;
            while (i < numberOfKeyFrames && i >= 0)
            {
                currentFrame = i;

                float timeElapsed   = 0.0f;
                Vector3 startPosition   = record.obj.transform.localPosition;
                Quaternion startRotation = record.obj.transform.localRotation;
                Vector3 startScale  = record.obj.transform.localScale;
                
                if (mode == PlaybackMode.Play && i < numberOfKeyFrames - 1)
                {
                    keyFrameDur = record.keyFrameData[i+1].keyFrame - record.keyFrameData[i].keyFrame;
                }
                else if (mode == PlaybackMode.Rewind && i > 0)
                {
                    keyFrameDur = record.keyFrameData[i].keyFrame - record.keyFrameData[i-1].keyFrame;
                }

                // A zero duration skips the glide and goes straight to the snap below.
                while (timeElapsed < keyFrameDur)
                {
                    if (!disableTranslate)
                    {
                        record.obj.transform.localPosition = Vector3.Lerp(startPosition, record.keyFrameData[i].position, timeElapsed / keyFrameDur);
                    }
                    if (!disableRotate)
                    {
                        record.obj.transform.localRotation = Quaternion.Slerp(startRotation, record.keyFrameData[i].rotation, timeElapsed / keyFrameDur);
                    }
                    // Scale is always applied; only translation and rotation can be disabled.
                    record.obj.transform.localScale    = Vector3.Lerp(startScale, record.keyFrameData[i].scale, timeElapsed / keyFrameDur);

                    timeElapsed += Time.deltaTime;
                    yield return null;
                }
                if (!disableTranslate)
                {
                    record.obj.transform.localPosition = record.keyFrameData[i].position;
                }
                if (!disableRotate)
                {
                    record.obj.transform.localRotation = record.keyFrameData[i].rotation;
                }
                record.obj.transform.localScale    = record.keyFrameData[i].scale;
                
                // Mode is read on every step, so a mode change while the coroutine runs reverses
                // its direction.
                if (mode == PlaybackMode.Rewind)
                {
                    i--;
                }
                else
                {
                    i++;
                }
            }
            // Each per-object coroutine sets this on its own, so it turns true as soon as the
            // first object reaches the end.
            isFinished = true;
            yield return null;
        }

        // Read the specified record from binary file
        private void ReadRecord(string filename)
        {
            // Layout: three Int32 values (object count, keyframe count, frames per second), then,
            // for each object, an Int32 name length, the ASCII name bytes and keyframe-count
            // fixed-size KeyFrameData blocks.
            BinaryReader reader = new BinaryReader(File.Open(filename, FileMode.Open));
            int keyFrameDataSize    = System.Runtime.InteropServices.Marshal.SizeOf(typeof(KeyFrameData));

            int numberOfObjects         = reader.ReadInt32();
            numberOfKeyFrames           = reader.ReadInt32();
            framesPerSecond             = reader.ReadInt32();
            
            // Scratch array reused for every object. Because KeyFrameData is a struct, Add stores
            // copies, so reusing the array does not alias the lists.
            KeyFrameData[] keyFrameData = new KeyFrameData[numberOfKeyFrames];
            var handle = new GCHandle();
            
            for (int i = 0; i < numberOfObjects; i++)
            {
                ObjectRecord rec;
                rec.keyFrameData    = new List<KeyFrameData>();

                // read size of name and actual name
                rec.nameSize        = reader.ReadInt32();
                byte[] bytes        = reader.ReadBytes(rec.nameSize);
                rec.name            = System.Text.Encoding.ASCII.GetString(bytes);

                // reads information for each keyframe
                for (int k = 0; k < numberOfKeyFrames; k++)
                {
                    // deserializes byte array into struct
                    handle = GCHandle.Alloc(reader.ReadBytes(keyFrameDataSize), GCHandleType.Pinned);
                    keyFrameData[k] = (KeyFrameData)System.Runtime.InteropServices.Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(KeyFrameData));
                    handle.Free();
                    rec.keyFrameData.Add(keyFrameData[k]);
                }
                rec.obj             = gameObjectsToPlayback[i];

                objectsToPlayback.Add(rec);                
            }
            reader.Close();
        }

        public bool IsFinished()
        {
            return isFinished;
        }

        public PlaybackMode GetPlaybackMode()
        {
            return mode; 
        }
    }
}
