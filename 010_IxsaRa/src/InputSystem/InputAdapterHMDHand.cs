/*
 * Turns hand-tracking joint GameObjects into pinch inputs and pointing matrices. Each LateUpdate
 * records the world pose of up to seven joints into one TransformFilter per joint, which keeps a
 * short window of frames and averages them. The thumb-to-index and thumb-to-middle tip distances
 * feed two ValueStruct entries, and two ButtonStruct entries turn those distances into latched
 * pinch states with hysteresis. The public methods build pointing and pinch matrices from the same
 * averaged joints. An unassigned joint's filter stays empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.InputSystem
{
	public class InputAdapterHMDHand : InputAdapterBaseClass
	{
		/// <summary>
		/// Seconds of history each TransformFilter keeps; at 90 frames per second this is about
		/// four or five frames.
		/// </summary>
		private float timeRange = 0.05f;

		/// <summary>
		/// Pinch hysteresis: a pinch starts when the distance falls below 0.015 and ends only when
		/// it rises above 0.022, so jitter between the two does not toggle the button. Both values
		/// are multiplied by this transform's lossyScale.x.
		/// </summary>
		private float triggerActivateThreshold = 0.015f;
		private float triggerReleaseThreshold = 0.022f;


		//Add child transforms in the editor
		public GameObject wristGO;
		public GameObject thumbTipGO;
		public GameObject thumbProximalGO;
		public GameObject indexTipGO;
		public GameObject indexProximalGO;
		public GameObject middleTipGO;
		public GameObject middleProximalGO;

		/// <summary>
		/// Latched pinch states that hold their value while the distance sits between the two
		/// thresholds.
		/// </summary>
		bool button0;
		bool button1;

		private TransformFilter wristTransformHistory;
		private TransformFilter thumbTipTransformHistory;
		private TransformFilter thumbProximalTransformHistory;
		private TransformFilter indexTipTransformHistory;
		private TransformFilter indexProximalTransformHistory;
		private TransformFilter middleTipTransformHistory;
		private TransformFilter middleProximalTransformHistory;

		void OnEnable()
		{
			// The button Up and Down getters read valueStructs[0] and [1], so the value order here
			// must match GetValue0 and GetValue1.
			if (buttonStructs == null) buttonStructs = new List<ButtonStruct>() { new ButtonStruct(GetButton0, GetButton0Up, GetButton0Down), new ButtonStruct(GetButton1, GetButton1Up, GetButton1Down)};
			if (valueStructs == null) valueStructs = new List<ValueStruct>() { new ValueStruct(GetValue0), new ValueStruct(GetValue1)};
		}


		// Start is called before the first frame update
		void Start()
		{
			// The filters exist only from Start on; any value or matrix read before then throws on
			// a null filter.
			InitTransformHistory();
		}

		/// <summary>
		/// Joint poses are recorded after the base LateUpdate, once per frame.
		/// </summary>
		public override void LateUpdate()
		{
			base.LateUpdate();
			UpdateTransformHistory();
		}

		//------------------------------- Transform filter history -------------------------------
		private void InitTransformHistory()
		{
			wristTransformHistory = new TransformFilter(timeRange);
			thumbTipTransformHistory = new TransformFilter(timeRange);
			thumbProximalTransformHistory = new TransformFilter(timeRange);
			indexTipTransformHistory = new TransformFilter(timeRange);
			indexProximalTransformHistory = new TransformFilter(timeRange);
			middleTipTransformHistory = new TransformFilter(timeRange);
			middleProximalTransformHistory = new TransformFilter(timeRange);
		}

		private void UpdateTransformHistory()
		{
			// One timestamp is used for all joints, so their histories stay aligned.
			var time = Time.time;
			if (wristGO != null)
			{
				// The world matrix is split into position, rotation and lossy scale because the
				// filter averages each part separately.
				var mat = wristGO.transform.localToWorldMatrix;
				wristTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
			if (thumbTipGO != null)
			{
				var mat = thumbTipGO.transform.localToWorldMatrix;
				thumbTipTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
			if (thumbProximalGO != null)
			{
				var mat = thumbProximalGO.transform.localToWorldMatrix;
				thumbProximalTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
			if (indexTipGO != null)
			{
				var mat = indexTipGO.transform.localToWorldMatrix;
				indexTipTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
			if (indexProximalGO != null)
			{
				var mat = indexProximalGO.transform.localToWorldMatrix;
				indexProximalTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
			if (middleTipGO != null)
			{
				var mat = middleTipGO.transform.localToWorldMatrix;
				middleTipTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
			if (middleProximalGO != null)
			{
				var mat = middleProximalGO.transform.localToWorldMatrix;
				middleProximalTransformHistory.AddFrame(time, mat.GetPosition(), mat.rotation, mat.lossyScale);
			}
		}

		//--------------------------------- Visualization ---------------------------------
		private void AddVisualizationObject(GameObject parent, Color color, float size)
		{
			// Adds a colored sphere as a child at the joint's origin with the given uniform size.
			// The Ignore Raycast layer keeps it out of default raycasts.
			var visualGO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			visualGO.GetComponent<MeshRenderer>().material.color = color;
			visualGO.transform.SetParent(parent.transform, false);

			visualGO.transform.localPosition = Vector3.zero;
			visualGO.transform.localRotation = Quaternion.identity;
			visualGO.transform.localScale = new Vector3(size, size, size);
			visualGO.layer = LayerMask.NameToLayer("Ignore Raycast");

		}

		//---------------------------- Thumb index distance --------------------------

		private float GetValue0()
		{
			// Distance between the averaged thumb and index tip positions in world units, so it
			// grows with hand scale. For example, tips at (0,0,0) and (0,0.01,0) give 0.01.
			var thumbTip = thumbTipTransformHistory.GetAvarageMatrix();
			var indexTip = indexTipTransformHistory.GetAvarageMatrix();
			var vec = thumbTip.GetPosition() - indexTip.GetPosition();
			return vec.magnitude;
		}


		private float GetValue1()
		{
			var thumbTip = thumbTipTransformHistory.GetAvarageMatrix();
			var middleTip = middleTipTransformHistory.GetAvarageMatrix();
			var vec = thumbTip.GetPosition() - middleTip.GetPosition();
			return vec.magnitude;
		}

		private bool GetButton0()
		{
			// With scale 1, a distance of 0.01 sets the button, 0.018 keeps the previous state,
			// and 0.03 clears it. With scale 2, the thresholds become 0.03 and 0.044.
			var scale = transform.lossyScale.x;
			if (GetValue0() < triggerActivateThreshold * scale) button0 = true;
			else if (GetValue0() > triggerReleaseThreshold * scale) button0 = false;

			return button0;
		}

		private bool GetButton0Up()
		{
			var scale = transform.lossyScale.x;
			// True when the distance goes from at or above the activate threshold, as given by
			// GetValueLF, to below it. This is the same crossing that sets button0.
			if (valueStructs[0].GetValueLF() >= triggerActivateThreshold * scale && GetValue0() < triggerActivateThreshold * scale) return true;

			return false;
		}

		private bool GetButton0Down()
		{
			var scale = transform.lossyScale.x;
			// True when the distance goes from at or below the release threshold to above it,
			// which is the crossing that clears button0.
			if (valueStructs[0].GetValueLF() <= triggerReleaseThreshold * scale && GetValue0() > triggerReleaseThreshold * scale) return true;
			return false;
		}

		private bool GetButton1()
		{
			var scale = transform.lossyScale.x;
			// Same latch as GetButton0, applied to the thumb-middle distance.
			if (GetValue1() < triggerActivateThreshold * scale) button1 = true;
			else if (GetValue1() > triggerReleaseThreshold * scale) button1 = false;

			return button1;
		}

		private bool GetButton1Up()
		{
			var scale = transform.lossyScale.x;
			if (valueStructs[1].GetValueLF() >= triggerActivateThreshold * scale && GetValue1() < triggerActivateThreshold * scale) return true;

			return false;
		}

		private bool GetButton1Down()
		{
			var scale = transform.lossyScale.x;
			if (valueStructs[1].GetValueLF() <= triggerReleaseThreshold * scale && GetValue1() > triggerReleaseThreshold * scale) return true;
			return false;
		}

		//-------------------------------- Pointing matrix --------------------------------
		public Matrix4x4 GetFingerPairProximalPointingMatrix(int pair) //Pair: 0 = thumb index, 1 = thumb middle
		{
			// Pair 0 uses the index finger and pair 1 the middle finger; any other value returns
			// identity.
			if (pair == 0)
				return GetFingerPairProximalPointingMatrix(thumbTipTransformHistory.GetAvarageMatrix(), thumbProximalTransformHistory.GetAvarageMatrix(), indexTipTransformHistory.GetAvarageMatrix(), indexProximalTransformHistory.GetAvarageMatrix());
			else if (pair == 1)
				return GetFingerPairProximalPointingMatrix(thumbTipTransformHistory.GetAvarageMatrix(), thumbProximalTransformHistory.GetAvarageMatrix(), middleTipTransformHistory.GetAvarageMatrix(), middleProximalTransformHistory.GetAvarageMatrix());
			return Matrix4x4.identity;
		}
		
		private Matrix4x4 GetFingerPairProximalPointingMatrix(Matrix4x4 firstTip, Matrix4x4 firstProximal, Matrix4x4 secondTip, Matrix4x4 secondProximal)
		{
			// Uses the midpoints of the two tips and of the two proximal joints, so the matrix
			// starts between the proximal joints and points toward the tips.
			var tipMid = Vector3.Lerp(firstTip.GetPosition(), secondTip.GetPosition(), 0.5f);
			var proximalMid = Vector3.Lerp(firstProximal.GetPosition(), secondProximal.GetPosition(), 0.5f);

			var vec = tipMid - proximalMid;
			// Dividing by the first tip's averaged scale means local (0,0,1) reaches tipMid only
			// at scale 1. For example, with proximalMid at (0,0,0.04), tipMid at (0,0,0.1) and
			// scale 1, the length is 0.06 and (0,0,1) lands at (0,0,0.1); at scale 2 it lands at
			// (0,0,0.07).
			var length = vec.magnitude * (1f / firstTip.lossyScale.x);
			// Applied right to left: a uniform scale, then forward turned onto vec, then a
			// translation to proximalMid.
			var outMatrix = Matrix4x4.Translate(proximalMid) * Matrix4x4.Rotate(Quaternion.FromToRotation(Vector3.forward, vec)) * Matrix4x4.Scale(new Vector3(length, length, length));
			return outMatrix;
		}

		public Matrix4x4 GetFingerProximalToTipMatrix(int fingerID) // 0 = thumb, 1 = index, 2 = middle
		{
			// IDs 0, 1 and 2 select the thumb, index and middle finger; any other ID returns
			// identity.
			if (fingerID == 0)
				return GetFingerProximalToTipMatrix(thumbTipTransformHistory.GetAvarageMatrix(), thumbProximalTransformHistory.GetAvarageMatrix());
			else if(fingerID == 1)
				return GetFingerProximalToTipMatrix(indexTipTransformHistory.GetAvarageMatrix(), indexProximalTransformHistory.GetAvarageMatrix());
			else if (fingerID == 2)
				return GetFingerProximalToTipMatrix(middleTipTransformHistory.GetAvarageMatrix(), middleProximalTransformHistory.GetAvarageMatrix());

			return Matrix4x4.identity;
		}

		private Matrix4x4 GetFingerProximalToTipMatrix(Matrix4x4 tip, Matrix4x4 proximal)
		{
			// Same construction as the pair version for a single finger: the origin is at the
			// proximal joint, forward points toward the tip, and the length is divided by the
			// tip's averaged scale.
			var vec = tip.GetPosition() - proximal.GetPosition();
			var length = vec.magnitude * (1f / tip.lossyScale.x);
			var outMatrix = Matrix4x4.Translate(proximal.GetPosition()) * Matrix4x4.Rotate(Quaternion.FromToRotation(Vector3.forward, vec)) * Matrix4x4.Scale(new Vector3(length, length, length));
			return outMatrix;
		}

		//--------------------------------- Thumb / index / middle pinch matrix ---------------------------------
		public Matrix4x4 GetThumbIndexPinchMatrix() // Matrix: Pinch to default
		{
			var wrist = wristTransformHistory.GetAvarageMatrix();
			var thumbTip = thumbTipTransformHistory.GetAvarageMatrix();
			var thumbProximal = thumbProximalTransformHistory.GetAvarageMatrix();
			var indexTip = indexTipTransformHistory.GetAvarageMatrix();
			var indexProximal = indexProximalTransformHistory.GetAvarageMatrix();

			//From world space to wrist space
			var invWristSpace = wrist.inverse;
			// These positions are relative to the averaged wrist pose, in wrist space.
			var thumbTipWP = (invWristSpace * thumbTip).GetPosition();
			var thumbProximalWP = (invWristSpace * thumbProximal).GetPosition();
			var indexTipWP = (invWristSpace * indexTip).GetPosition();
			var indexProximalWP = (invWristSpace * indexProximal).GetPosition();

			//From wrist space to world space
			var proximalWP = Vector3.Lerp(thumbProximalWP, indexProximalWP, 0.5f);
			var tipWP = Vector3.Lerp(thumbTipWP, indexTipWP, 0.5f);
			var vec = tipWP - proximalWP;
			// The pose is built in wrist space and carried back by the wrist matrix. The result
			// sits at the world midpoint of the two tips, with forward along the proximal-to-tip
			// midpoint direction and the wrist's own rotation and scale; no length scale is added.
			var outMatrix = wrist * Matrix4x4.Translate(tipWP) * Matrix4x4.Rotate(Quaternion.FromToRotation(Vector3.forward, vec));
			return outMatrix;
		}

		public Matrix4x4 GetThumbMiddlePinchMatrix() // Matrix: Pinch to default
		{
			// Same steps as GetThumbIndexPinchMatrix, using the middle finger.
			var wrist = wristTransformHistory.GetAvarageMatrix();
			var thumbTip = thumbTipTransformHistory.GetAvarageMatrix();
			var thumbProximal = thumbProximalTransformHistory.GetAvarageMatrix();
			var middleTip = middleTipTransformHistory.GetAvarageMatrix();
			var middleProximal = middleProximalTransformHistory.GetAvarageMatrix();

			//From world space to wrist space
			var invWristSpace = wrist.inverse;
			var thumbTipWP = (invWristSpace * thumbTip).GetPosition();
			var thumbProximalWP = (invWristSpace * thumbProximal).GetPosition();
			var middleTipWP = (invWristSpace * middleTip).GetPosition();
			var middleProximalWP = (invWristSpace * middleProximal).GetPosition();

			//From wrist space to world space
			var proximalWP = Vector3.Lerp(thumbProximalWP, middleProximalWP, 0.5f);
			var tipWP = Vector3.Lerp(thumbTipWP, middleTipWP, 0.5f);
			var vec = tipWP - proximalWP;
			var outMatrix = wrist * Matrix4x4.Translate(tipWP) * Matrix4x4.Rotate(Quaternion.FromToRotation(Vector3.forward, vec));
			return outMatrix;
		}
	}

	//Filter for smoothing transforms
	public class TransformFilter : UnityEngine.Object
	{
		/// <summary>
		/// A default only; the constructor always replaces it.
		/// </summary>
		private float timeRange = 1.0f;
		/// <summary>
		/// Frames are kept oldest first, and pruning from the front assumes that added times never
		/// decrease.
		/// </summary>
		private List<Frame> frameList = new List<Frame>();

		public struct Frame
		{
			public float time;
			public Vector3 pos;
			public Quaternion rot;
			public Vector3 scale;

			public Frame(float time, Vector3 pos, Quaternion rot, Vector3 scale)
			{
				this.time = time;
				this.pos = pos;
				this.rot = rot;
				this.scale = scale;
			}
		}

		public TransformFilter(float timeRange)
		{
			this.timeRange = timeRange;
		}

		public void AddFrame(float time, Vector3 pos, Quaternion rot, Vector3 scale)
		{
			// Adding before pruning means the newest frame, whose time gap is zero, stops the
			// pruning for a nonnegative timeRange, so the list never becomes empty.
			frameList.Add(new Frame(time, pos, rot, scale));
			RemoveOldFrames(time, ref frameList);
		}

		private void RemoveOldFrames(float time, ref List<Frame> frameList)
		{
			// Recursively drops the head while it is older than timeRange. For example, with 0.05,
			// frames at 1.00, 1.02 and 1.04 plus a new one at 1.06 lose only 1.00, since 1.06
			// minus 1.02 is 0.04.
			if (time - frameList[0].time > timeRange)
			{
				frameList.RemoveAt(0);
				RemoveOldFrames(time, ref frameList);
			}
		}

		public Vector3 GetAveragePosition(float? timeRange = null)
		{
			// Arithmetic mean of the frames, optionally limited to those within timeRange of
			// Time.time. With one frame the position is returned unchanged, and with none the
			// result is the zero vector.
			var cumVec = Vector3.zero;
			int vecCount = 0;
			for (int i = 0; i < frameList.Count; i++)
			{
				if (timeRange != null)
					if (Time.time - frameList[i].time > timeRange) continue;
				cumVec += frameList[i].pos;
				vecCount++;
			}

			if (vecCount > 1)
				cumVec /= vecCount;

			return cumVec;
		}

		public Quaternion GetAverageRotation(float? timeRange = null)
		{
			// Each frame is slerped halfway into the running result, so later frames weigh more:
			// for frames a, b and c the weights are 1/4, 1/4 and 1/2. With no frames the result is
			// identity.
			Quaternion? outQuat = null;
			for (int i = 0; i < frameList.Count; i++)
			{
				if (timeRange != null)
					if (Time.time - frameList[i].time > timeRange) continue;

				if (outQuat == null)
					outQuat = frameList[i].rot;
				else
					outQuat = Quaternion.Slerp((Quaternion)outQuat, frameList[i].rot, 0.5f);
			}
			if(outQuat == null)
				return Quaternion.identity;
			return (Quaternion)outQuat;
		}

		public Vector3 GetAverageScale(float? timeRange = null)
		{
			// Same mean as the position, so an empty filter yields zero scale.
			var cumVec = Vector3.zero;
			var vecCount = 0;
			for (int i = 0; i < frameList.Count; i++)
			{
				if (timeRange != null)
					if (Time.time - frameList[i].time > timeRange) continue;
				cumVec += frameList[i].scale;
				vecCount++;
			}

			if (vecCount > 1)
				cumVec /= vecCount;

			return cumVec;
		}

		public Matrix4x4 GetAvarageMatrix(float? timeRange = null)
		{
			// An empty filter gives position zero, identity rotation and zero scale, so this
			// matrix maps every point to the origin.
			return Matrix4x4.TRS(GetAveragePosition(timeRange), GetAverageRotation(timeRange), GetAverageScale(timeRange));
		}
	}
}
