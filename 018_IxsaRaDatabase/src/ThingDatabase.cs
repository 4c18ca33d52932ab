/*
 * Maps CRUD calls for one record type onto DatabaseAccess, with action words in the path: get/,
 * create/, update/ and delete/ follow the base path, and every id is followed by a slash. Results
 * arrive asynchronously through callbacks carrying the parsed object or an error message.
 */
using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Collections.Generic;

using IxsaRa.Database;

namespace IxsaRa.Database
{
    [Serializable]
    public class ThingList<T>
    {
        /// <summary>
        /// The field must be named list, because AccessGetList wraps the returned JSON array as an
        /// object with that key.
        /// </summary>
        public List<T> list = new List<T>();
    }

    public class ThingDatabase<T> where T: class
    {

        public DatabaseAccess database;
        private string basePath;

        public ThingDatabase(DatabaseAccess database, string _basePath)
        {
            this.database = database;
            this.basePath = _basePath;
        }

        public void List(System.Action<ThingList<T>, string> callback)
        {
            database.AccessGetList(basePath, callback);
        }

        public void Get(string id, System.Action<T, string> callback)
        {
            // For a base of /things/ and id 7, this requests /things/get/7/.
            database.AccessGet<T>(basePath + "get/" + id + "/", callback);
        }

        public void Add(T data, System.Action<T, string> callback)
        {
            // The object is serialized with JsonUtility and the server's response is parsed back
            // into T.
            database.AccessPost<T, T>(basePath + "create/", data, callback);
        }

        public void Update(string id, T data, System.Action<T, string> callback)
        {
            database.AccessPut<T, T>(basePath + "update/" + id + "/", data, callback);
        }


        public void Delete(string id, System.Action<string, string> callback)
        {
            database.AccessDelete(basePath + "delete/" + id + "/", callback);
        }

    }
}
