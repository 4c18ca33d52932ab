/*
 * Provides get and set access to position, rotation and scale, each addressed by a uint index so
 * one target can serve several transforms. Single-transform implementers such as
 * NetworkWorldspaceTransform ignore the index.
 */
using System;
using UnityEngine;
using Type = System.Type;

namespace TelneMex
{
    public interface INetworkTransformTarget
    {
        Vector3 GetPosition(uint index);
        Quaternion GetRotation(uint index);
        Vector3 GetScale(uint index);

        void SetPosition(Vector3 pos, uint index);
        void SetRotation(Quaternion rot, uint index);
        void SetScale(Vector3 scale, uint index);
        void SetTransformParent(uint parent, uint index, bool worldPositionStays = true);

        void SetTransform(Vector3 pos, Quaternion rot, Vector3 scale, uint index);
    }
}
