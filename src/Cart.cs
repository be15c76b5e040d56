using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace GolfCart;

/// <summary>Runs the car and its seats. Sits on the cart's <see cref="VehicleController"/>.</summary>
public class Cart : MonoBehaviour
{
	/// <summary>
	/// An empty seat holds this value. HostSeat, RefreshSeats and the host's watch compare against
	/// it.
	/// </summary>
	internal const ulong NoOne = ulong.MaxValue;

	internal const float WheelRadius = 0.36f;
	public Vector3 comLocal;
	public Vector3 basketFloorLocal;

	internal readonly InteractTrigger[] Rear = new InteractTrigger[2];

	/// <summary>Who is sitting where, on every screen. nobody sits here until the host says otherwise.</summary>
	internal readonly ulong[] RearSeat = { NoOne, NoOne };

	internal int LocalRear = -1;

	internal bool RestoredFromSave;

	internal VehicleController Vc;
	internal Rigidbody Rb;
	internal float ReverseHold;
	internal float Torque;

	private float _tiltTime, _watchTime;
	private bool _righting;

	private bool _wasHonking;
	private float _nextHornPing;
	internal const int HornNoiseId = 731406; // anything would do, given it's not the game's
	internal static readonly List<Cart> All = new();

	private float _nextDazzleCheck;
	private static readonly Dictionary<EnemyAI, float> DazzledUntil = new();

	internal InteractTrigger Hitch;
	internal ulong HitchedId;
	internal GrabbableObject HitchedItem;
	private Transform _towHolder;
	private Vector3 _trail;
	private bool _trailSet;
	private Collider[] _cartColliders;
	private GrabbableObject _candidate;

	internal static Cart Of(VehicleController vc) =>
		vc != null && vc.TryGetComponent<Cart>(out var c) ? c : null;

	internal static PlayerControllerB Local =>
		GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

	internal void Setup(VehicleController vc, Transform model)
	{
		var markers = model.Find("Markers");
		var basket = markers.Find("M_Basket");
		// The marker's one-unit-down point plus 5 mm, stored in the physics region's space.
		basketFloorLocal = vc.physicsRegion.physicsTransform.InverseTransformPoint(
			basket.TransformPoint(Vector3.down) + model.up * 0.005f);

		// the wheels pull the weight down, so they say where it hangs
		Vector3 axle = Vector3.zero;
		int wheels = 0;
		// Wheel markers are matched by name. With none found, the axle stays at zero.
		foreach (var side in new[] { "FL", "FR", "BL", "BR" })
			foreach (var t in markers.GetComponentsInChildren<Transform>(true))
				if (t.name == "M_Wheel_" + side) { axle += t.position; wheels++; }
		if (wheels > 0) axle /= wheels;
		comLocal = vc.transform.InverseTransformPoint(axle + Vector3.up * 0.1f); // a touch above the axle
		comLocal.x = 0f; // between the wheels
	}

	private void Awake()
	{
		Vc = GetComponent<VehicleController>();
		Rb = Vc.mainRigidbody != null ? Vc.mainRigidbody : GetComponent<Rigidbody>();

		foreach (var t in GetComponentsInChildren<InteractTrigger>(true))
			if (t.name == "GolfCartRearSeat0") Rear[0] = t;
			else if (t.name == "GolfCartRearSeat1") Rear[1] = t;

		for (int i = 0; i < 2; i++)
		{
			if (Rear[i] == null) { Plugin.Log.LogError($"Golf Cart: rear seat {i} missing."); continue; }
			// sitting down and standing up both come through the seat's own trigger
			int seat = i;
			Rear[i].onInteractEarly.AddListener(_ => SitLocal(seat));
			Rear[i].onCancelAnimation.AddListener(_ => LeaveLocal(seat));
		}

		SetupHitch();
		SetupLamps();
		All.Add(this);
	}

	private void OnDestroy()
	{
		All.Remove(this);
		// the load is parented to our holder; let it go so it doesn't vanish with the cart
		if (HitchedItem != null)
		{
			var item = HitchedItem;
			Detach(true, item.GetItemFloorPosition(item.transform.position + Vector3.up * 0.5f));
		}
		// cart gone while the local player sits: give them their collision back and get them up
		if (LocalRear >= 0 && Local != null)
		{
			// Cleared before cancelling, so a LeaveLocal reached from here returns early and sends
			// no second request.
			LocalRear = -1;
			Vc.SetVehicleCollisionForPlayer(true, Local);
			Local.CancelSpecialTriggerAnimations();
		}
	}

