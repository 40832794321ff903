using UnityEngine;

namespace Code.Shared
{
	/// <summary>
	/// Holds the camera look in degrees, x = yaw and y = pitch, and rotates its own transform to
	/// match.
	/// </summary>
	public class BasePawnView : MonoBehaviour
	{
		private Vector2 _cumulativeLook;
		public const float BaseMouseSensitivityFactor = 0.33f;

		private bool  _altLookActive;
		private Vector2 _altLookAnchor;
		private Vector2 _recoilRemaining;
		private float _recoilSecondsRemaining;

		public BasePlayablePawnLogic PlayerPawnLogic { get; set; }
		public Vector2 CurrentLook { 
			get => _cumulativeLook; 
			set => _cumulativeLook = value; 
		}

		/// <summary>
		/// Kick the view by `kickDegrees` (x = horizontal, y = vertical recoil) spread
		/// over `seconds`. Decays with an ease-out curve so the kick is a fast snap that
		/// settles rather than a constant-velocity ramp.
		/// </summary>
		public void AddRecoil(Vector2 kickDegrees, float seconds)
		{
			_recoilRemaining += kickDegrees;
			// A new kick restarts the window for the combined remaining kick.
			_recoilSecondsRemaining = seconds;
		}

		private void Update()
		{
			// Only the local player's own view reads input and ticks recoil and alt-look.
			if (PlayerPawnLogic != null && PlayerPawnLogic.IsLocalControlled && PlayerPawnLogic.EntityManager.IsClient)
			{
				var look = InputReader.PollMouseDelta();
				// With the cursor unlocked, mouse movement does not turn the view, but recoil and
				// alt-look still update.
				if (CursorLockStateHandler.IsLocked)
				{
					var settings = ClientSettings.Current;
					look.x *= settings.invertMouseX ? -1 : 1;
					look.y *= settings.invertMouseY ? -1 : 1;
					// Example: a delta of 10 at sensitivity 1 turns 0.33 × 10 = 3.3 degrees.
					_cumulativeLook += BaseMouseSensitivityFactor * settings.mouseSensitivity * look;
					// Pitch stops just short of ±90, so the view never points straight up or down.
					_cumulativeLook.y = Mathf.Clamp(_cumulativeLook.y, -89.9f, 89.9f);
				}

				ApplyRecoil();
				UpdateAltLook();
			}

			// Unconditional so other pawns still apply their look each frame.
			ApplyLookNow();
		}

		private void ApplyRecoil()
		{
			if (_recoilSecondsRemaining <= 0f) return;
			var frame = Mathf.Min(Time.deltaTime, _recoilSecondsRemaining);
			// Example: a 0.1 s window with a 0.02 s frame gives t = 0.8, so 1 − 0.64 = 36% of the
			// remaining kick is applied. When the frame covers the whole rest of the window, t = 0
			// and everything left is applied.
			var t = 1f - frame / _recoilSecondsRemaining;
			// Ease-out: the last frame of the decay window applies whatever kick is left.
			var apply = _recoilRemaining * (1f - t * t);
			_cumulativeLook += apply;
			_cumulativeLook.y = Mathf.Clamp(_cumulativeLook.y, -89.9f, 89.9f);
			_recoilRemaining -= apply;
			_recoilSecondsRemaining -= frame;
		}

		/// <summary>
		/// Alt-look captures the look at hold-start, clamps horizontal pan to ±90° around it
		/// while held, and restores it at release.
		/// </summary>
		private void UpdateAltLook()
		{
			// Alt-look is released while the inventory menu is open or when the pawn
			// doesn't support it.
			var held = InputReader.AltLookHeld
				&& PlayerPawnLogic.SupportsAltLook
				&& !CursorLockStateHandler.HasUnlockFlag(CursorUnlockFlag.InventoryMenu);
			if (held && !_altLookActive)
			{
				_altLookActive = true;
				// The anchor is the look at the moment the hold starts. Release returns to it.
				_altLookAnchor = _cumulativeLook;
			}
			else if (!held && _altLookActive)
			{
				_altLookActive = false;
				// Releasing throws away the peek and snaps back to the anchored look.
				_cumulativeLook = _altLookAnchor;
			}

			if (_altLookActive)
			{
				_cumulativeLook.x = Mathf.Clamp(_cumulativeLook.x, _altLookAnchor.x - BasePlayablePawnLogic.AltLookYawDegrees, _altLookAnchor.x + BasePlayablePawnLogic.AltLookYawDegrees);
			}
		}

		/// <summary>
		/// Rotate the transform by the current look (pitch from y, yaw from x).
		/// Called every frame in Update.
		/// </summary>
		public void ApplyLookNow()
		{
			// Pitch is negated because positive look y means up, while a positive Euler x rotation
			// tilts down.
			transform.rotation = Quaternion.Euler(new Vector3(-CurrentLook.y, CurrentLook.x, 0));
		}
	}
}
