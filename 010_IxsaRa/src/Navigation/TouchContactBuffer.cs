/*
 * Keeps a short, newest-first history of one touch contact and derives from it a hold and
 * double-tap state plus an averaged movement delta. Each AddTouchContactFrame call records a
 * frame, drops frames older than timeRange relative to the new one, and recomputes the state, so
 * the state changes only when a frame is added; a null touch records a frame without contact.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;

namespace IxsaRa.Navigation
{
	public class TouchContactBuffer : MonoBehaviour
	{
		/// <summary>
		/// Most recent touch passed in; null means no contact and moves the state toward OFF.
		/// </summary>
		public Touch? touch;

		float timeRange = 1f;
		public TouchContactBuffer()
		{
		}

		public TouchContactBuffer(float timeRange)
		{
			this.timeRange = timeRange;
		}

		float doubleTapTimeThreshold = 0.4f;
		float doubleTapMoveThreshold = 35f;

		public enum State
		{
			OFF,
			HOLD,
			DOUBLETAP_HOLD,
			DOUBLETAP_RELEASED,
			INACTIVE = OFF,
			/// <summary>
			/// INACTIVE and Active are aliases of OFF and HOLD.
			/// </summary>
			Active = HOLD
		}
		public State state = State.OFF;

		public struct TouchContactFrame
		{
			public float time;
			public UnityEngine.InputSystem.TouchPhase touchPhase;
			public Vector2 screenPosition;
			public Vector2 delta;
			public bool uiElementIntersectedFlag;

			public TouchContactFrame(float time,
				UnityEngine.InputSystem.TouchPhase touchPhase,
				Vector2 screenPosition,
				Vector2 delta,
				bool uiElementIntersectedFlag)
			{
				this.time = time;
				this.touchPhase = touchPhase;
				this.screenPosition = screenPosition;
				this.delta = delta;
				this.uiElementIntersectedFlag = uiElementIntersectedFlag;
			}
		}
		private List<TouchContactFrame> frameList = new List<TouchContactFrame>();

		public void AddTouchContactFrame(float time, Touch? touch, bool uiElementIntersectedFlag)
		{
			this.touch = touch;
			
			// With no touch the frame gets the default phase, None, and zero position and delta,
			// which GetAverageDelta treats as an end of movement.
			var touchPhase = new UnityEngine.InputSystem.TouchPhase();
			Vector2 screenPosition = Vector2.zero;
			Vector2 delta = Vector2.zero;

			if(this.touch.HasValue)
			{
				touchPhase = this.touch.Value.phase;
				screenPosition = this.touch.Value.screenPosition;
				delta = this.touch.Value.delta;
			}
			
			frameList.Insert(0, new TouchContactFrame(time, touchPhase, screenPosition, delta, uiElementIntersectedFlag));
			RemoveOldFrames(time, ref frameList);

			CalcTouchState();
		}

		private void RemoveOldFrames(float time, ref List<TouchContactFrame> frameList)
		{
			// Works from the oldest frame at the end of the list; the frame just inserted has zero
			// age, so with a non-negative timeRange the list never empties and the recursion
			// stops.
			if (time - frameList[frameList.Count - 1].time > timeRange)
			{
				frameList.RemoveAt(frameList.Count - 1);
				RemoveOldFrames(time, ref frameList);
			}
		}

		private bool IsActive()
		{
			if(!touch.HasValue)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// From OFF a touch becomes HOLD, or DOUBLETAP_HOLD if IsDoubleTap holds; HOLD can upgrade
		/// later. DOUBLETAP_RELEASED is left unchanged while touching and becomes OFF on the next
		/// frame without touch. Lifting from DOUBLETAP_HOLD within 0.4 seconds of the latest Began
		/// frame, measured with Time.time, gives DOUBLETAP_RELEASED; anything else gives OFF.
		/// </summary>
		private void CalcTouchState()
		{
			// is active
			if (IsActive())
			{
				if(state == State.OFF)
				{
					// check if there has been a tap
					if(IsDoubleTap())
					{
						state = State.DOUBLETAP_HOLD;
					}
					else
					{
						state = State.HOLD;
					}
				}
				else if( state == State.HOLD)
				{
					// check for doubletap
					if(IsDoubleTap())
					{
						state = State.DOUBLETAP_HOLD;
					}
				}
			}
			// is not active
			else
			{
				if(state == State.DOUBLETAP_HOLD)
				{
					// get last activation
					TouchContactFrame? activationFrame = GetLastActivationFrame();
					if(!activationFrame.HasValue)
					{
						state = State.OFF;
						return;
					}

					if(Time.time-activationFrame.Value.time <= doubleTapTimeThreshold)
					{
						state = State.DOUBLETAP_RELEASED;
					}
					else
					{
						state = State.OFF;
					}
				}
				else
				{
					state = State.OFF;
				}
			}
		}

		/// <summary>
		/// Only the two newest Began frames are compared, and they count as a double tap when at
		/// most 0.4 seconds and 35 screen units apart. For example, Began at 2.0 at (100,100) and
		/// at 2.3 at (120,110) gives 0.3 seconds and about 22.4 units, a double tap.
		/// </summary>
		public bool IsDoubleTap()
		{
			TouchContactFrame? dTap_0 = null;
			TouchContactFrame? dTap_1 = null;

			for(int i=0; i<frameList.Count; i++)
			{
				var f = frameList[i];

				if(dTap_0 == null && f.touchPhase == UnityEngine.InputSystem.TouchPhase.Began)
				{
					dTap_0 = f;
				}
				else if(dTap_0 != null && dTap_1 == null && f.touchPhase == UnityEngine.InputSystem.TouchPhase.Began)
				{
					dTap_1 = f;
				}

				if(dTap_0 != null && dTap_1!=null)
				{
					float timeDiff = dTap_0.Value.time - dTap_1.Value.time;
					
					float distance = (dTap_0.Value.screenPosition - dTap_1.Value.screenPosition).magnitude;

					if (timeDiff <= doubleTapTimeThreshold && distance <= doubleTapMoveThreshold)
					{
						return true;
					}

					break;
				}
			}
			return false;
		}

		public TouchContactFrame? GetLastActivationFrame()
		{
			for (int i = 0; i < frameList.Count; i++)
			{
				var f = frameList[i];

				if (f.touchPhase == UnityEngine.InputSystem.TouchPhase.Began)
				{
					return f;
				}
			}

			return null;
		}

		/// <summary>
		/// Averages deltas from the newest frame back until a frame with None, Canceled or Ended
		/// phase, or one older than intervall seconds by Time.time. The stopping frame is counted
		/// but its delta is not added: three frames of (3,0) followed by an Ended frame give
		/// (9,0)/4 = (2.25,0). An empty list returns zero.
		/// </summary>
		public Vector2 GetAverageDelta(float intervall = 0.25f)
		{
			Vector2 sum = Vector2.zero;
			int count = 0;

			for (int i = 0; i < frameList.Count; i++)
			{
				var f = frameList[i];

				count++;

				if(f.touchPhase == UnityEngine.InputSystem.TouchPhase.None ||
					f.touchPhase == UnityEngine.InputSystem.TouchPhase.Canceled ||
					f.touchPhase == UnityEngine.InputSystem.TouchPhase.Ended ||
					Time.time-f.time>intervall)
				{
					break;
				}

				sum += f.delta;
			}

			if (count != 0)
			{
				sum /= count;
			}

			return sum;
		}
	}
}
