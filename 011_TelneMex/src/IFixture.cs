/*
 * Each member here matches one that a Unity Component already has, so a MonoBehaviour satisfies
 * this interface without extra code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TelneMex
{
    public interface IFixture
    {
        GameObject gameObject { get; }
        Transform transform { get; }
        string name { get; set; }
        T GetComponent<T>();
        T[] GetComponents<T>();
    }

}
