/*
 * Runs per-tick movement for a humanoid pawn. On the server and for the locally controlled pawn,
 * MovementUpdate reads input, toggles noclip, ground-checks and snaps, updates crouch and slide,
 * applies friction and gravity, then lets a dash, slide steering or capped acceleration set the
 * velocity. After that the character controller moves and wall contact is resolved. Remote clients
 * only mirror the collider's enabled state and height. Stance, dash, stamina and travelled
 * distance live in synced vars, so clients can react through change bindings: footsteps, noclip
 * music setup, and animation input built from interpolated values. Subclasses hook in through
 * OnAerialJump, WallContactTick and the virtual tuning properties.
 */
using System;
using LiteEntitySystem;
using UnityEngine;

namespace Code.Shared
{
	public abstract class HumanoidPlayablePawnLogic : BasePlayablePawnLogic
	{
		/// <summary>
		/// Running horizontal distance in world units. It is reset to zero by the frozen clamp,
		/// drives client footsteps through its change binding, and is fed interpolated to the
		/// animator.
		/// </summary>
		[SyncVarFlags((SyncFlags)67)]
		protected SyncVar<float> _cumulativeHorizontalMovement;

		/// <summary>
		/// Dash charges from 0 to MaxStamina. Each dash costs 1, and ProcessDash regenerates it
		/// every tick. The server starts it full in OnConstructed.
		/// </summary>
		[SyncVarFlags((SyncFlags)8)]
		protected SyncVar<float> _stamina;

		/// <summary>
		/// A dash is active while this is above zero. It starts at DashDurationTicks and counts
		/// down once per tick in ProcessDash.
		/// </summary>
		[SyncVarFlags((SyncFlags)66)]
		protected SyncVar<int> _dashTicksRemaining;

		[SyncVarFlags((SyncFlags)66)]
		protected SyncVar<bool> _dashIsGrounded;

		[SyncVarFlags((SyncFlags)66)]
		protected SyncVar<Vector3> _dashDirection; // horizontal, normalized - where the dash points and what it carries

		/// <summary>
		/// Set by an air dash and cleared whenever the pawn is grounded, so only one air dash is
		/// allowed per airborne stretch.
		/// </summary>
		[SyncVarFlags((SyncFlags)8)]
		protected SyncVar<bool> _airDashSpent;

		[SyncVarFlags((SyncFlags)66)]
		protected SyncVar<bool> _isCrouching;

		/// <summary>
		/// Sliding and crouching are kept exclusive: UpdateCrouchAndSlide forces _isCrouching false
		/// while this is true.
		/// </summary>
		[SyncVarFlags((SyncFlags)66)]
		protected SyncVar<bool> _isSliding;

		/// <summary>
		/// Seconds from 0 to SlideTimerSeconds. A steep downhill slope refills it. It drains at 1
		/// per second while sliding and 3 per second otherwise. Once empty, a slide below
		/// MaxHorizontalSpeed ends.
		/// </summary>
		[SyncVarFlags((SyncFlags)8)]
		protected SyncVar<float> _slideTimer;

		[SyncVarFlags((SyncFlags)66)]
		protected SyncVar<bool> _isNoclip;

		/// <summary>
		/// Client-only distance mark of the last footstep, kept as a multiple of
		/// MovementPerFootstep.
		/// </summary>
		private float _lastFootstepPlayed;
		private AudioSource _noclipMusicSource;
		private SyncedAudioPlayback _noclipMusicPlayback;
		/// <summary>
		/// Current music pitch from 0 to 1, ramped in UpdateNoclipMusic and also used to switch
		/// playback on and off.
		/// </summary>
		private float _noclipMusicPitch;
		
		protected PawnAnimator _pawnAnimator;
		protected CharacterControllerHitRelay _wallHitRelay;

		private const float CrouchSpeedScale = 0.5f;
		private const float CrouchHeightScale = 2f / 3f;
		private const float SlideSlopeAngleDegrees = 15f;
		private const float SlideSlopeAcceleration = 24f;
		private const float SlideMaxSlopeSpeed = 24f;
		private const float SlideMinSpeed = 3f;
		private const float SlideSteerDegreesPerSecond = 120f;
		private const float SlideTimerSeconds = 1f;
		private const float SlideJumpTimerCost = 0.25f;
		private const float SlideTimerDrainNotSliding = 3f;
		private const float NoclipSpeedScale = 10f;
		private const float NoclipSpinsPerSecond = 4f;
		private const float NoclipMusicRampSeconds = 0.5f;
		private const float MaxStamina = 3f;
		private const float StaminaRegenSeconds = 5f;
		private const float DashVelocityMagnitude = 11f;
		private const float DashTimeSeconds = 0.4f;
		private const float AirDashSpeedCap = 11f;
		private const float AirDashMaxUpwardAngleDegrees = 20f;

		/// <summary>
		/// 11 × sin(20°) ≈ 11 × 0.342 ≈ 3.76 units per second: the highest upward speed an air dash
		/// may give.
		/// </summary>
		private static readonly float AirDashUpwardVelocityCap =
			AirDashSpeedCap * Mathf.Sin(AirDashMaxUpwardAngleDegrees * Mathf.Deg2Rad);
		/// <summary>
		/// Dash control length in whole ticks, for example 0.4 / (1/60) = 24 ticks if a tick lasted
		/// 1/60 s.
		/// </summary>
		private static readonly int DashTicks = Mathf.RoundToInt(DashTimeSeconds / NetworkGeneral.SecondsPerTick);

