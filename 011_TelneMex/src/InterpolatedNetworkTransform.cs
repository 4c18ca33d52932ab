using System.Collections.Generic;
using UnityEngine;

namespace TelneMex {

	/* InterpolatedNetworkTransform
	 *
	 * Renders objects in the past using snapshot interpolation.
	 */
	public class InterpolatedNetworkTransform : NetworkTransformBase {
		/// <summary>
		/// Buffer limits and timing for snapshot interpolation. The static fields are shared by
		/// every instance, while the instance members are read through the static settings object.
		/// </summary>
		public class Settings {
			public static int snapshotBufferSizeLimit = 100;
			public static int bufferLimit = 32;
			public static float timelineOffset = 0.15f;
			/// <summary>
			/// Shifts remote timestamps later by the extra send intervals. With a multiplier of 1
			/// this is zero; with sendInterval 0.05 and a multiplier of 3 it is 0.1 seconds.
			/// </summary>
			public double timeStampAdjustment => NetworkConnectionBase.sendInterval * (NetworkConnectionBase.sendIntervalMultiplier - 1);
			public float onlySyncOnChangeCorrectionMultiplier = 2f;
		}
		public static Settings settings = new Settings();

		/* Structure
		 * 
		 * This is a seperate, autonomous system that takes the latest value from the embedded NetworkTransformBase,
		 * passes it to snapshots, and sends the new value back to the NetworkTransformBase.
		 *
		 */
		public readonly SortedList<double, TransformSnapshot> snapshots = new SortedList<double, TransformSnapshot>(16);

		public InterpolatedNetworkTransform(NetworkObject nobj, INetworkTransformTarget target, uint transformIndex = 0) : base(nobj, target, transformIndex) { }

		// Maintenence ==============================
		protected void AddSnapshot(
			SortedList<double, TransformSnapshot> snapshots, // snapshot buffer
			double timeStamp, // remoteTimeStamp from server
			Vector3? position,
			Quaternion? rotation,
			Vector3? scale)
		{

			// take the value from the last snapshot if parameter is null
			if (position == null) {
				// With an empty buffer the null stays null, and the .Value read below throws. A
				// changed-only update must therefore never arrive before a snapshot exists.
				position = snapshots.Count > 0 ? snapshots.Values[snapshots.Count - 1].position : position;
			}
			if (rotation == null) {
				rotation = snapshots.Count > 0 ? snapshots.Values[snapshots.Count - 1].rotation : rotation;
			}
			if (scale == null) {
				scale = snapshots.Count > 0 ? snapshots.Values[snapshots.Count - 1].scale : scale;
			}

			// add a snapshot to buffer
			SnapshotInterpolation.InsertIfNotExists(
				snapshots, Settings.bufferLimit,
				new TransformSnapshot(
					timeStamp,
					NetworkConnectionBase.now,
					position.Value, rotation.Value, scale.Value));
		}


		// sync ===========================================
		protected virtual void Sync(double remoteTimeStamp, Vector3 position, Quaternion rotation, Vector3 scale) {
			// received state will be added to snapshot.
			if (snapshots.Count >= Settings.snapshotBufferSizeLimit) return;

			// rewrite the history if the only snapshot is too old
			if (NeedsCorrection(snapshots, remoteTimeStamp, NetworkConnectionBase.sendInterval * NetworkConnectionBase.sendIntervalMultiplier, settings.onlySyncOnChangeCorrectionMultiplier)) {
				// With a single snapshot older than the tolerance, interpolating from it would
				// sweep across the whole gap. The buffer is reset to the current pose one interval
				// before the new sample, so motion starts from where the object is now.
				RewriteHistory(
					snapshots,
					// old timestamp - put it 'last' minus one frame
					remoteTimeStamp + settings.timeStampAdjustment + Settings.timelineOffset,
					// old local timestamp
					Time.unscaledTimeAsDouble,
					// arbitrary, we want it to be between last and goal
					NetworkConnectionBase.sendInterval * NetworkConnectionBase.sendIntervalMultiplier,
					// current position/rotation/scale
					target.GetPosition(transformIndex),
					target.GetRotation(transformIndex),
					target.GetScale(transformIndex));
			}

			// add a snapshot to buffer
			AddSnapshot(
				snapshots,
				// timestamp is remote timestamp. we do interpolation on remote timescale
				// our local timescale may drift and not be in sync with the remote object
				remoteTimeStamp + settings.timeStampAdjustment + Settings.timelineOffset,
				position, rotation, scale);
		}

		// correction //////////////////////////////////////////////////////////
		static bool NeedsCorrection(
			SortedList<double, TransformSnapshot> snapshots,
			double remoteTimestamp,
			double bufferTime,
			double toleranceMultiplier) =>
				snapshots.Count == 1 &&
				remoteTimestamp - snapshots.Keys[0] >=
					bufferTime * toleranceMultiplier;

