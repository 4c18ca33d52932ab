using UnityEngine;
using UnityEngine.Events; // Used for events

namespace TelneMex {
	/// <summary>
	/// Quantizes the pose and writes either absolute values or changed-only deltas against the last
	/// values sent or received. Sender and receiver must both keep their last caches in step, or
	/// deltas decode against the wrong base.
	/// </summary>
	public class NetworkTransformBase : INetworkTransform {
		/// <summary>
		/// The high-precision mode divides each precision by this factor. For example, 0.001
		/// becomes a position step of 0.000001.
		/// </summary>
		public static float highPrecisionFactor = 1000f; // Arbitrarily chosen.
		public static float positionPrecision = 0.001f;
		public static float scalePrecision = 0.0001f;
		public static float rotationPrecision = 0.001f;
        /// <summary>
        /// This is an angle in degrees, compared against Quaternion.Angle.
        /// </summary>
        public static float rotationSensitivity = 0.001f; // Rotation is only synced if it is changed by more than this angle.

		public bool highPrecision = false;
		protected NetworkObject nobj;
		protected INetworkTransformTarget target;
		protected INetworkConnection connection;

		// Used for full precision version
		Vector3Long lastPos;
		Vector3Long lastScale;
		Quaternion lastRot;
		QuaternionLong lastRot_Long;
        ushort owningClientId;

		bool teleport = false;
		bool setParent = false;
		uint parentIdToSet;

		protected uint transformIndex;

		public void Teleport() {
			teleport = true;
		}

		public void SetParent(uint parent) {
			parentIdToSet = parent;
			setParent = true;
		}

		bool onceAbsolute = true;
		public NetworkTransformBase(NetworkObject _nobj, INetworkTransformTarget _target, uint _transformIndex = 0) {
			nobj = _nobj;
			target = _target;
			transformIndex = _transformIndex;
			connection = nobj.connection;
			if (connection == null) {
				connection = NetworkConnectionBase.GetInstance();
			}
			if (nobj.id != 0) {
				connection.RegisterTransform(nobj.id, transformIndex, this);
			}

			nobj.registered.AddListener(OnObjectRegistered);
			nobj.ownershipChange.AddListener(OnOwnershipChanged);
		}
		
		private void OnObjectRegistered() {
			onceAbsolute = true;
			connection = nobj.connection; // the object's own connection (its Awake sets it after this transform was made)
			connection.RegisterTransform(nobj.id, transformIndex, this);
		}

        /// <summary>
        /// A new owner restarts the delta chain, so the next write is absolute.
        /// </summary>
        protected virtual void OnOwnershipChanged() {
            onceAbsolute = true;
			ClearHistory();
        }

        /// <summary>
        /// Resets the delta bases to the values the receiver assumes after a clear. The next write
        /// is forced to be absolute so the two sides agree again.
        /// </summary>
        public virtual void ClearNetworkState() {
			onceAbsolute = true;
			lastRot = Quaternion.identity;
			lastRot_Long = QuaternionLong.identity;
			lastPos = Vector3Long.zero;
			lastScale = Vector3Long.one;
        }

		public virtual void ClearHistory() {
			// NYI in this base class, as this class doesn't have a snapshot array.
		}

		public virtual void Update() {
		}

		public virtual void OnDestroy() {
			if (nobj.id != 0) {
				connection.UnregisterTransform(nobj.id, transformIndex, this);
			} else {
				nobj.registered.RemoveListener(OnObjectRegistered);
			}
		}