		public override IHeldItemRig HeldItemRig => _pawnAnimator;

		protected virtual Climber.ClimberPartModel PartModel => Climber.ClimberPartModel.None;

		protected virtual float MovespeedFactorGrounded => 40f;
		protected virtual float MovespeedFactorAerial => 10f;
		protected virtual float MaxSlope => 55;
		protected virtual float MaxSnapDistance => 0.4f;
		protected virtual float FrictionPerSecondGrounded => 0.7f;
		protected virtual float FrictionPerSecondAerial => 0.985f;
		protected virtual float FrictionPerSecondSliding => 0.9f;

		/// <summary>
		/// With the default grounded factor this is 40 × 0.1 = 4 units per second; crouching halves
		/// it to 2 through CurrentMaxHorizontalSpeed.
		/// </summary>
		protected virtual float MaxHorizontalSpeed => MovespeedFactorGrounded * 0.1f;
		protected float MaxHorizontalSpeedSquared => MaxHorizontalSpeed * MaxHorizontalSpeed;

		protected float CurrentMaxHorizontalSpeed =>
			_isCrouching.Value ? MaxHorizontalSpeed * CrouchSpeedScale : MaxHorizontalSpeed;

		/// <summary>
		/// A squared speed of 0.0001 means any speed under 0.01 is zeroed by the frozen clamp in
		/// MovementUpdate.
		/// </summary>
		protected virtual float MinimumSqrMovementVector => 0.0001f;
		protected virtual float MovementPerFootstep => 1.55f;

		/// <summary>
		/// Read by ApplyColliderHeight, so crouching and sliding both shrink the collider to two
		/// thirds.
		/// </summary>
		protected override float HeightScale =>
			_isCrouching.Value || _isSliding.Value ? CrouchHeightScale : 1f;

		public override GameKeys RebindableKeys =>
			GameKeys.Left | GameKeys.Forward | GameKeys.Right | GameKeys.Back | GameKeys.Jump | GameKeys.Fire |
			GameKeys.Item1 | GameKeys.Item2 | GameKeys.Item3 | GameKeys.Item4 | GameKeys.Item5 | GameKeys.Item6 |
			GameKeys.Interact | GameKeys.Dash | GameKeys.Crouch | GameKeys.Noclip |
			(SupportsAltLook ? GameKeys.AltLook : GameKeys.None);

		private readonly BoneTransformCache _boneCache = new();

		protected HumanoidPlayablePawnLogic(EntityParams entityParams) : base(entityParams)
		{
		}

		protected override void RegisterRPC(ref RPCRegistrator r)
		{
			base.RegisterRPC(ref r);
			r.BindOnChange(this, ref _cumulativeHorizontalMovement, OnCumulativeMovementChanged,
				(BindOnChangeFlags)3);
			r.BindOnChange(this, ref _isNoclip, OnNoclipChanged, (BindOnChangeFlags)3);
		}

		/// <summary>
		/// Makes child rigidbodies kinematic so only this logic moves the body, and caches the
		/// animator. It adds a wall-hit relay whose lower wall angle is the walkable slope limit,
		/// so surfaces too steep to stand on count as walls. Only the server fills stamina.
		/// </summary>
		protected override void OnConstructed()
		{
			base.OnConstructed();
			foreach (var rb in CoreAddressable.GameObject.GetComponentsInChildren<Rigidbody>())
				rb.isKinematic = true;
			_pawnAnimator = CoreAddressable.GameObject.GetComponent<PawnAnimator>();
			_boneCache.Initialize(CoreAddressable.GameObject.GetComponent<Animator>(), _pawnAnimator);
			_wallHitRelay = UnityObject.AddComponent<CharacterControllerHitRelay>();
			_wallHitRelay.MinWallAngle = MaxSlope;
			_wallHitRelay.MaxWallAngle = 120f;
			if (EntityManager.IsServer)
			{
				_stamina.Value = MaxStamina;
			}

			if (!EntityManager.IsServer && !IsLocalStandalone)
				PoseNow();
		}