		/// <summary>
		/// Clears the buffer and leaves exactly one snapshot holding the current pose, placed
		/// sendInterval before the incoming sample in both remote and local time.
		/// </summary>
		static void RewriteHistory(
			SortedList<double, TransformSnapshot> snapshots,
			double remoteTimeStamp,
			double localTime,
			double sendInterval,
			Vector3 position,
			Quaternion rotation,
			Vector3 scale) {
			snapshots.Clear();
			SnapshotInterpolation.InsertIfNotExists(snapshots, Settings.bufferLimit, new TransformSnapshot(
					remoteTimeStamp - sendInterval, // arbitrary, but millisecond is important. closely. before timestamp.
					localTime - sendInterval,       // arbitrary, prevents edge cases. for example: 0 vs 0.00001
					position,                       // stay the same
					rotation,                       // stay the same
					scale                           // stay the same
				));
		}

		// interpolation ///////////////////////////////////////////////////////
		public void InterpolationStep() {
			// Nothing is applied until at least one snapshot has arrived, so the object keeps its
			// last pose while the buffer is empty.
			if (snapshots.Count > 0) {
				// get first and second snapshot without removing, to interpolate between them.
				SnapshotInterpolation.StepInterpolation(
						snapshots, NetworkConnectionBase.now,
						out TransformSnapshot from,
						out TransformSnapshot to,
						out double t);

				// interpolate & apply
				TransformSnapshot computed = TransformSnapshot.Interpolate(from, to, t);
				// Only the interpolated snapshot is used; t and the end goal are passed through
				// without being read.
				ApplySnapshot(t, computed, to);
			}
		}

		// apply a snapshot to the Transform.
		// -> on client for asset's position/rotation/scale
		protected void ApplySnapshot(
			double t,
			TransformSnapshot interpolated,
			TransformSnapshot endGoal) {

			ApplyToObject(0, interpolated.position, interpolated.rotation, interpolated.scale);
		}

		// Set From Network Data (Put the network data in the snapshots)
		protected override void ApplyFromNetwork(double time, Vector3 pos, Quaternion rot, Vector3 scale, bool teleport) {
			// A teleport drops the buffered history and snaps the object straight away, so there
			// is no smoothing across the jump. The sample is still buffered afterwards so
			// interpolation continues from it.
			if (teleport) {
				ClearHistory();
				ApplyToObject(time, pos, rot, scale);
			}
			Sync(time, pos, rot, scale);
		}

		public override void ClearNetworkState() {
			base.ClearNetworkState();
			snapshots.Clear();
		}

		/// <summary>
		/// Moves every buffered snapshot by the same offset matrix, so interpolation carries on in
		/// the new frame without a jump.
		/// </summary>
		public override void ApplyOffset(Matrix4x4 offsetMatrix) {
			// list to store snapshots with updated keys
			List<double> keys = new List<double>(snapshots.Keys);
			// The adjusted snapshots are built in a separate list because assigning to snapshots
			// while iterating its keys would change the collection.
			SortedList<double, TransformSnapshot> snapshotsCopy = new SortedList<double, TransformSnapshot>(snapshots.Count);

			// apply offset to each transform
			foreach (double key in keys) {
				TransformSnapshot snapshot = snapshots[key];
				TransformSnapshot adjustedSnapshot = ApplyOffsetToSnapshot(snapshot, offsetMatrix);

				// replace snapshot in the original list
				snapshotsCopy[key] = adjustedSnapshot;
			}

			// clear the original snapshots and replace with adjusted values
			snapshots.Clear();
			foreach (double key in snapshotsCopy.Keys) {
				TransformSnapshot tempSnapshot = snapshotsCopy[key];
				// Entries are re-keyed by each snapshot's remoteTime rather than by the old key.
				// The list stays ordered only as long as those two values match.
				snapshots[tempSnapshot.remoteTime] = tempSnapshot;
			}

			base.ApplyOffset(offsetMatrix);
		}

		/// <summary>
		/// Rebuilds the pose from the combined matrix. Rotation comes from the forward and up
		/// columns, and scale from the lengths of the axis columns, so a negative scale comes back
		/// positive.
		/// </summary>
		private TransformSnapshot ApplyOffsetToSnapshot(TransformSnapshot snapshot, Matrix4x4 offsetMatrix) {
			// convert snapshot to matrix
			Matrix4x4 snapMatrix = Matrix4x4.TRS(
				snapshot.position,
				snapshot.rotation,
				snapshot.scale
			);

			// apply offset
			Matrix4x4 adjustedMatrix = offsetMatrix * snapMatrix;

			// extract adjusted position and rotation from matrix
			Vector3 adjustedPosition = adjustedMatrix.GetColumn(3); // position as Vector3
			Quaternion adjustedRotation = Quaternion.LookRotation(
				adjustedMatrix.GetColumn(2), // forward vector
				adjustedMatrix.GetColumn(1)  // up vector
			);

			// scale is taken from the length of the matrix axes
			return new TransformSnapshot(
				snapshot.remoteTime,
				snapshot.localTime,
				adjustedPosition,
				adjustedRotation,
				new Vector3(adjustedMatrix.GetColumn(0).magnitude,
							adjustedMatrix.GetColumn(1).magnitude,
							adjustedMatrix.GetColumn(2).magnitude)
			);
		}

		public override void ClearHistory() {
			base.ClearHistory();
			snapshots.Clear();
		}

		// synchronization //////////////////////////////////////////////////////
		// interpolate objects that are not owned by this side
		public override void Update() {
			base.Update();
			// Only sides that do not own the object replay snapshots; the owner moves the object
			// directly.
			if (!nobj.IsOwnedByMe()) {
				InterpolationStep();
			}
		}
	}
}
