/*
 * Exposes one XR controller's Input System actions through the lists inherited from
 * InputAdapterBaseClass. Five buttons and a tracking flag become ButtonStruct entries, four analog
 * values become ValueStruct entries, and this GameObject's own transform becomes the single
 * MatrixStruct entry. Each entry wraps a small getter that reads its bound InputActionProperty at
 * call time, so nothing is cached here. The list order fixes each input's index: buttons 0 to 4
 * with tracking at index 5, values 0 to 3, and matrix 0.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.InputSystem
{
	public class InputAdapterHMDController : InputAdapterBaseClass
	{
		public enum ControllerType { RIGHT, LEFT}
		/// <summary>
		/// Only compared in GetControllerMatrix, where both members lead to the same result.
		/// </summary>
		public ControllerType controllerType;

		public InputActionProperty controllerButton0Action;
		public InputActionProperty controllerButton1Action;
		public InputActionProperty controllerButton2Action;
		public InputActionProperty controllerButton3Action;
		public InputActionProperty controllerButton4Action;
		public InputActionProperty controllerIsTrackedAction;

		public InputActionProperty controllerValue0Action;
		public InputActionProperty controllerValue1Action;
		public InputActionProperty controllerValue2Action;
		public InputActionProperty controllerValue3Action;

		void OnEnable()
		{
			// The lists are built only while null, so re-enabling keeps the existing ones. Each
			// ButtonStruct takes the held getter first, then the released-this-frame getter, then
			// the pressed-this-frame getter.
			if (buttonStructs == null) buttonStructs = new List<ButtonStruct>() { new ButtonStruct(GetButton0, GetButton0Up, GetButton0Down), new ButtonStruct(GetButton1, GetButton1Up, GetButton1Down), new ButtonStruct(GetButton2, GetButton2Up, GetButton2Down), new ButtonStruct(GetButton3, GetButton3Up, GetButton3Down), new ButtonStruct(GetButton4, GetButton4Up, GetButton4Down), new ButtonStruct(GetIsTracked, GetIsTrackedUp, GetIsTrackedDown) };
			if (valueStructs == null) valueStructs = new List<ValueStruct>() { new ValueStruct(GetValue0), new ValueStruct(GetValue1), new ValueStruct(GetValue2), new ValueStruct(GetValue3) };
			if (matrixStructs == null) matrixStructs = new List<MatrixStruct>() { new MatrixStruct(GetControllerMatrix) };
		}

		// Update is called once per frame
		void Update()
		{
			
		}

		bool GetButton0()
		{
			return controllerButton0Action.action.IsPressed();
		}

		bool GetButton0Down()
		{
			return controllerButton0Action.action.WasPressedThisFrame();
		}

		bool GetButton0Up()
		{
			return controllerButton0Action.action.WasReleasedThisFrame();
		}

		bool GetButton1()
		{
			return controllerButton1Action.action.IsPressed();
		}

		bool GetButton1Down()
		{
			return controllerButton1Action.action.WasPressedThisFrame();
		}

		bool GetButton1Up()
		{
			return controllerButton1Action.action.WasReleasedThisFrame();
		}

		bool GetButton2()
		{
			return controllerButton2Action.action.IsPressed();
		}

		bool GetButton2Down()
		{
			return controllerButton2Action.action.WasPressedThisFrame();
		}

		bool GetButton2Up()
		{
			return controllerButton2Action.action.WasReleasedThisFrame();
		}

		bool GetButton3()
		{
			return controllerButton3Action.action.IsPressed();
		}

		bool GetButton3Down()
		{
			return controllerButton3Action.action.WasPressedThisFrame();
		}

		bool GetButton3Up()
		{
			return controllerButton3Action.action.WasReleasedThisFrame();
		}

		bool GetButton4()
		{
			return controllerButton4Action.action.IsPressed();
		}

		bool GetButton4Down()
		{
			return controllerButton4Action.action.WasPressedThisFrame();
		}

		bool GetButton4Up()
		{
			return controllerButton4Action.action.WasReleasedThisFrame();
		}

		/// <summary>
		/// Tracking is read like a button with IsPressed, so its Up and Down getters report the
		/// frame on which the tracking action's state changes.
		/// </summary>
		bool GetIsTracked()
		{
			return controllerIsTrackedAction.action.IsPressed();
		}

		bool GetIsTrackedDown()
		{
			return controllerIsTrackedAction.action.WasPressedThisFrame();
		}

		bool GetIsTrackedUp()
		{
			return controllerIsTrackedAction.action.WasReleasedThisFrame();
		}

		/// <summary>
		/// Each value getter reads its action's current float on every call, with no smoothing or
		/// clamping here.
		/// </summary>
		float GetValue0()
		{
			return controllerValue0Action.action.ReadValue<float>();
		}

		float GetValue1()
		{
			return controllerValue1Action.action.ReadValue<float>();
		}

		float GetValue2()
		{
			return controllerValue2Action.action.ReadValue<float>();
		}

		float GetValue3()
		{
			return controllerValue3Action.action.ReadValue<float>();
		}

		Matrix4x4 GetControllerMatrix()
		{
			var outMatrix = Matrix4x4.identity;
			// Both enum members pass this test, so the result is this GameObject's local-to-world
			// matrix. Identity is kept only for a value cast outside RIGHT and LEFT.
			if ((controllerType == ControllerType.RIGHT) || (controllerType == ControllerType.LEFT))
			{
				outMatrix = transform.localToWorldMatrix;
			}
			return outMatrix;
		}
	}
}