		protected override void MovementUpdate()
		{
			// Cleared before any _cc.Move this tick, so later checks see only this tick's
			// contacts.
			_wallHitRelay.HasWallHit = false;
			// Remote copies on clients simulate nothing; they only keep collider state in step
			// with the replicated noclip and stance flags.
			if (!EntityManager.IsServer && !IsLocalControlled)
			{
				_cc.enabled = !_isNoclip.Value;
				ApplyColliderHeight();
				return;
			}
			// Entering noclip drops crouch, slide and any dash so those states don't carry over
			// into flight.
			if (_currentInput.clickedKeys.HasFlag(GameKeys.Noclip))
			{
				_isNoclip.Value = !_isNoclip.Value;
				if (_isNoclip.Value)
				{
					_isCrouching.Value = false;
					_isSliding.Value = false;
					_dashTicksRemaining.Value = 0;
				}
			}
			// The controller is enabled exactly when not in noclip; the comparison avoids
			// rewriting it every tick.
			if (_cc.enabled == _isNoclip.Value) _cc.enabled = !_isNoclip.Value;
			if (_isNoclip.Value)
			{
				NoclipMovement();
				return;
			}
			// The input is normalized so diagonals are no faster, then rotated by look yaw only,
			// so pitch never tilts ground movement.
			var movementVector = _currentInput.GetMovementVector();
			var rawMovementVector = new Vector3(movementVector.x, 0, movementVector.y);
			var wasdDir = rawMovementVector.normalized;
			var rotatedMovementVector = Quaternion.Euler(new Vector3(0, _look.Value.x, 0)) * wasdDir;

			// stayedGrounded needs both last tick's and this tick's contact, so the first landing
			// tick still uses the aerial move factor.
			var wasGrounded = _isGrounded.Value;
			var found = CheckGrounded(out var hit);
			var stayedGrounded = wasGrounded && found;
			// Grounded is cleared first and set again only by a successful snap, which fails while
			// moving upward.
			_isGrounded.Value = false;
			var snappedToGround = found && TryToSnapToGround(hit);
			if (snappedToGround)
			{
				_velocity.Value = new Vector3(_velocity.Value.x, 0, _velocity.Value.z);
				_isGrounded.Value = true;
				_ticksSinceGrounded.Value = 0;
				_isJumping.Value = false;
				if (_currentInput.clickedKeys.HasFlag(GameKeys.Jump))
				{
					// Jumping out of a slide costs part of the slide timer.
					if (_isSliding.Value)
					{
						_slideTimer.Value = Mathf.Max(0f, _slideTimer.Value - SlideJumpTimerCost);
					}
					Jump(MaxSnapDistance);
					PlayNetworkedSound(SoundEffect.PlayerJump, _position.Value);
				}
			}
			else
			{
				// Not snapped this tick: a jump press goes to the subclass hook with the
				// yaw-rotated input direction.
				_ticksSinceGrounded.Value++;
				if (_currentInput.clickedKeys.HasFlag(GameKeys.Jump))
				{
					OnAerialJump(rotatedMovementVector);
				}
			}

			// Stance is settled and the collider resized before any movement, so this tick's Move
			// uses the new height.
			UpdateCrouchAndSlide(snappedToGround, hit);
			ApplyColliderHeight();

			// For example, a grounded crouch gives 40 × 0.5 = 20.
			var movespeedFactor = stayedGrounded ? MovespeedFactorGrounded : MovespeedFactorAerial;
			if (_isCrouching.Value)
				movespeedFactor *= CrouchSpeedScale;
			var wishAccel = movespeedFactor * rotatedMovementVector;
			// The factor multiplies horizontal velocity once per tick. Grounded 0.7 keeps 70% each
			// tick; aerial 0.985 barely slows.
			var frictionFactor = snappedToGround ? (_isSliding.Value ? FrictionPerSecondSliding : FrictionPerSecondGrounded) : FrictionPerSecondAerial;
			_velocity.Value = new Vector3(_velocity.Value.x * frictionFactor, _velocity.Value.y,
				_velocity.Value.z * frictionFactor);
			if (!_isGrounded.Value)
			{
				_velocity.Value +=
					Vector3.down * (GameGeneral.GRAVITY_ACCELERATION * EntityManager.DeltaTimeF);
			}
			// ProcessDash returns true while a dash owns the velocity, and normal acceleration and
			// slide steering are then skipped.
			if (!ProcessDash(rotatedMovementVector, hit))
			{
				if (_isSliding.Value)
				{
					SlideMovement(rotatedMovementVector, hit);
				}
				else
				{
					// CPM-style acceleration cap: past the speed cap, input along the
					// current direction of travel no longer accelerates.
					var currentHorizontalVelocity = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
					Vector3 accel;
					// Above the cap, the input's share along the current travel direction is
					// removed. Input straight ahead gives dot 1, and accel = wishAccel −
					// |wishAccel| × dir = 0. Sideways input (dot 0) keeps full acceleration for
					// turning. Backward input clamps dot to 0, so braking stays full.
					if (currentHorizontalVelocity.sqrMagnitude > CurrentMaxHorizontalSpeed * CurrentMaxHorizontalSpeed)
					{
						var dot = Mathf.Max(
							0f,
							Vector3.Dot(currentHorizontalVelocity.normalized, rotatedMovementVector));
						accel = wishAccel - wishAccel.magnitude * Mathf.Max(dot, 0f) * rotatedMovementVector;
					}
					else
					{
						accel = wishAccel;
					}
					_velocity.Value += accel * EntityManager.DeltaTimeF;
				}
			}
			// The controller moves by one tick of velocity; collisions it meets are reported to
			// the relay.
			_cc.Move(_velocity.Value * EntityManager.DeltaTimeF);
			if (_wallHitRelay.HasWallHit)
			{
				var wallNormal = _wallHitRelay.WallNormal;
				if (snappedToGround)
				{
					// On the ground only the horizontal part of the wall normal blocks movement.
					wallNormal.y = 0f;
					wallNormal = wallNormal.sqrMagnitude > 0.0001f
						? wallNormal.normalized
						: Vector3.zero;
				}
				// Only the component heading into the wall is removed, so motion along it is kept.
				// A flattened normal that became zero removes nothing.
				var intoWall = Vector3.Dot(_velocity.Value, wallNormal);
				if (intoWall < 0f)
				{
					_velocity.Value -= wallNormal * intoWall;
				}
				// A grounded dash is steered along the wall, and stopped only when it
				// runs straight into it.
				if (_dashTicksRemaining.Value > 0 && _dashIsGrounded.Value)
				{
					var horizontalWall = new Vector3(_wallHitRelay.WallNormal.x, 0f, _wallHitRelay.WallNormal.z);
					var dashPlaneNormal = horizontalWall.normalized;
					// A dash aimed straight into the wall has dashIntoWall = −1, and steered = −n
					// + n = 0, so the dash stops. At 45° the remainder has length ≈ 0.71 and is
					// renormalized to slide along the wall.
					var dashIntoWall = Vector3.Dot(_dashDirection.Value, dashPlaneNormal);
					if (dashIntoWall < 0f)
					{
						var steered = _dashDirection.Value - dashPlaneNormal * dashIntoWall;
						if (steered.sqrMagnitude < 0.01f)
							_dashTicksRemaining.Value = 0;
						else
							_dashDirection.Value = steered.normalized;
					}
				}
			}
			// Runs after wall handling, so subclasses see final HasWallHit and WallNormal for the
			// tick.
			WallContactTick();

			if (_isSliding.Value)
			{
				var horizontal = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
				// Below the slide speed floor the slide ends when blocked or stopped,
				// otherwise it is held at the floor speed.
				if (horizontal.magnitude < SlideMinSpeed)
				{
					// For example, at 2 units per second with no wall hit, the horizontal velocity
					// is set to 3 in the same direction.
					if (_wallHitRelay.HasWallHit || horizontal.sqrMagnitude < 0.0001f)
					{
						_isSliding.Value = false;
					}
					else
					{
						var floorVelocity = horizontal.normalized * SlideMinSpeed;
						_velocity.Value = new Vector3(floorVelocity.x, _velocity.Value.y, floorVelocity.z);
					}
				}
			}
			
			// frozen-clamp
			if (_velocity.Value.sqrMagnitude < MinimumSqrMovementVector && _velocity.Value != Vector3.zero)
			{
				_cumulativeHorizontalMovement.Value = 0;
				_velocity.Value = Vector3.zero;
				_position.Value = _unityPhys.ToLocal(UnityObject.transform.position);
				return;
			}

			// Accumulate the horizontal distance moved this tick, capped so that a few odd ticks
			// (wall collisions, portal mapping, etc.) can't skew the measurement.
			// For consistency, below we compute based on the position, not the velocity.
			var oldPosition = _position.Value;
			// Pick up where the character controller moved us
			_position.Value = _unityPhys.ToLocal(UnityObject.transform.position);
			var movedHorizontal = new Vector2(_position.Value.x - oldPosition.x, _position.Value.z - oldPosition.z);

			// The per-tick step is capped at sqrt(16 × 0.05) ≈ 0.89 units with the default 4 units
			// per second cap.
			_cumulativeHorizontalMovement.Value +=
				Mathf.Sqrt(Mathf.Min(movedHorizontal.sqrMagnitude, MaxHorizontalSpeedSquared * 0.05f));
		}

