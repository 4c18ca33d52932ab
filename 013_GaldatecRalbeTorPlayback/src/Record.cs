/*
 * Samples the local position, rotation and scale of a list of GameObjects at roughly a fixed rate
 * and saves them as the binary file that the playback class reads. Initialize must come first,
 * because it builds one record per object in list order. StartRecording clears the old samples and
 * starts a coroutine that appends one keyframe per object on each sample tick. StopRecording stops
 * that coroutine and writes the header, names and keyframes to the streaming assets folder.
 * LogObjectNames reads such a file back and prints only the object names.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Galdatec.RalbeTorPlayback
{
    public class Record : MonoBehaviour
    {
        /// <summary>
        /// Must keep the same fields in the same order as the playback struct, since the raw
        /// marshalled bytes are the file format.
        /// </summary>
        private struct KeyFrameData
        {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
            public float keyFrame;
        };

        private struct ObjectRecord
        {
            public int nameSize;
            public string name;
            public List<KeyFrameData> keyFrameData;
        }

        private bool recording;
        private float nextFrame;
        private float duration;
        private string filename;
        private int numberOfObjects;
        private int numberOfKeyFrames;
        private int framesPerSecond;
        private bool firstFrame = true;
        
        private List<ObjectRecord> objects;
        private List<GameObject> gameObjectsToRecord;

        public void Initialize(string filename, List<GameObject> gameObjectsToRecord, int framesPerSecond = 20)
        {
            this.filename = Path.Combine(Application.streamingAssetsPath, filename);
            
            // Seconds between samples. For example, 20 fps gives 0.05 s.
            this.duration       = 1.0f / framesPerSecond;
            this.gameObjectsToRecord = gameObjectsToRecord;
            this.framesPerSecond = framesPerSecond;
            // Fixed here, so objects added to the list later are not written to the header, while
            // the coroutine still indexes objects by the list's current count.
            this.numberOfObjects = gameObjectsToRecord.Count;
            

            // initialize the information that will be stored and saved
            objects             = new List<ObjectRecord>();
            for (int i = 0; i < numberOfObjects; i++)
            {
                ObjectRecord record;
                record.keyFrameData = new List<KeyFrameData>();
                record.name         = gameObjectsToRecord[i].name;
                record.nameSize     = GetNameSize(record.name);
                objects.Add(record);
            }
        }

        public void StartRecording()
        {
            if (recording == false)
            {
                recording       = true;
                nextFrame       = Time.time;
                firstFrame      = true;
                numberOfKeyFrames = 0;
                foreach (ObjectRecord r in objects)
                {
                    // The lists are shared references inside the struct copies, so clearing
                    // through r empties the stored records.
                    r.keyFrameData.Clear();
                }
                StartCoroutine(RecordCoroutine());
            }
        }

        public void StopRecording()
        {
            if (recording == true)
            {
                recording       = false;
                StopAllCoroutines();

                // FileMode.Create replaces any earlier file of the same name.
                FileStream fs   = new FileStream(filename, FileMode.Create);
                // Header order (objects, keyframes, fps) must match what ReadRecord and
                // LogObjectNames read.
                fs.Write(BitConverter.GetBytes(numberOfObjects), 0, 4);
                fs.Write(BitConverter.GetBytes(numberOfKeyFrames), 0, 4);
                fs.Write(BitConverter.GetBytes(framesPerSecond), 0, 4);

                foreach (ObjectRecord r in objects)
                {
                    // size and name of object
                    byte[] bytes    = System.Text.Encoding.ASCII.GetBytes(r.name);
                    fs.Write(BitConverter.GetBytes(r.nameSize), 0, 4);
                    fs.Write(bytes, 0, bytes.Length);

                    // every key frame, write position, rotation, scale, and keyframe
                    foreach (KeyFrameData d in r.keyFrameData)
                    {
                        byte[] keyFrameData = GetBytes(d);
                        fs.Write(keyFrameData, 0, keyFrameData.Length);
                    }
                }
                fs.Close();
            }
        }
        
        /// <summary>
        /// keyFrame holds seconds since the first sample. For example, start at 10.00, then samples
        /// at 10.06 and 10.12 get 0, 0.06 and 0.12. A tick needs more than duration to pass since
        /// the last sample, so the real gap is often a little longer than 1/fps.
        /// </summary>
        IEnumerator RecordCoroutine()
        {
            float keyFrame  = 0;
            while (recording)
            {
                // if it is time to log every frame
                if (Time.time > nextFrame + duration)
                {
                    if (!firstFrame)
                    {
                        keyFrame   += (Time.time - nextFrame);
                    }
                    nextFrame       = Time.time;
                    
                    for (int i = 0; i < gameObjectsToRecord.Count; i++)
                    {
                        KeyFrameData d;
                        d.position  = gameObjectsToRecord[i].transform.localPosition;
                        d.rotation  = gameObjectsToRecord[i].transform.localRotation;
                        d.scale     = gameObjectsToRecord[i].transform.localScale;
                        d.keyFrame  = keyFrame;
                        objects[i].keyFrameData.Add(d);
                    }
                    // nextFrame was just set to Time.time, so this resets keyFrame to 0 and later
                    // ticks add the elapsed time since the previous sample.
                    if (firstFrame)
                    {
                        firstFrame  = false;
                        keyFrame    = Time.time - nextFrame;
                    }
                    numberOfKeyFrames++;
                }
                yield return null;
            }
        }

        // converts struct to an array of bytes
        private byte[] GetBytes(KeyFrameData data)
        {
            // The buffer size is the marshalled struct size, the same fixed block size the reader
            // steps by.
            int size    = System.Runtime.InteropServices.Marshal.SizeOf(typeof(KeyFrameData));
            byte[] writeBuffer = new byte[size];

            IntPtr ptr  = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            System.Runtime.InteropServices.Marshal.StructureToPtr(data, ptr, true);
            System.Runtime.InteropServices.Marshal.Copy(ptr, writeBuffer, 0, size);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

            return writeBuffer;
        }

        // retrieves the size of a string in bytes
        private int GetNameSize(string name)
        {
            // ASCII produces one byte per character, so this is the length prefix written before
            // the name.
            return System.Text.Encoding.ASCII.GetBytes(name).Length;
        }

        // helper function that prints the information for a given record file
        public void LogObjectNames(string filename)
        {
            filename = Path.Combine(Application.streamingAssetsPath, filename);
            if (!File.Exists(filename))
            {
                Debug.LogError("ERROR::: File: " + filename + " does not exits.");
                return;
            }
            BinaryReader reader     = new BinaryReader(File.Open(filename, FileMode.Open));
            int numberOfGameObjects = reader.ReadInt32();
            int numberOfKeyFrames   = reader.ReadInt32();
            int framesPerSecond     = reader.ReadInt32(); 

            int keyFrameDataSize    = System.Runtime.InteropServices.Marshal.SizeOf(typeof(KeyFrameData));
            for (int i = 0; i < numberOfGameObjects; i++)
            {
                int nameSize        = reader.ReadInt32();
                byte[] bytes        = reader.ReadBytes(nameSize);
                string name         = System.Text.Encoding.ASCII.GetString(bytes);
                Debug.Log(i + ": " + name);
                // Skips this object's keyframe block by seeking past the struct size × the
                // keyframe count, landing on the next name length.
                reader.BaseStream.Seek(keyFrameDataSize * numberOfKeyFrames, SeekOrigin.Current);
            }
            reader.Close();
        }
    }
}
