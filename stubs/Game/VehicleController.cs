// Stand-in for the game's vehicle (not the real game): the Cruiser's controller and the landmine's explosion.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum CarGearShift { Park = 1, Reverse = 2, Drive = 3 }

public class Landmine : NetworkBehaviour
{
    /// <summary>
    /// Only prints the position. killRange, damageRange, physicsForce and the other arguments are
    /// ignored, so nothing is hurt or pushed, whereas the game's explosion damages and knocks back
    /// what lies within those ranges.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false) =>
        Console.Out.WriteLine($"EXPLOSION at {explosionPosition}");
}

public class VehicleController : NetworkBehaviour
{
    public int vehicleID;
    public WheelCollider FrontLeftWheel, FrontRightWheel, BackLeftWheel, BackRightWheel;
    public WheelCollider[] otherWheels;
    public BoxCollider boundsCollider;
    public Collider ontopOfTruckCollider;
    public MeshRenderer mainBodyMesh, lod1Mesh, lod2Mesh;
    public GameObject destroyedTruckMesh, headlightsContainer, backLightsContainer, frontCabinLightContainer;
    public Material windshieldBrokenMat;
    public PlayerPhysicsRegion physicsRegion;
    public InteractTrigger driverSeatTrigger, passengerSeatTrigger;
    public Transform[] driverSideExitPoints, passengerSideExitPoints;
    public Transform clipboardPosition, healthMeter, oilPipePoint;
    public AudioSource hornAudio;
    public Rigidbody mainRigidbody;

    public int carHP, baseCarHP = 30, turboBoosts;
    public float stability = 0.5f, carHitPlayerForceFraction = 1f, carReactToPlayerHitMultiplier = 1f, internalStress;
    public CarGearShift gear = CarGearShift.Park;
    public bool drivePedalPressed, brakePedalPressed, ignitionStarted, honkingHorn, carDestroyed, magnetedToShip;
    public Vector2 moveInputVector;
    public float steeringInput, magnetTime;
    public Vector3 averageVelocity, syncedPosition;
    public bool hasBeenSpawned, inDropshipAnimation, localPlayerInControl, localPlayerInPassengerSeat;
    public PlayerControllerB currentDriver;

    [SerializeField] private string[] carTooltips = { "Gas pedal: [W]", "Brake: [S]", "Steer: [A] [D]" };
    [SerializeField] private MeshRenderer leftWheelMesh, rightWheelMesh, backLeftWheelMesh, backRightWheelMesh;
    private bool switchGearsBoostEnabled, keyIsInDriverHand;
    private float magnetRotationTime;
    private Vector3 magnetTargetPosition, magnetStartPosition, averageVelocityAtMagnetStart;
    private Quaternion magnetTargetRotation, magnetStartRotation;

    private static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
    private WheelCollider[] Wheels => new[] { FrontLeftWheel, FrontRightWheel, BackLeftWheel, BackRightWheel };

    private InputAction _turbo;

    private void Awake()
    {
        _turbo = new InputAction("Turbo", InputActionType.Button, "<Keyboard>/t");
        _turbo.performed += _ => { if (localPlayerInControl) AddTurboBoost(); };
        _turbo.Enable();
        driverSeatTrigger.onInteract.AddListener(p => { if (p == Local) TakeControlOfVehicle(); });
        driverSeatTrigger.onCancelAnimation.AddListener(p => { if (localPlayerInControl) LoseControlOfVehicle(); Exit(p, driverSideExitPoints); });
        passengerSeatTrigger.onInteract.AddListener(SetPassengerInCar);
        passengerSeatTrigger.onCancelAnimation.AddListener(p => { if (localPlayerInPassengerSeat) OnPassengerExit(); Exit(p, passengerSideExitPoints); });
    }

    private void OnDestroy() => _turbo.Disable();

    public override void OnNetworkSpawn() => hasBeenSpawned = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        mainRigidbody.centerOfMass = new Vector3(0f, -0.25f, 0.3f);
        SetWheelFriction();
        carHP = baseCarHP;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (magnetedToShip && StartOfRound.Instance != null)
        {
            magnetTime = Mathf.Min(magnetTime + Time.deltaTime, 1f);
            magnetRotationTime = Mathf.Min(magnetRotationTime + Time.deltaTime, 1f);
            mainRigidbody.isKinematic = true;
            transform.SetPositionAndRotation(
                Vector3.Lerp(magnetStartPosition, StartOfRound.Instance.elevatorTransform.TransformPoint(magnetTargetPosition), magnetTime),
                Quaternion.Slerp(magnetStartRotation, magnetTargetRotation, magnetRotationTime));
            averageVelocity = Vector3.zero;
        }
        else averageVelocity = mainRigidbody.velocity;

        if (localPlayerInControl && !carDestroyed)
        {
            if (switchGearsBoostEnabled && drivePedalPressed) mainRigidbody.AddForce(transform.forward * mainRigidbody.mass * 2f, ForceMode.Impulse);
            switchGearsBoostEnabled = false;
            GetVehicleInput();
            if (ignitionStarted && drivePedalPressed && gear == CarGearShift.Park) SetInternalStress(1f);
        }
        bool driven = localPlayerInControl && !carDestroyed;
        float motor = driven && ignitionStarted && drivePedalPressed && gear != CarGearShift.Park ? (gear == CarGearShift.Reverse ? -800f : 1200f) : 0f;
        float brake = !driven || brakePedalPressed || gear == CarGearShift.Park ? 2000f : 0f;
        foreach (WheelCollider w in Wheels) { w.motorTorque = motor; w.brakeTorque = brake; }

