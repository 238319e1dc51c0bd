/*
 * Reads minigame controls every frame from the legacy keyboard API and the Input System gamepad.
 */
namespace BoozeVasya.Integration
{
	using Core;
	using UnityEngine;
	using UnityEngine.InputSystem;

	public sealed class InputController
	{
		/// <summary>
		/// Keyboard input wins over the gamepad, and y grows downward, so S or Down gives +1. D
		/// plus S gives a normalized (0.707, 0.707). The stick is not normalized, so a partial tilt
		/// gives a shorter vector.
		/// </summary>
		public Vec2 Direction()
		{
			var x = 0f;
			var y = 0f;
			if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) x += 1;
			if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) x -= 1;
			if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) y += 1;
			if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) y -= 1;
			if (x != 0f || y != 0f)
				return new Vec2(x, y).Normalized;

			var pad = Gamepad.current;
			if (pad == null)
				return new Vec2();
			var dpad = pad.dpad.ReadValue();
			if (dpad.sqrMagnitude > 0f)
				return new Vec2(dpad.x, -dpad.y).Normalized;
			var stick = pad.leftStick.ReadValue();
			return new Vec2(stick.x, -stick.y);
		}

		public bool ClosePressed => Input.GetKeyDown(KeyCode.Escape) || Gamepad.current?.buttonEast.wasPressedThisFrame == true;

		public bool StartPressed => Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) || Gamepad.current?.buttonSouth.wasPressedThisFrame == true;
	}
}