		public virtual bool WriteUpdate(NetworkWriter writer) {
			if (nobj == null) {
				return false;
			}

			// Reasons not to write:
			if (nobj.IsOwnedByMe() == false) {
				return false; // This would be we're not the owner.
			}

            if (nobj.gameObject.activeSelf == false) {
				return false;
            }

			// check if object has been spawned across network
			if (nobj.id == 0) {
				return false;
			}

			if (nobj.IsReady() == false) {
				return false;
			}


			// If we just spawned (or flashbacked, etc.) then we're writing the absolute values.
			bool absData = false;
			bool force = false;

			// A teleport or reparent forces absolute data, so the receiver never applies a delta
			// across the jump.
			if (teleport || setParent) {
				onceAbsolute = true;
			}

			if (onceAbsolute) {
				absData = true;
				force = true;
				onceAbsolute = false;
			}

			// 1. QuantKey: Initalize position key and required bool.
			Vector3Long quantPos = new Vector3Long();
			Compression.ScaleToLong(target.GetPosition(transformIndex), highPrecision ? positionPrecision / highPrecisionFactor : positionPrecision, out quantPos);

			// Initalize rotation key and required bool.
			Quaternion rot = target.GetRotation(transformIndex);
			QuaternionLong longRot = new QuaternionLong();
			// The long form of rotation always uses the high-precision step, whatever
			// highPrecision is set to.
			Compression.ScaleToLong(rot, rotationPrecision / highPrecisionFactor, out longRot);

			// Allocate scale key and bool.
			Vector3Long quantScale = new Vector3Long();
			Compression.ScaleToLong(target.GetScale(transformIndex), highPrecision ? scalePrecision / highPrecisionFactor : scalePrecision, out quantScale);

			// 3. Include changed bools.
			bool changedPos = force || quantPos != lastPos;
			// Rotation is compared as an angle rather than by quantized key, so small drift below
			// the sensitivity threshold is never sent.
			bool changedRot = force || Quaternion.Angle(lastRot, rot) > rotationSensitivity; // Allow angle update to be in deg.
			bool changedScale = force || quantScale != lastScale;


			// Because && binds tighter than ||, this reads as (highPrecision && changedPos) ||
			// changedScale.
			if (highPrecision && changedPos || changedScale) {
				changedRot = true;
			}
			// Header bits: 0x01 position, 0x02 rotation, 0x04 scale, 0x08 absolute, 0x10 teleport,
			// 0x20 parent, 0x40 high precision. ReadUpdate and IgnoreUpdate decode them in the
			// same order.
			byte header = 0x00;
			if (changedPos) { header |= 0x01; }
			if (changedRot) { header |= 0x02; }
			if (changedScale) { header |= 0x04; }
			if (teleport) { header |= 0x10; }
			if (setParent) { header |= 0x20; }

			if (header == 0x00) {
				return false; // If there's nothing to update, don't bother - return empty/false.
			}

			// The precision and absolute bits are added only after the empty check, so they alone
			// never cause a packet to be sent.
			if (highPrecision) {
				header |= 0x40;
			}

			if (absData) {
				header |= 0x08;
			}

			// Write packet - Header, ID
			Compression.CompressVarUInt(writer, nobj.id);
			Compression.CompressVarUInt(writer, transformIndex);
			writer.WriteByte(header);


			if (absData) {
				if (changedPos) { writer.WriteVector3Long(quantPos); }
				if (changedRot) { 
					if (highPrecision) {
						writer.WriteQuaternionLong(longRot);
					} else {
						writer.WriteUInt(Compression.CompressQuaternion(rot));
					}
				}
				if (changedScale) { writer.WriteVector3Long(quantScale); }
			} else {
				// Deltas are taken against lastPos, which the receiver must also hold, so every
				// delta write must be read by that receiver.
				if (changedPos) { DeltaCompression.Compress(writer, lastPos, quantPos); }
				if (changedRot) {
					if (highPrecision) {
						writer.WriteQuaternionLong(longRot);
					} else {
						writer.WriteUInt(Compression.CompressQuaternion(rot));
					}
				}
				if (changedScale) { DeltaCompression.Compress(writer, lastScale, quantScale); }
			}

			if (setParent) {
				Compression.CompressVarUInt(writer, parentIdToSet);
				setParent = false;
			}

			// Update Cache
			lastPos = quantPos;
			lastRot = rot;
			lastScale = quantScale;
			teleport = false;

			return true;
		}

