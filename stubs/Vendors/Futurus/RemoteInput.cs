// Stand-in for the Futurus RemoteInput plug-in: an input module that keeps one event record per registered remote pointer; the last raycast result is what the host reports.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Futurus.RemoteInput
{
    [Flags]
    public enum ButtonDeltaState { NoChange = 0, Pressed = 1, Released = 2 }

    public interface IRemoteInputProvider
    {
        Transform transform { get; }
        bool SelectDown { get; }
        ButtonDeltaState SelectDelta { get; set; }
    }

    public class RemoteInputEventData : PointerEventData
    {
        public readonly IRemoteInputProvider provider;
        public RaycastResult LastRaycastResult;
        public bool SelectDown { get; private set; }

        public RemoteInputEventData(EventSystem eventSystem, IRemoteInputProvider provider) : base(eventSystem) { this.provider = provider; }

        /// <summary>Takes the provider's select state for this frame.</summary>
        public void UpdateFromRemote() => SelectDown = provider.SelectDown;
    }

    public class RemoteInputModule : BaseInputModule
    {
        readonly Dictionary<IRemoteInputProvider, RemoteInputEventData> records = new Dictionary<IRemoteInputProvider, RemoteInputEventData>();

        public void SetRegistration(IRemoteInputProvider provider)
        {
            if (!records.ContainsKey(provider)) records[provider] = new RemoteInputEventData(EventSystem.current, provider);
        }

        public void Deregister(IRemoteInputProvider provider) => records.Remove(provider);

        public RemoteInputEventData GetRemoteInputEventData(IRemoteInputProvider provider)
        {
            SetRegistration(provider);
            return records[provider];
        }
    }

    /// <summary>Stand-in for the plug-in's sample sender: a remote pointer whose select button a script presses.</summary>
    public class ExampleRemoteInputSender : MonoBehaviour
    {
        public bool SelectDown { get; set; }
    }
}