        if (honkingHorn && !hornAudio.isPlaying) hornAudio.Play();
        else if (!honkingHorn && hornAudio.isPlaying) hornAudio.Stop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetVehicleInput()
    {
        drivePedalPressed = moveInputVector.y > 0.1f;
        brakePedalPressed = moveInputVector.y < -0.1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWheelFriction()
    {
        foreach (WheelCollider w in Wheels)
        {
            WheelFrictionCurve f = w.forwardFriction; f.stiffness = 1f; w.forwardFriction = f;
            WheelFrictionCurve s = w.sidewaysFriction; s.stiffness = 1f; w.sidewaysFriction = s;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeControlOfVehicle()
    {
        currentDriver = Local;
        localPlayerInControl = keyIsInDriverHand = true;
        SetVehicleCollisionForPlayer(false, currentDriver);
        SetPlayerInCar(currentDriver);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoseControlOfVehicle()
    {
        localPlayerInControl = keyIsInDriverHand = drivePedalPressed = brakePedalPressed = false;
        currentDriver = null;
        moveInputVector = Vector2.zero;
        steeringInput = 0f;
    }

    public void SetPassengerInCar(PlayerControllerB player)
    {
        if (player != Local) return;
        localPlayerInPassengerSeat = true;
        SetVehicleCollisionForPlayer(false, player);
        SetPlayerInCar(player);
    }

    public void OnPassengerExit()
    {
        localPlayerInPassengerSeat = false;
    }

    private void Exit(PlayerControllerB player, Transform[] exits)
    {
        SetVehicleCollisionForPlayer(true, player);
        player.TeleportPlayer(exits[0].position);
    }

    public void SetPlayerInCar(PlayerControllerB player) { }

    public void SetVehicleCollisionForPlayer(bool setEnabled, PlayerControllerB player)
    {
        Collider[] mine = GetComponentsInChildren<Collider>(true);
        foreach (Collider c in player.GetComponentsInChildren<Collider>(true))
            foreach (Collider k in mine)
                if (!k.isTrigger) Physics.IgnoreCollision(c, k, !setEnabled);
    }

    public void SetIgnition(bool started) => ignitionStarted = started;

    /// <summary>
    /// Unlike a Netcode server RPC, these methods and MagnetCarServerRpc below run at once on the
    /// peer that calls them and send nothing to the server, so the changes they make stay on that
    /// peer.
    /// </summary>
    public void StartIgnitionServerRpc(int playerId) => ignitionStarted = true;
    public void RemoveKeyFromIgnitionServerRpc(int playerId) => ignitionStarted = false;

    public void ShiftToGearServerRpc(int gear, int playerId)
    {
        this.gear = (CarGearShift)gear;
        switchGearsBoostEnabled = true;
    }

    public void AddEngineOilServerRpc(int playerId, int hpToAdd) => carHP = Mathf.Min(carHP + hpToAdd, baseCarHP);
    public void SetHonkingLocalClient(bool honk) => honkingHorn = honk;

    public void ToggleHeadlightsLocalClient() => headlightsContainer.SetActive(!headlightsContainer.activeSelf);

    public void CollectItemsInTruck()
    {
        if (magnetedToShip) foreach (GrabbableObject g in physicsRegion.physicsTransform.GetComponentsInChildren<GrabbableObject>())
            g.isInElevator = g.isInShipRoom = true;
    }

    public void DealPermanentDamage(int damage)
    {
        if (!IsServer || carDestroyed) return;
        carHP -= damage;
        if (carHP <= 0) DestroyCar();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCar()
    {
        if (carDestroyed) return;
        carDestroyed = true;
        carHP = 0;
        Landmine.SpawnExplosion(transform.position + Vector3.up, true, 5.7f, 6f);
        destroyedTruckMesh.SetActive(true);
        mainBodyMesh.gameObject.SetActive(false);
        SetIgnition(false);
        honkingHorn = false;
        PlayerControllerB local = Local;
        if (local != null && (localPlayerInControl || localPlayerInPassengerSeat)) local.CancelSpecialTriggerAnimations();
        if (localPlayerInControl) LoseControlOfVehicle();
        if (localPlayerInPassengerSeat) OnPassengerExit();
        currentDriver = null;
        driverSeatTrigger.interactable = passengerSeatTrigger.interactable = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInternalStress(float carStressIncrease = 0f) => internalStress += carStressIncrease * Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddTurboBoost()
    {
        turboBoosts++;
        DoTurboBoost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoTurboBoost()
    {
        if (turboBoosts <= 0) return;
        turboBoosts--;
        mainRigidbody.AddForce(transform.forward * mainRigidbody.mass * 10f, ForceMode.Impulse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMagneting()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (!IsOwner) return;
        averageVelocityAtMagnetStart = averageVelocity;
        MagnetCarServerRpc(sor.elevatorTransform.InverseTransformPoint(sor.magnetPoint.position + sor.magnetPoint.forward * 3f),
            new Vector3(0f, Mathf.Round(transform.eulerAngles.y / 90f) * 90f, 0f), Local != null ? (int)Local.playerClientId : 0);
        CollectItemsInTruck();
    }

    public void MagnetCarServerRpc(Vector3 targetPos, Vector3 targetEuler, int playerId)
    {
        if (!magnetedToShip)
        {
            magnetTime = magnetRotationTime = 0f;
            magnetStartPosition = transform.position;
            magnetStartRotation = transform.rotation;
        }
        magnetedToShip = true;
        magnetTargetPosition = targetPos;
        magnetTargetRotation = Quaternion.Euler(targetEuler);
        mainRigidbody.isKinematic = StartOfRound.Instance.isObjectAttachedToMagnet = true;
        StartOfRound.Instance.attachedVehicle = this;
    }
}