		/// <summary>
		/// Flies along the full look direction, pitch included, at 4 × 10 = 40 units per second by
		/// default. It moves the position directly, with no controller, so nothing collides.
		/// </summary>
		private void NoclipMovement()
		{
			var movementVector = _currentInput.GetMovementVector();
			var look = _look.Value;
			var forward = Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward;
			var right = Quaternion.Euler(0f, look.x, 0f) * Vector3.right;
			var moveDir = forward * movementVector.y + right * movementVector.x;
			_velocity.Value = moveDir.sqrMagnitude > 0.0001f
				? moveDir.normalized * (MaxHorizontalSpeed * NoclipSpeedScale)
				: Vector3.zero;
			_position.Value += _velocity.Value * EntityManager.DeltaTimeF;

			// Doesn't count as grounded or jumping.
			_isGrounded.Value = false;
			_isJumping.Value = false;
			_ticksSinceGrounded.Value++;
		}

		/// <summary>
		/// Reached only on a jump press while not snapped to ground; the argument is the
		/// yaw-rotated normalized input.
		/// </summary>
		protected virtual void OnAerialJump(Vector3 rotatedWasdVector)
		{
		}

		// Per-tick hook after movement processing has resolved this tick's wall
		// contact status (HasWallHit + WallNormal, set during _cc.Move()).
		// Type-specific behavior lives in subclasses.
		protected virtual void WallContactTick()
		{
		}