	/// <summary>The local player just sat down: stop them colliding with the car, put them in it.</summary>
	private void SitLocal(int i)
	{
		var player = Local;
		if (player == null) return;
		LocalRear = i;
		Vc.SetVehicleCollisionForPlayer(false, player);
		Vc.SetPlayerInCar(player);
		// The host may refuse. The seats shown come from ApplySeats.
		Net.RequestSeat(this, i, true);
	}

	/// <summary>The local player just walked off that seat: collide them, move them out, let go.</summary>
	private void LeaveLocal(int i)
	{
		var player = Local;
		if (LocalRear != i || player == null) return;
		LocalRear = -1;
		Vc.SetVehicleCollisionForPlayer(true, player);

		// seat 0 steps out on the driver's side, seat 1 on the passenger's;
		// the first exit point in clear sight of the player's eyes wins
		var exits = i == 0 ? Vc.driverSideExitPoints : Vc.passengerSideExitPoints;
		if (exits != null && exits.Length > 0)
		{
			// Used when no exit point is in clear sight: the second point, or the only one when
			// there is just one.
			var exit = exits[Mathf.Min(1, exits.Length - 1)];
			foreach (var e in exits)
				if (e != null && !Physics.Linecast(player.gameplayCamera.transform.position,
					e.position, 2305, QueryTriggerInteraction.Ignore))
				{ exit = e; break; }
			player.TeleportPlayer(exit.position, withRotation: false, 0f, false, true);
		}

		Net.RequestSeat(this, i, false);
	}

	/// <summary>The host's word now. Local players learn it here.</summary>
	internal void ApplySeats(ulong s0, ulong s1)
	{
		RearSeat[0] = s0;
		RearSeat[1] = s1;
		RefreshSeats();
	}

	/// <summary>A seat is yours to sit on only while nobody else holds it.</summary>
	internal void RefreshSeats()
	{
		// With no local player, a seat shows as usable only while it is empty.
		var me = Local != null ? Local.playerClientId : NoOne;
		for (int i = 0; i < 2; i++)
			if (Rear[i] != null)
				Rear[i].interactable = !Vc.carDestroyed && (RearSeat[i] == NoOne || RearSeat[i] == me);
	}

	/// <summary>Host only: a player asks to take or leave a seat. One seat per player.</summary>
	internal void HostSeat(ulong player, int seat, bool sit)
	{
		if (seat < 0 || seat > 1) return;
		if (sit)
		{
			// A seat held by someone else is refused. Asking again for your own seat passes and
			// changes nothing.
			if (RearSeat[seat] != NoOne && RearSeat[seat] != player) return;
			// Any other seat this player holds is freed first, so one player never holds both.
			for (int i = 0; i < 2; i++)
				if (RearSeat[i] == player) RearSeat[i] = NoOne;
			RearSeat[seat] = player;
		}
		else if (RearSeat[seat] == player)
		{
			RearSeat[seat] = NoOne;
		}
		RefreshSeats();
		Net.BroadcastSeats(this);
	}

	// alterations

	/// <summary>Sets a bag on the basket floor, turned to face back.</summary>
	internal void StockBag(PhysicsProp bag)
	{
		BagPlacement.Place(bag, this, basketFloorLocal, Quaternion.Euler(0f, 180f, 0f));
	}

	/// <summary>
	/// The cart's own load test: one space per item in the basket, two for a two-handed one,
	/// against the basket's capacity.
	/// </summary>
	internal bool HasRoomFor(GrabbableObject item)
	{
		var basket = Vc.physicsRegion != null ? Vc.physicsRegion.physicsTransform : null;
		// With no physics region there is always room.
		if (basket == null) return true;
		int weight = 0;
		foreach (var g in basket.GetComponentsInChildren<GrabbableObject>())
			if (g != item) weight += Weight(g);
		return weight + Weight(item) <= Settings.BasketCapacity;
	}

	/// <summary>
	/// A null item weighs 1.
	/// </summary>
	private static int Weight(GrabbableObject g) =>
		g != null && g.itemProperties != null && g.itemProperties.twoHanded ? 2 : 1;

	// ticking

