/*
 * Explicit numbers give each message kind that IMessage.cmd carries. The values skip 9–11, 16 and
 * 19, so reordering the members never changes any value.
 */
namespace TelneMex
{
    public enum Command {
        SetId = 1,
        RequestIdSpace = 2,
        AssignIdSpace = 3,
        Ready = 4,
        Ping = 5,
        Pong = 6,
        Time = 7,
        TypeInfo = 8,
        Delete = 12,
        Lock = 13,
        Unlock = 14,
        SetProperty = 15,
        SetOwner = 17,
        PeerMessage = 18,
        TransformUpdate = 20,
        Register = 21,
        BlobUpdate = 22,
    }
}