		/// <summary>
		/// onSteepSlope needs ground snapped this tick, steeper than 15°, with horizontal velocity
		/// heading downhill. A slide ends when sticky crouch is released, the ground is lost, a
		/// dash takes control, or the timer is empty and speed is at or below MaxHorizontalSpeed. A
		/// slide starts when grounded with crouch held, no dash in control, and either speed above
		/// the cap or a steep downhill slope.
		/// </summary>
		private void UpdateCrouchAndSlide(bool snappedToGround, RaycastHit groundHit)
		{
			var crouchStickyHeld = _currentInput.stickyHeldKeys.HasFlag(GameKeys.Crouch);
			var wasSliding = _isSliding.Value;
			var planarVelocityNow = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
			var onSteepSlope = snappedToGround && Vector3.Angle(Vector3.up, groundHit.normal) > SlideSlopeAngleDegrees
				&& Vector3.Dot(planarVelocityNow, Vector3.ProjectOnPlane(Vector3.down, groundHit.normal)) > 0f;

			if (_isSliding.Value)
			{
				if (!crouchStickyHeld || !snappedToGround || DashControlsMovement ||
				    (_slideTimer.Value <= 0 && planarVelocityNow.magnitude < MaxHorizontalSpeed))
				{
					_isSliding.Value = false;
				}
			}
			else if (snappedToGround && crouchStickyHeld && !DashControlsMovement && (planarVelocityNow.magnitude > MaxHorizontalSpeed || onSteepSlope))
			{
				_isSliding.Value = true;
				// A slide started by just holding crouch while gaining speed keeps whatever time
				// is left on the timer.
				if (_currentInput.clickedKeys.HasFlag(GameKeys.Crouch))
				{
					// A fresh crouch press starts the slide with a full timer.
					_slideTimer.Value = SlideTimerSeconds;
				}
			}
			
			// Regain (or top-up) foothold on a steep slope, otherwise the timer drains
			if (_isSliding.Value && onSteepSlope)
			{
				_slideTimer.Value = SlideTimerSeconds;
			}
			else
			{
				// Drains per tick. A full 1 s timer lasts 1 s while sliding; when not sliding it
				// empties in about a third of a second.
				_slideTimer.Value = Mathf.Max(0f, _slideTimer.Value - (_isSliding.Value ? 1f : SlideTimerDrainNotSliding) * NetworkGeneral.SecondsPerTick);
			}

			// Counting a slide that just ended as crouching keeps the pawn low when the slide
			// stops under a low ceiling.
			var previousCrouching = _isCrouching.Value || wasSliding;
			if (_isSliding.Value)
			{
				_isCrouching.Value = false;
				return;
			}
			if (crouchStickyHeld)
			{
				_isCrouching.Value = true;
				return;
			}
			if (previousCrouching && !HasStandingHeadroom())
			{
				_isCrouching.Value = true;
				return;
			}
			_isCrouching.Value = false;
		}

		// Whether there is room above the current collider to stand back up - used to
		// decide whether releasing Crouch can stand up yet, or has to stay crouched
		// because there's something overhead.
		private bool HasStandingHeadroom()
		{
			const float radiusInset = 0.05f;
			var colliderRadius = ColliderRadius - radiusInset;
			var unityPos = _unityPhys.ToWorld(_position.Value);
			var headTop = unityPos + Vector3.up * (ColliderHeight - colliderRadius);
			// Small extra clearance above the current head so exactly-fitting ceilings
			// remain passable.
			const float standHeadroomClearance = 0.02f;
			var headSphereCenter = unityPos + Vector3.up * (_cc.height + colliderRadius + standHeadroomClearance);
			if (headTop.y < headSphereCenter.y) headTop = headSphereCenter; // keep the top end from dropping below the bottom end
			return !Physics.CheckCapsule(
				headSphereCenter,
				headTop,
				colliderRadius,
				GameGeneral.ALL_GROUND_LAYER_MASK,
				QueryTriggerInteraction.Ignore);
		}

		// Keeps the physical collider, its center offset and the camera in step
		// with the crouch/slide stance.
		private void ApplyColliderHeight()
		{
			var scale = HeightScale;
			var targetHeight = ColliderHeight * scale;
			// Skips the write when the height already matches, so the camera is only reset on a
			// stance change.
			if (Mathf.Approximately(_cc.height, targetHeight)) return;
			_cc.height = targetHeight;
			// The center sits at half height, so the collider's bottom stays at the transform
			// origin while it shrinks.
			_cc.center = Vector3.up * (targetHeight / 2f);
			View.transform.localPosition = CameraOffset;
		}

		// Slide steering: the horizontal velocity is turned toward the input
		// direction at a fixed angular rate while keeping its speed.
		private void SlideMovement(Vector3 rotatedWasdVector, RaycastHit groundHit)
		{
			var horizontal = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
			if (horizontal.sqrMagnitude > 0.0001f && rotatedWasdVector.sqrMagnitude > 0.0001f)
			{
				const float turnRateRadians = SlideSteerDegreesPerSecond * Mathf.Deg2Rad;
				var maxStepRadians = turnRateRadians * EntityManager.DeltaTimeF;
				// A max magnitude delta of 0 keeps the speed unchanged. At 120° per second, input
				// 90° off the velocity is reached in 0.75 s.
				var turned = Vector3.RotateTowards(horizontal, rotatedWasdVector * horizontal.magnitude, maxStepRadians, 0f);
				_velocity.Value = new Vector3(turned.x, _velocity.Value.y, turned.z);
				horizontal = new Vector3(turned.x, 0f, turned.z);
			}
			var onSteepSlope = Vector3.Angle(Vector3.up, groundHit.normal) > SlideSlopeAngleDegrees;
			// On a steep slope the slide accelerates downhill up to the slope speed cap.
			if (onSteepSlope && horizontal.magnitude < SlideMaxSlopeSpeed)
			{
				// The downhill direction is projected onto the surface, so it also has a vertical
				// part. It adds 24 units per second squared until horizontal speed reaches 24.
				var surfaceDownFlat = Vector3.ProjectOnPlane(Vector3.down, groundHit.normal).normalized;
				_velocity.Value += surfaceDownFlat * (SlideSlopeAcceleration * EntityManager.DeltaTimeF);
			}
		}