	private void Update()
	{
		if (Net.IsHost)
		{
			// free the seats of anyone who left, died or wandered off
			if ((_watchTime += Time.deltaTime) > 0.5f)
			{
				_watchTime = 0f;
				bool changed = false;
				var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
				for (int i = 0; i < 2; i++)
				{
					if (RearSeat[i] == NoOne) continue;
					// Seat values are client ids used as indexes into allPlayerScripts. NoOne
					// never gets here, and an out-of-range id counts as gone.
					var p = all != null && (int)RearSeat[i] < all.Length ? all[(int)RearSeat[i]] : null;
					if (p != null && p.isPlayerControlled && !p.isPlayerDead && !Vc.carDestroyed
						&& Vector3.Distance(p.transform.position,
						Rear[i] != null ? Rear[i].transform.position : transform.position) <= 4f)
						continue;
					RearSeat[i] = NoOne;
					changed = true;
				}
				if (changed) { RefreshSeats(); Net.BroadcastSeats(this); }
				HostWatchTow();
			}
		}

		if (Vc == null) return;

		if (Net.IsHost) HostDazzle();
		UpdateHorn();
		UpdateTow();
		UpdateHitchHover();
	}

	/// <summary>Three behaviours the vehicle doesn't supply, owner's side.</summary>
	private void FixedUpdate()
	{
		// Only the owner runs this, and never while the cart is kinematic or righting.
		if (Vc == null || Rb == null || !Vc.IsOwner || Vc.magnetedToShip || Vc.carDestroyed
			|| !Vc.hasBeenSpawned || Vc.inDropshipAnimation || _righting || Rb.isKinematic) return;

		// 1. press it down onto its wheels while it is upright -----------------------------
		if (Vector3.Dot(transform.up, Vector3.up) > 0.5f)
			Rb.AddForce(-transform.up * Rb.mass * 3f, ForceMode.Force);

		// 2. cap the flat speed while someone drives, forwards and in reverse ----------------
		if (Vc.currentDriver != null)
		{
			Vector3 v = Rb.velocity;
			float top = (Vector3.Dot(new Vector3(v.x, 0f, v.z), transform.forward) >= 0f
				? Settings.TopSpeed : Settings.ReverseSpeed) * 1.08f;
			Vector3 flat = new(v.x, 0f, v.z);
			if (flat.magnitude > top)
				Rb.velocity = flat.normalized * top + Vector3.up * v.y;
		}

		// 3. right itself when it has lain tipped over and nearly still for a while ---------
		if (!Settings.SelfRighting) { _tiltTime = 0f; return; }
		// Tilt past 55° while slower than 2 m/s must last more than 1.5 s of physics time before
		// it rights itself. Between 55° and 60° the downforce still applies.
		if (Vector3.Angle(transform.up, Vector3.up) > 55f && Rb.velocity.magnitude < 2f) _tiltTime += Time.fixedDeltaTime;
		else _tiltTime = 0f;
		if (_tiltTime > 1.5f) { _tiltTime = 0f; RightNow(); }
	}

	/// <summary>Stand it back up, where it lies. Only the owner does this.</summary>
	internal bool RightNow()
	{
		// Returns false when refused, so callers can tell nothing started.
		if (_righting || !Vc.IsOwner || Vc.magnetedToShip || Vc.carDestroyed) return false;
		StartCoroutine(Right());
		return true;
	}

	private IEnumerator Right()
	{
		_righting = true;
		bool wasKinematic = Rb.isKinematic;
		// Restored to its earlier state at the end. While _righting is set, FixedUpdate does
		// nothing.
		Rb.isKinematic = true; // the wheels and the box would fight the move: let the move speak for them

		Vector3 p0 = transform.position;
		Quaternion r0 = transform.rotation;
		// keep only the heading, upright
		Vector3 flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
		// If forward points nearly straight up or down, the heading comes from up instead, and
		// failing that from world forward.
		if (flat.sqrMagnitude < 0.01f) flat = Vector3.ProjectOnPlane(transform.up, Vector3.up);
		if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
		Quaternion r1 = Quaternion.LookRotation(flat.normalized, Vector3.up);
		// Lifts 0.4 m while turning upright over 0.8 s.
		Vector3 p1 = p0 + Vector3.up * 0.4f;

		const float t1 = 0.8f;
		for (float t = 0f; t < t1; t += Time.deltaTime)
		{
			float f = Mathf.SmoothStep(0f, 1f, t / t1);
			transform.SetPositionAndRotation(Vector3.Lerp(p0, p1, f), Quaternion.Slerp(r0, r1, f));
			yield return null;
		}
		// The loop stops short of t1, so the end pose is set exactly.
		transform.SetPositionAndRotation(p1, r1);

		Rb.isKinematic = wasKinematic;
		if (!Rb.isKinematic) { Rb.velocity = Vector3.zero; Rb.angularVelocity = Vector3.zero; }
		// Given the end position so it matches where the cart now stands.
		Vc.syncedPosition = p1;
		_righting = false;
	}

