// Stand-in for the XR Interaction Toolkit interaction interfaces (Unity package com.unity.xr.interaction.toolkit): plain.
namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    /// <summary>
    /// XRI's interface also has events and interaction-layer members. This one exposes only
    /// transform.
    /// </summary>
    public interface IXRInteractor
    {
        Transform transform { get; }
    }

    public interface IXRHoverInteractor : IXRInteractor { }

    public interface IXRSelectInteractor : IXRInteractor { }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public interface IXRInteractable
    {
        Transform transform { get; }
    }

    public interface IXRHoverInteractable : IXRInteractable { }

    public interface IXRSelectInteractable : IXRInteractable { }
}