		// Just a version of the above function that sends the whole transform at once (so we can put it in the spawn packet). I wish there was a way to combine these, but not so far.
		public void Write(NetworkWriter writer) {
			// This layout is transformIndex, precision flag, position, rotation, scale, parent id.
			// It must match Read field for field, except that the index is consumed before Read is
			// called.
			Compression.CompressVarUInt(writer, transformIndex);
			writer.WriteBool(highPrecision);
			
			// 1. QuantKey: Initalize position book and required bool.
			Vector3Long quantPos;
			Compression.ScaleToLong(target.GetPosition(transformIndex), highPrecision ? positionPrecision / highPrecisionFactor : positionPrecision, out quantPos); // Out ref the prim types.

			writer.WriteVector3Long(quantPos);

			lastPos = quantPos;

			// Initalize rotation key
			Quaternion rot = target.GetRotation(transformIndex);
			QuaternionLong longRot;
			Compression.ScaleToLong(rot, rotationPrecision / highPrecisionFactor, out longRot);
			lastRot = rot;

			if (highPrecision) {
				writer.WriteQuaternionLong(longRot);
			} else {
				writer.WriteUInt(Compression.CompressQuaternion(rot));
			}

			// Allocate scale key and bool.
			Vector3Long quantScale;
			Compression.ScaleToLong(target.GetScale(transformIndex), highPrecision ? scalePrecision / highPrecisionFactor : scalePrecision, out quantScale);

			writer.WriteVector3Long(quantScale);
			lastScale = quantScale;

			Compression.CompressVarUInt(writer, parentIdToSet);
		}

		// This is meant to process data received back from the server. However, we should not be processing our own data
		public void ReadUpdate(NetworkReader reader, double time, ushort clientId) {

			// Check header
			byte header = reader.ReadByte();
			bool changedPos = (header & 0b_0000_0001) != 0;
			bool changedRot = (header & 0b_0000_0010) != 0;
			bool changedScale = (header & 0b_0000_0100) != 0;
			bool absData = (header & 0b_0000_1000) != 0;
			bool teleport = (header & 0b_0001_0000) != 0;
			bool setParent = (header & 0b_0010_0000) != 0;
			bool highPrecision = (header & 0b_0100_0000) != 0;

			bool discard = false;

			// if id is different, switch to ignore?
			if(clientId != owningClientId) {
				// A different sender is accepted only on an absolute packet, since its deltas
				// could not be decoded against our base.
				if (absData == true) { // If it's got absData, assume it's the first message after a client change. Otherwise it'll be too hard to track (which might lead to issues).
                    if (owningClientId != 0) { // If we had a previous owner, we must switch to the new owner and ignore the history (clear it), unless owningClientId is zero in which we dont need to do a thing.
						ClearNetworkState();
					}
					owningClientId = clientId; // Set client.
                } else {
					Debug.Log("Ignoring transform update from " + clientId);
					// Discarded packets are still read in full so the reader stays aligned with
					// the following data, but the caches are left untouched.
					discard = true;
				}
			}

			// Discard new, valid data if it's not from our authorized client.

			// Read position data
			Vector3 position;
			if (changedPos) {
				// A delta is decoded against lastPos, so this depends on the sender's cache having
				// matched ours.
				Vector3Long vecLong = absData ? reader.ReadVector3Long() : DeltaCompression.Decompress(reader, lastPos);
				if (!discard) {
					lastPos = vecLong;
				}

				position = Compression.ScaleToFloat(vecLong, positionPrecision / (highPrecision ? highPrecisionFactor : 1f));
			} else {
				position = Compression.ScaleToFloat(lastPos, positionPrecision / (highPrecision ? highPrecisionFactor : 1f));
			}
			
			Quaternion rotation;
			if (changedRot) {
				if (highPrecision) {
					rotation = Compression.ScaleToFloat(reader.ReadQuaternionLong(), rotationPrecision / highPrecisionFactor);
				} else {
					rotation = Compression.DecompressQuaternion(reader.ReadUInt());
				}
				if (!discard) {
					lastRot = rotation;
				}
			} else {
				rotation = lastRot;
			}

			// Read scale data

			Vector3 scale;
			if (changedScale) {
				Vector3Long vecLong = absData ? reader.ReadVector3Long() : DeltaCompression.Decompress(reader, lastScale);

				if (!discard) {
					lastScale = vecLong;
				}

				scale = Compression.ScaleToFloat(vecLong, scalePrecision / (highPrecision ? highPrecisionFactor : 1f));
			} else {
				scale = Compression.ScaleToFloat(lastScale, scalePrecision / (highPrecision ? highPrecisionFactor : 1f));
			}

			if (setParent) {
				uint v = (uint)Compression.DecompressVarUInt(reader);
				if (!discard) {
					target.SetTransformParent(v, transformIndex, false);
					// A new parent changes the space the pose is expressed in, so old snapshots
					// would interpolate in the wrong frame.
					ClearHistory(); // In case the parent's snapshots are already loaded and it doesn't support position/rotation reset.
				}
			}

			if (!discard) {
				// A reparent is treated like a teleport, so the object snaps instead of blending
				// between parents.
				ApplyFromNetwork(time, position, rotation, scale, teleport || setParent);
			}
		}