	// the front lights -----------------------------------------------------

	private struct LampBase { public Light L; public HDAdditionalLightData Hd; public float Intensity, Range; }
	private readonly List<LampBase> _lamps = new();

	private void SetupLamps()
	{
		if (Vc.headlightsContainer == null) return;
		foreach (var l in Vc.headlightsContainer.GetComponentsInChildren<Light>(true))
		{
			// under HDRP the light's own intensity and range live on its HD data
			var hd = l.GetComponent<HDAdditionalLightData>();
			// The original values are kept so that ApplyBrightness always scales from them and
			// repeated calls don't compound.
			_lamps.Add(new LampBase
			{
				L = l,
				Hd = hd,
				Intensity = hd != null ? hd.intensity : l.intensity,
				Range = hd != null ? hd.range : l.range
			});
		}
		ApplyBrightness();
	}

	/// <summary>Scales each lamp's intensity by the brightness setting and its range by its square root.</summary>
	internal void ApplyBrightness()
	{
		float b = Mathf.Clamp(Plugin.HeadlightBrightness.Value, 0.5f, 3f);
		// Range grows more slowly than intensity. For b = 2, intensity doubles and range grows
		// about 1.41 times.
		float rangeB = Mathf.Sqrt(b);
		foreach (var lamp in _lamps)
		{
			if (lamp.L == null) continue;
			if (lamp.Hd != null) { lamp.Hd.intensity = lamp.Intensity * b; lamp.Hd.range = lamp.Range * rangeB; }
			else { lamp.L.intensity = lamp.Intensity * b; lamp.L.range = lamp.Range * rangeB; }
		}
	}

	internal static void ApplyBrightnessAll()
	{
		foreach (var c in All) if (c != null) c.ApplyBrightness();
	}

	private void UpdateHorn()
	{
		bool honking = Vc.honkingHorn && !Vc.carDestroyed;

		if (honking && Settings.HornLures)
		{
			// A noise goes out as the horn starts and then once a second while it is held. If
			// there is no RoundManager it is tried again next frame.
			if (!_wasHonking || Time.time >= _nextHornPing)
			{
				if (RoundManager.Instance != null)
				{
					_nextHornPing = Time.time + 1f;
					Vector3 pos = Vc.hornAudio != null ? Vc.hornAudio.transform.position : transform.position;
					RoundManager.Instance.PlayAudibleNoise(pos, Settings.LureRange, 1f,
						0, false, HornNoiseId);
				}
			}
		}
		_wasHonking = honking;
	}

	// headlights dazzle -------------------------------------------------------

