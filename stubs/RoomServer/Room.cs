// Room state of the room-server stand-in: clients, objects with their owner, locker, transforms and
// property values, types announced by the clients, and the rules for relaying each message.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxsaRa.RoomServer
{
    /// <summary>Persistence levels as the client's PersistenceLevel enum numbers them (low 4 bits of the mask).</summary>
    static class Persistence
    {
        public const byte Scene = 1, Session = 2, Persistent = 3;

        /// <summary>Scene, Session and Persistent objects outlive their owner's connection; all else goes with it.</summary>
        public static bool OutlivesOwner(byte level) => level == Scene || level == Session || level == Persistent;
    }

    sealed class TransformState
    {
        public uint index;
        public bool highPrecision;
        public long[] position = new long[3];
        public uint packedRotation;
        public long[] longRotation = { 0, 0, 0, 1 };
        public long[] scale = { 1, 1, 1 };
        public uint parent;
    }

    sealed class PropertyType
    {
        public string name;
        public string typeName;
        public byte aggregate; // 0 none, 1 SUM, 2 Or
    }

    sealed class RoomObject
    {
        public uint id;
        public string name;
        public string typeName;
        public byte level;
        public bool linked;
        public ushort owner;
        public ushort locker;
        public double transformTime;
        public SortedDictionary<uint, TransformState> transforms = new SortedDictionary<uint, TransformState>();
        /// <summary>The property part of the Register (index+value pairs, opaque here).</summary>
        public byte[] registeredProperties = new byte[0];
        /// <summary>Latest value per property index from SetProperty, raw.</summary>
        public SortedDictionary<ushort, byte[]> properties = new SortedDictionary<ushort, byte[]>();
        /// <summary>Aggregate properties: each client's contribution, raw.</summary>
        public Dictionary<ushort, Dictionary<ushort, byte[]>> contributions = new Dictionary<ushort, Dictionary<ushort, byte[]>>();
    }

    sealed class Room
    {
        public readonly string name;
        public readonly List<ClientConnection> clients = new List<ClientConnection>();
        public readonly Dictionary<uint, RoomObject> objects = new Dictionary<uint, RoomObject>();
        public readonly Dictionary<string, uint> linkedByName = new Dictionary<string, uint>();
        public readonly Dictionary<string, List<PropertyType>> types = new Dictionary<string, List<PropertyType>>();
        readonly RoomServerHost host;

        public Room(string name, RoomServerHost host) { this.name = name; this.host = host; }

        ClientConnection Client(ushort id) => clients.FirstOrDefault(c => c.id == id);

        void ToOthers(ClientConnection sender, byte[] frame)
        {
            foreach (var c in clients) if (c != sender) c.Send(frame);
        }

        void ToAll(byte[] frame)
        {
            foreach (var c in clients) c.Send(frame);
        }

        // ---- joining and leaving ----

        public void Join(ClientConnection client)
        {
            clients.Add(client);
            client.Send(new WireWriter(Command.SetId).UShort(client.id).ToArray());
            client.Send(AssignIdSpace(32));
            // A late joiner gets every live object as it stands now, then Ready.
            foreach (var o in objects.Values.OrderBy(o => o.id)) SendState(client, o);
            client.Send(new WireWriter(Command.Ready).ToArray());
            client.Send(new WireWriter(Command.Time).Double(host.Now).ToArray());
        }

        public void Leave(ClientConnection client)
        {
            if (!clients.Remove(client)) return;
            foreach (var o in objects.Values.ToList())
            {
                bool changedAggregate = false;
                foreach (var perClient in o.contributions.Values) changedAggregate |= perClient.Remove(client.id);
                if (changedAggregate)
                    foreach (var index in o.contributions.Keys.ToList()) ToAll(AggregateFrame(o, index));
                if (o.locker == client.id)
                {
                    o.locker = 0;
                    ToAll(new WireWriter(Command.Unlock).VarUInt(o.id).ToArray());
                }
                if (o.owner != client.id) continue;
                if (o.linked || Persistence.OutlivesOwner(o.level))
                {
                    o.owner = 0;
                    continue;
                }
                RemoveObject(o);
                ToAll(new WireWriter(Command.Delete).VarUInt(o.id).ToArray());
            }
            // The session ends with its last client; only Persistent objects stay.
            if (clients.Count == 0)
                foreach (var o in objects.Values.ToList())
                    if (o.level != Persistence.Persistent) RemoveObject(o);
        }

        void RemoveObject(RoomObject o)
        {
            objects.Remove(o.id);
            if (o.linked && o.name != null && linkedByName.TryGetValue(o.name, out uint id) && id == o.id) linkedByName.Remove(o.name);
        }

        byte[] AssignIdSpace(byte size)
        {
            uint start = host.TakeIds(size);
            return new WireWriter(Command.AssignIdSpace).VarUInt(start).Byte(size).ToArray();
        }

        // ---- incoming frames ----

        public void Handle(ClientConnection sender, byte[] frame)
        {
            var r = new WireReader(frame);
            var command = (Command)r.Byte();
            switch (command)
            {
                case Command.RequestIdSpace:
                    sender.Send(AssignIdSpace(r.Byte()));
                    break;
                case Command.Ping:
                    sender.Send(new WireWriter(Command.Pong).UInt(r.UInt()).ToArray());
                    break;
                case Command.Pong:
                    break;
                case Command.TypeInfo:
                    HandleTypeInfo(r);
                    break;
                case Command.Register:
                    HandleRegister(sender, r);
                    break;
                case Command.Delete:
                    {
                        uint id = r.ObjectId();
                        if (!objects.TryGetValue(id, out var o)) break;
                        RemoveObject(o);
                        ToOthers(sender, frame);
                        break;
                    }
                case Command.Lock:
                    HandleLock(sender, r.ObjectId());
                    break;
                case Command.Unlock:
                    {
                        uint id = r.ObjectId();
                        if (!objects.TryGetValue(id, out var o) || o.locker != sender.id) break;
                        o.locker = 0;
                        ToAll(frame);
                        break;
                    }
                case Command.SetOwner:
                    HandleSetOwner(sender, r.ObjectId(), r.UShort());
                    break;
                case Command.SetProperty:
                    HandleSetProperty(sender, r.ObjectId(), r.UShort(), r.Rest());
                    break;
                case Command.PeerMessage:
                    {
                        ushort target = r.UShort();
                        string text = r.String();
                        Client(target)?.Send(new WireWriter(Command.PeerMessage).UShort(sender.id).String(text).ToArray());
                        break;
                    }
                case Command.TransformUpdate:
                    HandleTransformUpdate(sender, r, frame);
                    break;
                case Command.BlobUpdate:
                    {
                        uint id = r.ObjectId();
                        if (objects.ContainsKey(id)) ToOthers(sender, frame);
                        break;
                    }
                default:
                    throw new InvalidOperationException("unknown command " + (byte)command);
            }
        }

        void HandleTypeInfo(WireReader r)
        {
            string typeName = r.String() ?? "";
            int count = (int)r.VarUInt();
            var list = new List<PropertyType>();
            for (int i = 0; i < count; i++)
                list.Add(new PropertyType { name = r.String(), typeName = r.String(), aggregate = r.Byte() });
            types[typeName] = list;
        }

        void HandleRegister(ClientConnection sender, WireReader r)
        {
            uint id = r.ObjectId();
            string name = r.String();
            string typeName = r.String();
            byte mask = r.Byte();
            bool hasOwner = (mask & 0x80) != 0, hasLock = (mask & 0x40) != 0, linked = (mask & 0x20) != 0;
            if (hasOwner) r.UShort();
            if (hasLock) r.UShort();
            var o = new RoomObject { id = id, name = name, typeName = typeName, level = (byte)(mask & 0x0f), linked = linked };
            o.owner = hasOwner ? sender.id : (ushort)0;
            o.locker = hasLock ? sender.id : (ushort)0;
            ReadTransforms(r, o);
            o.registeredProperties = r.Rest();

            if (linked)
            {
                // Linking by name: the first client to link a name creates the object (and owns it);
                // later ones get the object as it stands, with its id.
                if (name != null && linkedByName.TryGetValue(name, out uint existing) && objects.TryGetValue(existing, out var known))
                {
                    if (known.owner == 0 || Client(known.owner) == null) known.owner = sender.id;
                    SendState(sender, known);
                    return;
                }
                o.id = host.TakeIds(1);
                o.owner = sender.id;
                objects[o.id] = o;
                if (name != null) linkedByName[name] = o.id;
                // The linker holds these values already (and may have changed them since it sent
                // them): the reply gives it the id only, not its own values back.
                sender.Send(RegisterFrame(o, false));
                return;
            }
            if (id == 0) throw new InvalidOperationException("register without id");
            objects[id] = o;
            ToOthers(sender, RegisterFrame(o));
        }

        void HandleLock(ClientConnection sender, uint id)
        {
            if (!objects.TryGetValue(id, out var o)) return;
            if (o.locker != 0 && o.locker != sender.id && Client(o.locker) != null)
            {
                // Held by someone else: tell the asker who holds it.
                sender.Send(new WireWriter(Command.Lock).VarUInt(id).UShort(o.locker).ToArray());
                return;
            }
            o.locker = sender.id;
            ToAll(new WireWriter(Command.Lock).VarUInt(id).UShort(sender.id).ToArray());
        }

        void HandleSetOwner(ClientConnection sender, uint id, ushort owner)
        {
            if (!objects.TryGetValue(id, out var o)) return;
            if (o.locker != 0 && o.locker != owner)
            {
                sender.Send(new WireWriter(Command.SetOwner).VarUInt(id).UShort(o.owner).ToArray());
                return;
            }
            o.owner = owner;
            ToOthers(sender, new WireWriter(Command.SetOwner).VarUInt(id).UShort(owner).ToArray());
        }

        PropertyType TypeOf(RoomObject o, ushort index)
        {
            if (o.typeName == null || !types.TryGetValue(o.typeName, out var list) || index >= list.Count) return null;
            return list[index];
        }

        void HandleSetProperty(ClientConnection sender, uint id, ushort index, byte[] value)
        {
            if (!objects.TryGetValue(id, out var o)) return;
            var type = TypeOf(o, index);
            if (type != null && type.aggregate != 0 && Aggregates.CanCombine(type))
            {
                if (!o.contributions.TryGetValue(index, out var perClient)) o.contributions[index] = perClient = new Dictionary<ushort, byte[]>();
                perClient[sender.id] = value;
                ToAll(AggregateFrame(o, index));
                return;
            }
            o.properties[index] = value;
            ToOthers(sender, PropertyFrame(id, index, value));
        }

        byte[] AggregateFrame(RoomObject o, ushort index)
        {
            var type = TypeOf(o, index);
            byte[] combined = Aggregates.Combine(type, o.contributions[index].Values);
            return PropertyFrame(o.id, index, combined);
        }

        static byte[] PropertyFrame(uint id, ushort index, byte[] value) =>
            new WireWriter(Command.SetProperty).VarUInt(id).UShort(index).Bytes(value).ToArray();

        /// <summary>The Register of an object as it stands: the client makes the object ready right after reading
        /// it, so the Register carries the current property values, not only those it was registered with.</summary>
        void SendState(ClientConnection client, RoomObject o)
        {
            client.Send(RegisterFrame(o));
        }

        byte[] RegisterFrame(RoomObject o, bool withProperties = true)
        {
            byte mask = (byte)(o.level & 0x0f);
            if (o.owner != 0) mask |= 0x80;
            if (o.locker != 0) mask |= 0x40;
            if (o.linked) mask |= 0x20;
            var w = new WireWriter(Command.Register).VarUInt(o.id).String(o.name).String(o.typeName).Byte(mask);
            if (o.owner != 0) w.UShort(o.owner);
            if (o.locker != 0) w.UShort(o.locker);
            w.VarUInt((ulong)o.transforms.Count);
            if (o.transforms.Count > 0)
            {
                w.Double(o.transformTime);
                foreach (var t in o.transforms.Values)
                {
                    w.VarUInt(t.index).Byte((byte)(t.highPrecision ? 1 : 0));
                    foreach (long v in t.position) w.VarInt(v);
                    if (t.highPrecision) foreach (long v in t.longRotation) w.VarInt(v);
                    else w.UInt(t.packedRotation);
                    foreach (long v in t.scale) w.VarInt(v);
                    w.VarUInt(t.parent);
                }
            }
            if (!withProperties) return w.ToArray();
            w.Bytes(o.registeredProperties);
            // Values set since the registration follow as further index/value pairs (as the client writes them in a
            // Register); the client reads the pairs in order, so the latest value of each property wins.
            foreach (var p in o.properties) w.VarUInt(p.Key).Bytes(p.Value);
            foreach (var index in o.contributions.Keys) w.VarUInt(index).Bytes(Aggregates.Combine(TypeOf(o, index), o.contributions[index].Values));
            return w.ToArray();
        }

        // ---- transforms ----

        static void ReadTransforms(WireReader r, RoomObject o)
        {
            ulong count = r.VarUInt();
            if (count == 0) return;
            o.transformTime = r.Double();
            for (ulong i = 0; i < count; i++)
            {
                var t = new TransformState { index = (uint)r.VarUInt(), highPrecision = r.Byte() != 0 };
                for (int k = 0; k < 3; k++) t.position[k] = r.VarInt();
                if (t.highPrecision) for (int k = 0; k < 4; k++) t.longRotation[k] = r.VarInt();
                else t.packedRotation = r.UInt();
                for (int k = 0; k < 3; k++) t.scale[k] = r.VarInt();
                t.parent = (uint)r.VarUInt();
                o.transforms[t.index] = t;
            }
        }

        /// <summary>
        /// Keeps each transform's last absolute quantized pose (deltas applied the way the receivers
        /// apply them), so a late joiner gets a pose that the owner's next deltas fit onto. The frame
        /// itself goes to the others unchanged.
        /// </summary>
        void HandleTransformUpdate(ClientConnection sender, WireReader r, byte[] frame)
        {
            r.UShort();
            double time = r.Double();
            while (r.Remaining > 0)
            {
                uint objectId = (uint)r.VarUInt();
                uint index = (uint)r.VarUInt();
                byte header = r.Byte();
                bool pos = (header & 0x01) != 0, rot = (header & 0x02) != 0, scale = (header & 0x04) != 0;
                bool abs = (header & 0x08) != 0, parent = (header & 0x20) != 0, high = (header & 0x40) != 0;
                objects.TryGetValue(objectId, out var o);
                TransformState t = null;
                if (o != null && o.owner == sender.id && !o.transforms.TryGetValue(index, out t) && abs)
                    o.transforms[index] = t = new TransformState { index = index };
                if (t != null && abs) t.highPrecision = high;
                if (pos) ReadVector(r, t?.position, abs);
                if (rot)
                {
                    if (high)
                    {
                        long[] q = { r.VarInt(), r.VarInt(), r.VarInt(), r.VarInt() };
                        if (t != null) t.longRotation = q;
                    }
                    else
                    {
                        uint packed = r.UInt();
                        if (t != null) t.packedRotation = packed;
                    }
                }
                if (scale) ReadVector(r, t?.scale, abs);
                if (parent)
                {
                    uint p = (uint)r.VarUInt();
                    if (t != null) t.parent = p;
                }
                if (t != null) o.transformTime = time;
            }
            ToOthers(sender, frame);
        }

        static void ReadVector(WireReader r, long[] target, bool absolute)
        {
            long x = r.VarInt(), y = r.VarInt(), z = r.VarInt();
            if (target == null) return;
            if (absolute) { target[0] = x; target[1] = y; target[2] = z; }
            else { target[0] += x; target[1] += y; target[2] += z; }
        }
    }
}
