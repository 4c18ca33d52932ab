/*
 * Reads and writes the whole list of anchor records as one JSON array in a single file, replacing
 * the file on every save. LoadAll and SaveAll mirror each other. Each record becomes an object
 * with string ids, a seven-number pose (position x, y, z, then rotation x, y, z, w), a 16-number
 * matrix and round-trip ISO 8601 timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace WorldLock
{
    /// <summary>
    /// Keeps the anchor records in a JSON file under the persistent data path. A missing or
    /// unreadable file reads as no records.
    /// </summary>
    public static class AnchorJsonStore
    {
        public static string FilePath => Path.Combine(Application.persistentDataPath, "worldlock_anchors.json");

        public static IEnumerable<AnchorRecord> LoadAll()
        {
            var records = new List<AnchorRecord>();
            if (!File.Exists(FilePath)) return records;
            try
            {
                foreach (JObject o in JArray.Parse(File.ReadAllText(FilePath)))
                {
                    // pose must hold at least seven numbers; a missing key or a shorter array
                    // throws and ends in the catch below.
                    var pose = (JArray)o["pose"];
                    // A missing matrix leaves m null, which ToMatrix later reads as identity.
                    var matrix = o["referenceFromAnchor"]?.ToObject<float[]>();
                    records.Add(new AnchorRecord
                    {
                        logicalId = Guid.Parse((string)o["logicalId"]),
                        arTrackableId = (string)o["arTrackableId"],
                        platformUuid = (string)o["platformUuid"],
                        userLabel = (string)o["userLabel"],
                        lastKnownWorldPose = new SerializablePose(
                            new Vector3((float)pose[0], (float)pose[1], (float)pose[2]),
                            new Quaternion((float)pose[3], (float)pose[4], (float)pose[5], (float)pose[6])),
                        referenceFromAnchor = new SerializableMatrix4x4 { m = matrix },
                        createdUtc = DateTime.Parse((string)o["createdUtc"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        lastUpdatedUtc = DateTime.Parse((string)o["lastUpdatedUtc"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    });
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WorldLock] Could not read anchor store " + FilePath + ": " + e.Message);
                // Clearing drops records that were already parsed, so one bad entry gives an empty
                // list rather than a partial one.
                records.Clear();
            }
            return records;
        }

        public static void SaveAll(List<AnchorRecord> records)
        {
            var array = new JArray();
            foreach (var r in records)
            {
                var p = r.lastKnownWorldPose;
                // A null matrix is written as the identity's 16 values. The "o" timestamp format
                // keeps the DateTime kind, which RoundtripKind restores when loading.
                array.Add(new JObject
                {
                    ["logicalId"] = r.logicalId.ToString(),
                    ["arTrackableId"] = r.arTrackableId,
                    ["platformUuid"] = r.platformUuid,
                    ["userLabel"] = r.userLabel,
                    ["pose"] = new JArray(p.position.x, p.position.y, p.position.z, p.rotation.x, p.rotation.y, p.rotation.z, p.rotation.w),
                    ["referenceFromAnchor"] = new JArray(r.referenceFromAnchor.m ?? SerializableMatrix4x4.FromMatrix(Matrix4x4.identity).m),
                    ["createdUtc"] = r.createdUtc.ToString("o", CultureInfo.InvariantCulture),
                    ["lastUpdatedUtc"] = r.lastUpdatedUtc.ToString("o", CultureInfo.InvariantCulture)
                });
            }
            // Creates the folder if it does not exist yet; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Overwrites the whole file, so any record not in the list is gone after the save.
            File.WriteAllText(FilePath, array.ToString());
        }
    }
}