	/// <summary>
	/// Host only. A forest giant or a giant kiwi that stands in the beam, faces it and is in clear
	/// sight of the lamps gets stunned, then is left alone for the cooldown.
	/// </summary>
	private void HostDazzle()
	{
		if (Time.time < _nextDazzleCheck) return;
		_nextDazzleCheck = Time.time + 0.25f;

		if (!Plugin.Dazzle.Value || Vc.carDestroyed || Vc.headlightsContainer == null
			|| !Vc.headlightsContainer.activeSelf) return;
		var rm = RoundManager.Instance;
		if (rm == null || rm.SpawnedEnemies == null) return;

		Vector3 eye0 = Vc.headlightsContainer.transform.position;
		Vector3 fwd = transform.forward;
		// Beam half-angle 30°, cosine about 0.866.
		float range = Plugin.DazzleRange.Value, cosCone = Mathf.Cos(30f * Mathf.Deg2Rad);

		foreach (var ai in rm.SpawnedEnemies)
		{
			if (ai == null || ai.isEnemyDead || ai.enemyType == null || !ai.enemyType.canBeStunned) continue;
			// already stunned
			if (ai.stunNormalizedTimer > 0f) continue;
			string kind = ai.GetType().Name;
			bool giant = kind == "ForestGiantAI", kiwi = kind == "GiantKiwiAI";
			if (!kiwi && !giant) continue;
			if (DazzledUntil.TryGetValue(ai, out float t) && Time.time < t) continue;

			Vector3 target = ai.eye != null ? ai.eye.position : ai.transform.position + Vector3.up * 2f;
			Vector3 to = target - eye0;
			float d = to.magnitude;
			// Anything closer than 0.5 m is skipped, which also keeps d well above zero for the
			// division below.
			if (d > range || d < 0.5f) continue;
			Vector3 toDir = to / d;
			if (Vector3.Dot(fwd, toDir) < cosCone) continue;
			// only when it faces the lights
			if (Vector3.Dot(ai.transform.forward, -toDir) < 0.2f) continue;
			if (Physics.Linecast(eye0 + fwd * 0.3f, target,
				StartOfRound.Instance.collidersAndRoomMaskAndDefault,
				QueryTriggerInteraction.Ignore)) continue;

			// Each enemy is left alone for the cooldown after a stun.
			DazzledUntil[ai] = Time.time + Plugin.DazzleCooldown.Value;
			float secs = Plugin.DazzleSeconds.Value;
			// every client stuns it, the host included
			Net.BroadcastDazzle(ai, secs);
			ApplyDazzle(ai, secs);
			Plugin.Log.LogInfo($"Golf Cart: headlights dazzle a {ai.enemyType.enemyName} for {secs:0.0} s.");
		}

		// Cleared wholesale once past 32 entries, so cooldowns still running then end early.
		if (DazzledUntil.Count > 32) DazzledUntil.Clear();
	}

	/// <summary>The stun itself, run locally on every client.</summary>
	internal static void ApplyDazzle(EnemyAI ai, float secs)
	{
		if (ai == null || ai.isEnemyDead) return;
		ai.SetEnemyStunned(true, secs, null);
	}

	// towing -----------------------------------------------------------------

	/// <summary>At the tow hook, near the ground. Where a load rides and where a pull starts.</summary>
	internal Vector3 HitchPoint
	{
		get
		{
			// Used without a hook: 2 m behind the cart.
			if (Hitch == null) return transform.position - transform.forward * 2f; // no hook: behind the cart
			var box = Hitch.GetComponent<BoxCollider>();
			return box != null ? Hitch.transform.TransformPoint(box.center) : Hitch.transform.position;
		}
	}

	private void SetupHitch()
	{
		foreach (var t in GetComponentsInChildren<InteractTrigger>(true))
			if (t.name == "GolfCartHitch") Hitch = t;
		if (Hitch == null) { Plugin.Log.LogError("Golf Cart: tow hitch missing."); return; }
		// a press asks the host, who decides for everyone
		Hitch.onInteract.AddListener(_ => LocalHitchPressed());

		_towHolder = new GameObject("GolfCartTowHolder").transform;
		// The holder is a child of the cart and goes with it, which is why OnDestroy lets the load
		// go first.
		_towHolder.SetParent(transform, false);
	}

	private void LocalHitchPressed()
	{
		// HitchedId 0 means nothing is hitched. With something on, a press asks to unhitch.
		if (HitchedId != 0)
		{
			Net.RequestHitch(this, 0);
			return;
		}
		if (_candidate != null && _candidate.NetworkObject != null)
			Net.RequestHitch(this, _candidate.NetworkObject.NetworkObjectId);
	}

	/// <summary>The prompt on the end of the hook. Cart's own query, because the hook is ours.</summary>
	private void UpdateHitchHover()
	{
		if (Hitch == null) return;
		var player = Local;
		if (player == null || Vector3.Distance(player.transform.position, HitchPoint) > 8f) return;

		_candidate = null;
		if (Tow.CargoType == null)
		{
			Hitch.interactable = false;
			Hitch.disabledHoverTip = "Tow hitch (needs Heavy Scrap)";
			return;
		}
		if (!Settings.Tow)
		{
			Hitch.interactable = false;
			Hitch.disabledHoverTip = "Tow hitch (off in the host's settings)";
			return;
		}
		if (Vc.carDestroyed || Vc.magnetedToShip) { Hitch.interactable = false; Hitch.disabledHoverTip = "Tow hitch"; return; }

		if (HitchedId != 0)
		{
			Hitch.interactable = true;
			Hitch.hoverTip = "Unhitch " + Tow.Name(HitchedItem) + " : [E]";
			return;
		}
		// the nearest heavy scrap within 3 m of the hook, if any
		_candidate = Tow.Nearest(HitchPoint, 3f);
		Hitch.interactable = _candidate != null;
		if (_candidate != null) Hitch.hoverTip = "Hitch " + Tow.Name(_candidate) + " : [E]";
		else Hitch.disabledHoverTip = "Tow hitch: set heavy scrap down here";
	}

