/*
 * Binary form of PeerStatusKVP: the client id, then the status as one byte. String and JSON forms
 * come from AbstractJsonSerializer.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelneMex {
    public class PeerStatusKVPSerializer : AbstractJsonSerializer<PeerStatusKVP> {
        public override void write(NetworkWriter writer, PeerStatusKVP value) {
            writer.WriteClientId(value.id);
            writer.WriteByte(Convert.ToByte(value.status));
        }

        public override PeerStatusKVP read(NetworkReader reader) {
            // Reads the fields in the order write put them; the byte is cast to PeerStatus without
            // checking that it is a defined member.
            return new PeerStatusKVP(reader.ReadClientId(), ((PeerStatus)Enum.ToObject(typeof(PeerStatus), reader.ReadByte())));
        }
    }
}