		/// <summary>
		/// The sphere radius is scaled by cos(55°) ≈ 0.57. The cast starts a skin width above the
		/// feet and reaches MaxSnapDistance down. Hits steeper than MaxSlope don't count as ground.
		/// </summary>
		private bool CheckGrounded(out RaycastHit hitInfo)
		{
			var radius = ColliderRadius;
			var maxSlopeRadians = (MaxSlope * Mathf.Deg2Rad);
			var sphereCastRadius = (radius - _cc.skinWidth) * Mathf.Cos(maxSlopeRadians);
			var sphereCastDistance = MaxSnapDistance;
			var isGrounded = Physics.SphereCast(
				_unityPhys.ToWorld(_position.Value) + Vector3.up * (sphereCastRadius + _cc.skinWidth),
				sphereCastRadius,
				Vector3.down,
				out hitInfo,
				sphereCastDistance,
				GameGeneral.ALL_GROUND_LAYER_MASK,
				QueryTriggerInteraction.Ignore
			);
			return isGrounded && Vector3.Angle(Vector3.up, hitInfo.normal) <= MaxSlope;
		}

		private bool TryToSnapToGround(RaycastHit hit)
		{
			if (_velocity.Value.y > 0.0f)
			{
				return false;
			}

			// Only a hit between 0.001 and MaxSnapDistance snaps the pawn down by that distance;
			// any other distance reports no snap.
			if (hit.distance > 0.001f && hit.distance < MaxSnapDistance)
			{
				_cc.Move(Vector3.down * hit.distance);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Dash charges as a fraction, 0 to 1.
		/// </summary>
		public float StaminaFraction => _stamina.Value / MaxStamina;

		protected override void Die()
		{
			PlayNetworkedSound(SoundEffect.PlayerDeath, _position.Value);
			base.Die();
		}

		/// <summary>
		/// The dash lasts the longer of the fixed DashTicks and the animator's clip length. This
		/// can outlast the control window.
		/// </summary>
		protected int DashDurationTicks =>
			Mathf.Max(DashTicks, _pawnAnimator != null ? _pawnAnimator.GetDashDurationTicks(_dashIsGrounded.Value) : 0);

		/// <summary>
		/// For example, with 30 total ticks and DashTicks 24, elapsed is 30 minus the remaining
		/// ticks, so control holds while more than 6 ticks remain.
		/// </summary>
		private bool DashControlsMovement =>
			_dashTicksRemaining.Value > 0 && DashDurationTicks - _dashTicksRemaining.Value < DashTicks;

		private bool ProcessDash(Vector3 rotatedWasdVector, RaycastHit groundHit)
		{
			// One stamina point regenerates every StaminaRegenSeconds
			_stamina.Value = Mathf.Min(MaxStamina, _stamina.Value + NetworkGeneral.SecondsPerTick / StaminaRegenSeconds);
			var dashControlledBefore = DashControlsMovement;
			if (_isGrounded.Value)
			{
				_airDashSpent.Value = false;
			}

			// A grounded dash can't restart itself while running, but an air dash can be
			// overridden. Airborne starts need an unspent air dash. Every start needs a dash click
			// and one full charge.
			var canStartDash = (_dashTicksRemaining.Value <= 0 || !_dashIsGrounded.Value)
				&& (_isGrounded.Value || !_airDashSpent.Value)
				&& _currentInput.clickedKeys.HasFlag(GameKeys.Dash)
				&& _stamina.Value >= 1f;
			if (canStartDash)
			{
				StartDash(rotatedWasdVector);
			}
			else if (_dashTicksRemaining.Value > 0)
			{
				// An air dash ends on landing
				if (!_dashIsGrounded.Value && _isGrounded.Value)
					_dashTicksRemaining.Value = 0;
				else
					_dashTicksRemaining.Value--;
			}

			// When a grounded dash hands control back, cap the carried speed
			if (dashControlledBefore && !DashControlsMovement && _dashIsGrounded.Value && _isGrounded.Value)
			{
				var horizontal = new Vector3(_velocity.Value.x, 0f, _velocity.Value.z);
				if (horizontal.sqrMagnitude > MaxHorizontalSpeedSquared)
				{
					horizontal = horizontal.normalized * MaxHorizontalSpeed;
					_velocity.Value = new Vector3(horizontal.x, _velocity.Value.y, horizontal.z);
				}
			}

			if (!DashControlsMovement)
				return false;

			if (_dashIsGrounded.Value)
			{
				if (_isGrounded.Value)
				{
					// On ground, the dash follows the surface plane at a constant 11 units per
					// second. If it ran off a ledge, gravity keeps the vertical part.
					_velocity.Value = Vector3.ProjectOnPlane(_dashDirection.Value, groundHit.normal).normalized * DashVelocityMagnitude;
				}
				else
				{
					var dashVelocity = _dashDirection.Value * DashVelocityMagnitude;
					_velocity.Value = new Vector3(dashVelocity.x, _velocity.Value.y, dashVelocity.z);
				}
			}
			// An air dash sets no velocity here; its impulse was given once in StartDash, and
			// returning true only blocks normal acceleration.
			return true;
		}

		/// <summary>
		/// A grounded dash takes the flat input direction, or the look yaw if there is no input. An
		/// air dash aims input along the full look direction at 11 units per second, with upward
		/// speed capped at about 3.76.
		/// </summary>
		private void StartDash(Vector3 rotatedWasdVector)
		{
			_stamina.Value -= 1f;
			_dashIsGrounded.Value = _isGrounded.Value;
			if (_dashIsGrounded.Value)
			{
				PlayNetworkedSound(SoundEffect.Dash, _position.Value);
			}
			else
			{
				_airDashSpent.Value = true;
				PlayNetworkedSound(SoundEffect.PlayerJump, _position.Value);
			}
			_dashTicksRemaining.Value = DashDurationTicks;

			var lookForwardFlat = Quaternion.Euler(0f, _look.Value.x, 0f) * Vector3.forward;
			var flatDirection = rotatedWasdVector;
			flatDirection.y = 0f;
			flatDirection = flatDirection.sqrMagnitude < 0.0001f ? lookForwardFlat : flatDirection.normalized;
			if (_dashIsGrounded.Value)
			{
				_dashDirection.Value = flatDirection;
				return;
			}

			// Air dash: follows the full look direction, with a limited upward angle
			var movementVector = _currentInput.GetMovementVector();
			var forward = Quaternion.Euler(-_look.Value.y, _look.Value.x, 0f) * Vector3.forward;
			var right = Quaternion.Euler(0f, _look.Value.x, 0f) * Vector3.right;
			var aimDirection = forward * movementVector.y + right * movementVector.x;
			if (aimDirection.sqrMagnitude < 0.0001f)
				aimDirection = forward;
			var dashVelocity = aimDirection.normalized * DashVelocityMagnitude;
			dashVelocity.y = Mathf.Min(dashVelocity.y, AirDashUpwardVelocityCap);

			// Cancel velocity that doesn't go along the dash, up to the dash's own speed
			var velocity = _velocity.Value;
			var dashAxis = dashVelocity.normalized;
			var alongDash = dashAxis * Mathf.Max(0f, Vector3.Dot(velocity, dashAxis));
			var acrossDash = velocity - alongDash;
			// Velocity across the dash is cancelled up to the dash speed. For example, falling at
			// (0,−10,0) with a horizontal dash removes all 10, so the fall stops.
			velocity -= Vector3.ClampMagnitude(acrossDash, dashVelocity.magnitude);

			// Don't let the dash push the horizontal speed past the air dash cap
			var remainingHorizontal = new Vector3(velocity.x, 0f, velocity.z);
			if (remainingHorizontal.sqrMagnitude > 0.0001f)
			{
				var remainingDirection = remainingHorizontal.normalized;
				var dashAlongRemaining = Vector3.Dot(dashVelocity, remainingDirection);
				// For example, with 8 units per second already along the dash, the headroom is 3.
				// The dash's 11 along that direction is cut by 8, so the total horizontal speed
				// ends at 11.
				var headroom = Mathf.Max(0f, AirDashSpeedCap - remainingHorizontal.magnitude);
				if (dashAlongRemaining > headroom)
					dashVelocity -= remainingDirection * (dashAlongRemaining - headroom);
			}
			_velocity.Value = velocity + dashVelocity;

			var dashHorizontal = new Vector3(dashVelocity.x, 0f, dashVelocity.z);
			// Looking nearly straight up leaves no horizontal dash part, so the flat input or look
			// direction is stored instead.
			_dashDirection.Value = dashHorizontal.sqrMagnitude < 0.0001f ? flatDirection : dashHorizontal.normalized;
		}

		protected override float CurrentFacingYaw(float lookYaw)
		{
			// During a grounded dash the body faces the dash; Atan2(x, z) gives 0° along +z.
			if (_dashTicksRemaining.Value > 0 && _dashIsGrounded.Value)
			{
				var dashDirection = _dashDirection.Value;
				return Mathf.Atan2(dashDirection.x, dashDirection.z) * Mathf.Rad2Deg;
			}
			return lookYaw;
		}

		protected override void MapCrossedState(in PortalMap map)
		{
			// Crossing a portal remaps the stored dash direction so the dash keeps its heading on
			// the other side.
			_dashDirection.Value = map.Direction(_dashDirection.Value);
		}

		protected override Quaternion CurrentVisualRotation(Vector2 shownLook)
		{
			if (!_isNoclip.Value)
				return base.CurrentVisualRotation(shownLook);
			var velocity = _velocity.InterpolatedValue;
			if (velocity.sqrMagnitude < 0.01f)
				return base.CurrentVisualRotation(shownLook);
			// Noclip: point along the flight direction and spin around it
			var spinDegrees = (EntityManager.Tick + EntityManager.LerpFactor) * NetworkGeneral.SecondsPerTick * NoclipSpinsPerSecond * 360f;
			return Quaternion.FromToRotation(Vector3.up, velocity.normalized) * Quaternion.AngleAxis(spinDegrees, Vector3.up);
		}

		private void OnNoclipChanged(bool oldValue)
		{
			// Only live client updates create the music source, never rollback replays. It is
			// created once and kept; later toggles are handled by the pitch ramp.
			if (!EntityManager.IsClient || EntityManager.InRollBackState)
				return;
			if (_isNoclip.Value && _noclipMusicSource == null)
			{
				var definition = SoundEffectRegistry.Get(SoundEffect.NoclipMusic);
				_noclipMusicSource = UnityObject.AddComponent<AudioSource>();
				_noclipMusicSource.playOnAwake = false;
				_noclipMusicSource.dopplerLevel = 0f;
				AudioEventManager.ApplySpatialMode(_noclipMusicSource, definition.SpatialMode);
				_noclipMusicSource.outputAudioMixerGroup = AudioEventManager.GroupFor(GameType, definition.Category);
				_noclipMusicPlayback = UnityObject.AddComponent<SyncedAudioPlayback>();
				_noclipMusicPlayback.Active = false;
				// Playback time comes from the shared tick clock, and it starts inactive until
				// UpdateNoclipMusic raises the pitch.
				_noclipMusicPlayback.Initialize(_noclipMusicSource, definition.Addressables, () => EntityManager.Tick * NetworkGeneral.SecondsPerTick);
				PortalAudioGhosts.AttachTo(_noclipMusicSource, _noclipMusicPlayback);
			}
		}

		protected override void VisualUpdate()
		{
			base.VisualUpdate();
			UpdateNoclipMusic();
		}

		// Ramps the noclip music's pitch up or down as noclip is entered or left
		private void UpdateNoclipMusic()
		{
			if (_noclipMusicSource == null || _noclipMusicPlayback == null)
				return;
			var targetPitch = _isNoclip.Value ? 1f : 0f;
			// Moves 1/0.5 = 2 per second, so the full ramp up or down takes 0.5 s.
			_noclipMusicPitch = Mathf.MoveTowards(_noclipMusicPitch, targetPitch, Time.deltaTime / NoclipMusicRampSeconds);
			_noclipMusicSource.pitch = _noclipMusicPitch;
			_noclipMusicPlayback.Active = _noclipMusicPitch > 0f;
		}

		private void OnCumulativeMovementChanged(float oldValue)
		{
			// Footsteps play only for live client updates, on ground, and standing upright.
			if (!EntityManager.IsClient || EntityManager.InRollBackState || !_isGrounded.Value)
				return;
			if (_isCrouching.Value || _isSliding.Value)
				return;
			var cumulative = _cumulativeHorizontalMovement.Value;
			// A drop below the last mark that still leaves at least one step is ignored; only a
			// drop below one step resets the mark.
			if (cumulative < _lastFootstepPlayed && cumulative >= MovementPerFootstep)
				return;
			if (cumulative < _lastFootstepPlayed)
				_lastFootstepPlayed = 0f;
			if (cumulative - _lastFootstepPlayed >= MovementPerFootstep)
			{
				// For example, last 1.55 and cumulative 3.2 differ by 1.65, so the mark becomes
				// floor(3.2 / 1.55) × 1.55 = 3.1 and a step plays.
				_lastFootstepPlayed = Mathf.Floor(cumulative / MovementPerFootstep) * MovementPerFootstep;
				AudioEventManager.PlaySoundEffect(SoundEffect.FootstepBasic, _unityPhys.ToWorld(_position.Value), 1f, null, GameType);
			}
		}

		protected override void SetAnimation()
		{
			_boneCache.SetAnimation(BuildAnimationInput());
		}

		/// <summary>
		/// Same as SetAnimation but posed at an explicit tick.
		/// </summary>
		private void SetAnimationAt(ushort tick)
		{
			var input = BuildAnimationInput();
			input.currentTick = tick;
			_boneCache.SetAnimation(input);
		}

		/// <summary>
		/// Continuous values are interpolated, while flags use current values. Dash elapsed is in
		/// seconds and includes the lerp factor.
		/// </summary>
		protected virtual PawnAnimationInput BuildAnimationInput()
		{
			var itemFireElapsed = ItemFireElapsed(true);
			return new PawnAnimationInput
			{
				velocity = _velocity.InterpolatedValue,
				look = _look.InterpolatedValue,
				headLookOffset = _headLookOffset.InterpolatedValue,
				isGrounded = _isGrounded.Value,
				timeSinceGrounded = (_ticksSinceGrounded.Value + EntityManager.LerpFactor) * NetworkGeneral.SecondsPerTick,
				isJumping = _isJumping.Value,
				isHoldingItem = _heldItemType.Value != HeldItemType.None,
				heldItemId = (byte)_heldItemType.Value,
				cumulativeHorizontalMovement = _cumulativeHorizontalMovement.InterpolatedValue,
				currentTick = EntityManager.Tick + EntityManager.LerpFactor,
				maxHorizontalSpeedSquared = CurrentMaxHorizontalSpeed * CurrentMaxHorizontalSpeed,
				itemFireElapsed = itemFireElapsed,
				fireVariant = (byte)_fireCount,
				isDashing = _dashTicksRemaining.Value > 0,
				dashIsGrounded = _dashIsGrounded.Value,
				dashElapsed = (DashDurationTicks - _dashTicksRemaining.Value + EntityManager.LerpFactor) * NetworkGeneral.SecondsPerTick,
				dashDirection = _dashDirection.Value,
				isCrouching = _isCrouching.Value,
				isSliding = _isSliding.Value,
				isNoclip = _isNoclip.Value
			};
		}

		protected override void OnLagCompensationStart()
		{
			base.OnLagCompensationStart();
			// Poses bones at the viewer's tick for the duration of lag compensation.
			SetAnimationAt(_lagCompBatcher.ViewerTick);
		}

		protected EntitySharedReference SpawnHumanoidRagdoll()
		{
			// Poses first so the captured bone rotations and positions match the pawn's current
			// state; the ragdoll also inherits its velocity.
			SetAnimation();
			var animator = _pawnAnimator.GetComponent<Animator>();
			var boneRotations = BaseHumanoidRagdollEntity.GetBoneRotations(animator);
			var bonePositions = BaseHumanoidRagdollEntity.GetBonePositions(animator);
			return ServerManager.AddEntity<BaseHumanoidRagdollEntity>(ragdoll =>
				ragdoll.Initialize(_position.Value, boneRotations, bonePositions, _velocity.Value,
					CoreAssetPath, VisualAssetPath, InventoryRef, GameType, PartModel));
		}
	}
}