	/// <summary>The host's word on what hangs from the hook. 0 means nothing.</summary>
	internal void ApplyHitch(ulong id, bool fall, Vector3 floor)
	{
		if (HitchedItem != null)
		{
			// The current load is dropped only when the id changes or is cleared.
			if (id == 0 || HitchedItem.NetworkObject == null || HitchedItem.NetworkObject.NetworkObjectId != id)
				Detach(fall, floor);
		}
		HitchedId = id;
		// The object may not be spawned here yet. UpdateTow keeps retrying while HitchedId is set.
		if (id != 0 && HitchedItem == null) TryAttach();
	}

	private void TryAttach()
	{
		var nm = NetworkManager.Singleton;
		if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(HitchedId, out var no) || no == null) return;
		var item = no.GetComponentInChildren<GrabbableObject>();
		if (item == null || Tow.Carried(item)) return;

		HitchedItem = item;
		item.parentObject = _towHolder;
		item.isHeldByEnemy = true;
		item.hasHitGround = false;
		item.reachedFloorTarget = false;
		// The load and the cart don't collide while towing, so the load can't shove the cart.
		Collide(item, false);
		_trailSet = false;
		Plugin.Log.LogInfo("Golf Cart: towing " + Tow.Name(item) + ".");
	}

	private void Detach(bool fall, Vector3 floor)
	{
		var item = HitchedItem;
		HitchedItem = null;
		if (item == null) return;

		Collide(item, true);
		// The parent is cleared only if it is still the holder.
		if (item.parentObject == _towHolder) item.parentObject = null;
		item.isHeldByEnemy = false;
		// It is set on the floor only if nobody has picked it up meanwhile.
		if (fall && !Tow.Carried(item) && !item.isHeld) Tow.Land(item, floor);
		Plugin.Log.LogInfo("Golf Cart: unhitched " + Tow.Name(item) + ".");
	}

	/// <summary>Turns collision between the load and the cart's own colliders on or off.</summary>
	private void Collide(GrabbableObject g, bool on)
	{
		// The cart's colliders are gathered on first use and reused.
		if (_cartColliders == null) _cartColliders = GetComponentsInChildren<Collider>(true);
		foreach (var c in g.GetComponentsInChildren<Collider>(true))
			foreach (var k in _cartColliders)
				if (c != null && k != null && !c.isTrigger && !k.isTrigger)
					Physics.IgnoreCollision(c, k, !on);
	}

	/// <summary>Drags the load along behind the hook, resting on whatever ground lies under it.</summary>
	private void UpdateTow()
	{
		if (HitchedId != 0 && HitchedItem == null) TryAttach();
		var item = HitchedItem;
		if (item == null) return;

		// Picked up or despawned: let go locally without a drop. The host sends the official
		// unhitch at once, so the load isn't hitched again when it is put down.
		if (item.isHeld || Tow.Carried(item) || item.NetworkObject == null || !item.NetworkObject.IsSpawned)
		{
			Detach(false, Vector3.zero);
			if (Net.IsHost) { ApplyHitch(0, false, Vector3.zero); Net.BroadcastHitch(this, false, Vector3.zero); }
			return;
		}
		if (item.parentObject != _towHolder) item.parentObject = _towHolder;

		Vector3 hitch = HitchPoint;
		float length = Settings.TowLength + Tow.HalfLength(item);
		if (!_trailSet)
		{
			// The first frame places the load straight behind the hook.
			_trail = hitch - Flat(transform.forward) * length;
			_trailSet = true;
		}

		// the load trails the hook at a fixed length, like a rope
		Vector3 back = _trail - hitch;
		back.y = 0f;
		if (back.sqrMagnitude < 0.0001f) back = -Flat(transform.forward);
		// The load keeps its direction from the hook but is held at TowLength plus half the item's
		// length.
		_trail = hitch + back.normalized * length;
		_trail.y = hitch.y;

		Vector3 normal = Vector3.up;
		// Used when nothing is hit: 0.4 m below the hook.
		float ground = hitch.y - 0.4f;
		float best = float.MinValue;
		// Casts from 1.5 m above the trail point down 4 m. The highest hit that isn't the cart or
		// the load wins.
		foreach (var hit in Physics.RaycastAll(_trail + Vector3.up * 1.5f, Vector3.down, 4f,
			268437760, QueryTriggerInteraction.Ignore))
		{
			if (hit.rigidbody != null && hit.rigidbody == Rb) continue;
			if (hit.collider != null && hit.collider.transform.IsChildOf(transform)) continue;
			if (hit.collider != null && hit.collider.transform.IsChildOf(item.transform)) continue;
			if (hit.point.y > best) { best = hit.point.y; normal = hit.normal; }
		}
		if (best > float.MinValue) ground = best;
		_trail.y = ground;

		var props = item.itemProperties;
		Vector3 ahead = Vector3.ProjectOnPlane(hitch - _trail, normal);
		if (ahead.sqrMagnitude < 0.0001f) ahead = Flat(transform.forward);
		Quaternion facing = Quaternion.LookRotation(ahead.normalized, normal);
		Vector3 rest = _trail + normal * (props != null ? props.verticalOffset : 0f) + Vector3.up * 0.02f;
		// The item's own rotation and position offsets are undone, so the item itself lands at
		// rest facing ahead.
		Quaternion rot = props != null ? facing * Quaternion.Inverse(Quaternion.Euler(props.rotationOffset)) : facing;
		_towHolder.SetPositionAndRotation(props != null ? rest - rot * props.positionOffset : rest, rot);
		if (item.radarIcon != null) item.radarIcon.position = rest;
	}

	private static Vector3 Flat(Vector3 v)
	{
		v.y = 0f;
		// A vector with no flat part falls back to world forward.
		return v.sqrMagnitude > 1e-06f ? v.normalized : Vector3.forward;
	}

	/// <summary>Host only: a player near the hook asks to hitch something, or to let go (id 0).</summary>
	internal void HostHitch(int player, ulong id)
	{
		var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
		// The host allows 6 m for the player and 4 m for the item. The local prompt looks within 3
		// m.
		var p = all != null && player >= 0 && player < all.Length ? all[player] : null;
		if (p == null || p.isPlayerDead || !p.isPlayerControlled
			|| Vector3.Distance(p.transform.position, HitchPoint) > 6f) return;

		if (id == 0)
		{
			if (HitchedId != 0) HostDrop();
			return;
		}
		// Only one load at a time, and none while towing is off or the cart is unusable.
		if (HitchedId != 0 || !Settings.Tow || Vc.carDestroyed || Vc.magnetedToShip) return;

		var nm = NetworkManager.Singleton;
		if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) return;
		var item = no.GetComponentInChildren<GrabbableObject>();
		if (!Tow.IsCargo(item) || !Tow.Loose(item)
			|| Vector3.Distance(item.transform.position, HitchPoint) > 4f) return;

		ApplyHitch(id, false, Vector3.zero);
		Net.BroadcastHitch(this, false, Vector3.zero);
	}

	/// <summary>Host only: let the load go where it is, and set it on the floor.</summary>
	internal void HostDrop()
	{
		var item = HitchedItem;
		Vector3 floor = item != null
			? item.GetItemFloorPosition(item.transform.position + Vector3.up * 0.5f)
			: Vector3.zero;
		// It falls to the floor only when there was an item to drop.
		ApplyHitch(0, item != null, floor);
		Net.BroadcastHitch(this, item != null, floor);
	}

	/// <summary>Host only: unhitch when the cart can't tow any more or the load was taken.</summary>
	private void HostWatchTow()
	{
		if (HitchedId == 0) return;
		var item = HitchedItem;
		if (Vc.carDestroyed || Vc.magnetedToShip || !Settings.Tow)
		{
			HostDrop();
			return;
		}
		if (item == null)
		{
			var nm = NetworkManager.Singleton;
			// The load never attached here and is no longer spawned, so the hitch is cleared.
			if (nm == null || !nm.SpawnManager.SpawnedObjects.ContainsKey(HitchedId))
			{
				ApplyHitch(0, false, Vector3.zero);
				Net.BroadcastHitch(this, false, Vector3.zero);
			}
			return;
		}
		if (item.isHeld || Tow.Carried(item))
		{
			ApplyHitch(0, false, Vector3.zero);
			Net.BroadcastHitch(this, false, Vector3.zero);
		}
	}
}
