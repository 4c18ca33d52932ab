/*
 * Maps list, get, add, update and delete for one record type onto the authorized REST calls of a
 * DatabaseAccess, using ids as path segments under a fixed base path. Every call is asynchronous
 * and reports through a callback that receives the parsed result or an error message.
 */
using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Collections.Generic;

using IxsaRa.Database;

namespace IxsaRa.Database
{
    [System.Serializable]
    public class RESTObjectList<T>
    {
        /// <summary>
        /// The field must be named list, because AccessGetList wraps the returned JSON array as an
        /// object with that key.
        /// </summary>
        public List<T> list = new List<T>();
    }


    public class RESTDatabase<T> where T: class
    {

        public DatabaseAccess database;
        private string basePath;

        /// <summary>
        /// Ids are appended directly after basePath, so a base of /items/ and id 7 give /items/7/.
        /// </summary>
        public RESTDatabase(DatabaseAccess database, string _basePath)
        {
            this.database = database;
            this.basePath = _basePath;
        }

        public void List(System.Action<RESTObjectList<T>, string> callback)
        {
            database.AccessGetList(basePath, callback);
        }

        public void Get(string id, System.Action<T, string> callback)
        {
            database.AccessGet<T>(basePath + id + "/", callback);
        }

        public void Add(T data, System.Action<T, string> callback)
        {
            database.AccessPost<T, T>(basePath, data, callback);
        }

        public void Update(string id, T data, System.Action<T, string> callback)
        {
            database.AccessPut<T, T>(basePath + id + "/", data, callback);
        }


        public void Delete(string id, System.Action<string, string> callback)
        {
            database.AccessDelete(basePath + id + "/", callback);
        }

    }
}
