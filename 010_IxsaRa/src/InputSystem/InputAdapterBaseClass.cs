using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.InputSystem
{
	/// <summary>
	/// One button channel of an adapter: the current state and the release and press edges.
	/// </summary>
	public class ButtonStruct
	{
		private readonly Func<bool> state;
		private readonly Func<bool> up;
		private readonly Func<bool> down;

		public ButtonStruct(Func<bool> state, Func<bool> up, Func<bool> down)
		{
			this.state = state;
			this.up = up;
			this.down = down;
		}

		public bool GetState() { return state(); }
		public bool GetStateUp() { return up(); }
		public bool GetStateDown() { return down(); }
	}

	/// <summary>One analog channel; keeps the value of the last frame.</summary>
	public class ValueStruct
	{
		private readonly Func<float> value;
		private float valueLF;

		public ValueStruct(Func<float> value)
		{
			this.value = value;
		}

		public float GetValue() { return value(); }
		public float GetValueLF() { return valueLF; }
		public void StoreLastFrame() { valueLF = value(); }
	}

	/// <summary>One pose channel; keeps the matrix of the last frame.</summary>
	public class MatrixStruct
	{
		private readonly Func<Matrix4x4> matrix;
		private Matrix4x4 matrixLF = Matrix4x4.identity;

		public MatrixStruct(Func<Matrix4x4> matrix)
		{
			this.matrix = matrix;
		}

		public Matrix4x4 GetMatrix() { return matrix(); }
		public Matrix4x4 GetMatrixLF() { return matrixLF; }
		public void StoreLastFrame() { matrixLF = matrix(); }
	}

	/// <summary>
	/// Base of the input adapters: a device exposes numbered button, value and matrix channels that
	/// tools and navigation read without knowing the device. Subclasses fill the three lists; the
	/// last-frame values and matrices are stored in LateUpdate, after all consumers have read this frame.
	/// Channels that a device does not have read as released, 0 and identity.
	/// </summary>
	public class InputAdapterBaseClass : MonoBehaviour
	{
		public enum ButtonNames { Button0 = 0, Button1 = 1, Button2 = 2, Button3 = 3, Button4 = 4, Button5 = 5 }
		public enum ValueNames { Value0 = 0, Value1 = 1, Value2 = 2, Value3 = 3 }

		/// <summary>Named channels: the trigger is value 0 (and button 0), the grip is button 2.</summary>
		public enum InputChannel { TRIGGER1 = 0, GRIP1 = 2 }

		protected List<ButtonStruct> buttonStructs;
		protected List<ValueStruct> valueStructs;
		protected List<MatrixStruct> matrixStructs;

		private ButtonStruct Button(int index)
		{
			return buttonStructs != null && index >= 0 && index < buttonStructs.Count ? buttonStructs[index] : null;
		}

		private ValueStruct Value(int index)
		{
			return valueStructs != null && index >= 0 && index < valueStructs.Count ? valueStructs[index] : null;
		}

		public bool GetButtonState(int index) { var b = Button(index); return b != null && b.GetState(); }
		public bool GetButtonStateDown(int index) { var b = Button(index); return b != null && b.GetStateDown(); }
		public bool GetButtonStateUp(int index) { var b = Button(index); return b != null && b.GetStateUp(); }

		public bool GetButtonState(InputSystemManager.ButtonTypes button) { return GetButtonState((int)button); }
		public bool GetButtonStateDown(InputSystemManager.ButtonTypes button) { return GetButtonStateDown((int)button); }
		public bool GetButtonStateUp(InputSystemManager.ButtonTypes button) { return GetButtonStateUp((int)button); }

		public bool GetButtonState(InputChannel channel) { return GetButtonState((int)channel); }
		public bool GetButtonStateDown(InputChannel channel) { return GetButtonStateDown((int)channel); }
		public bool GetButtonStateUp(InputChannel channel) { return GetButtonStateUp((int)channel); }

		public float GetValue(int index) { var v = Value(index); return v != null ? v.GetValue() : 0f; }
		public float GetValueLF(int index) { var v = Value(index); return v != null ? v.GetValueLF() : 0f; }
		public float GetValue(InputSystemManager.AxisTypes axis) { return GetValue((int)axis); }
		public float GetValueLF(InputSystemManager.AxisTypes axis) { return GetValueLF((int)axis); }
		public float GetValue(InputChannel channel) { return GetValue((int)channel); }
		public float GetValueLF(InputChannel channel) { return GetValueLF((int)channel); }

		public Matrix4x4 GetMatrix(int index = 0)
		{
			return matrixStructs != null && index >= 0 && index < matrixStructs.Count ? matrixStructs[index].GetMatrix() : Matrix4x4.identity;
		}

		public Matrix4x4 GetMatrixLF(int index = 0)
		{
			return matrixStructs != null && index >= 0 && index < matrixStructs.Count ? matrixStructs[index].GetMatrixLF() : Matrix4x4.identity;
		}

		public virtual void LateUpdate()
		{
			if (valueStructs != null) foreach (var v in valueStructs) v.StoreLastFrame();
			if (matrixStructs != null) foreach (var m in matrixStructs) m.StoreLastFrame();
		}
	}
}