		// Just a version of the above function that sends the whole transform at once (so we can put it in the spawn packet). I wish there was a way to combine these, but not so far.
		public void Read(NetworkReader reader, double time, ushort clientId) {

			bool highPrecision = reader.ReadBool();

			// 1. QuantKey: Initalize position book and required bool.
			Vector3Long vecLong = reader.ReadVector3Long();
			Vector3 position = Compression.ScaleToFloat(vecLong, positionPrecision / (highPrecision ? highPrecisionFactor : 1f));

			// Initalize rotation key
			Quaternion rotation = Quaternion.identity;
			if (highPrecision) {
				QuaternionLong longRot = reader.ReadQuaternionLong();
				rotation = Compression.ScaleToFloat(longRot, rotationPrecision / highPrecisionFactor);
				lastRot_Long = longRot;
				lastRot = rotation;
			} else {
				rotation = Compression.DecompressQuaternion(reader.ReadUInt());
				lastRot = rotation;
			}

			// Allocate scale key and bool.
			Vector3Long vecLong2 = reader.ReadVector3Long();
			Vector3 scale = Compression.ScaleToFloat(vecLong2, scalePrecision / (highPrecision ? highPrecisionFactor : 1f));

			uint parentObject = (uint)Compression.DecompressVarUInt(reader);

			if (parentObject != 0) {
				target.SetTransformParent(parentObject, transformIndex, false);
			}

			owningClientId = clientId;

			// The caches are set after the apply; rotation was already cached above.
			ApplyFromNetwork(time, position, rotation, scale, true);

			lastPos = vecLong;
			lastScale = vecLong2;
		}

		/// <summary>
		/// Consumes one update without applying it, to keep the stream aligned. The header layout
		/// must match WriteUpdate.
		/// </summary>
		public static void IgnoreUpdate(NetworkReader reader) {
			// Check header
			byte header = reader.ReadByte();
			bool changedPos = (header & 0b_0000_0001) != 0;
			bool changedRot = (header & 0b_0000_0010) != 0;
			bool changedScale = (header & 0b_0000_0100) != 0;
			bool setParent = (header & 0b_0010_0000) != 0;
			bool highPrecision = (header & 0b_0100_0000) != 0;

			if (changedPos) {
				Vector3Long vecLong = reader.ReadVector3Long();
			}

			if (changedRot) {
				if (highPrecision) {
					reader.ReadQuaternionLong();
				} else {
					reader.ReadUInt();
				}
			}

			if (changedScale) {
				Vector3Long vecLong2 = reader.ReadVector3Long();
			}

			if (setParent) {
				uint v = (uint)Compression.DecompressVarUInt(reader);
			}
		}

		protected virtual void ApplyFromNetwork(double time, Vector3 pos, Quaternion rot, Vector3 scale, bool teleport) {
			ApplyToObject(time, pos, rot, scale);
		}

		protected void ApplyToObject(double time, Vector3 pos, Quaternion rot, Vector3 scale) {
			target.SetPosition(pos, transformIndex);
			target.SetRotation(rot, transformIndex);
			target.SetScale(scale, transformIndex);
		}

		public virtual void ApplyOffset(Matrix4x4 offsetMatrix) {
		}
	}
}
