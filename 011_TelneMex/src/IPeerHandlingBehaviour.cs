/*
 * Registers listeners for peers joining and leaving and reports those events. Joined listeners
 * receive a Peer and left listeners an int, while PeerLeft itself takes a ushort id.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex
{
    public interface IPeerHandlingBehaviour
    {
        void AddPeerJoinedListener(UnityAction<Peer> action);
        void RemovePeerJoinedListener(UnityAction<Peer> action);

        void AddPeerLeftListener(UnityAction<int> action);
        void RemovePeerLeftListener(UnityAction<int> action);

        void PeerJoined(Peer peer, ushort id);
        void PeerIdChanged(Peer peer, ushort oldId, ushort newId);

        void PeerLeft(ushort id);
    }
}
