// Stand-in for the game (not the real game): grabbable items, their Item data, the item list and scan nodes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId, minValue, maxValue;
    public GameObject spawnPrefab;
    public bool twoHanded, twoHandedAnimation, itemSpawnsOnGround = true;
    public float weight = 1f, verticalOffset;
    public List<ItemGroup> spawnPositionTypes = new();
    public Vector3 restingRotation, rotationOffset, positionOffset;
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue;
}

public class GrabbableObject : NetworkBehaviour
{
    internal const int FloorMask = 2305, DropMask = FloorMask | 1 << 30;
    public Item itemProperties;
    public bool isHeld, isHeldByEnemy, isPocketed, hasHitGround, reachedFloorTarget, isInElevator, isInShipRoom, isInFactory;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject, radarIcon;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition, originalScale = Vector3.one;
    public int scrapValue;
    public MeshRenderer mainObjectRenderer;

    public virtual void Start()
    {
        // Places the item on the floor in one step and marks the fall as finished, ignoring
        // randomizePosition and justSpawned; the game's item instead resets fallTime to zero and
        // lowers itself to targetFloorPosition over the following frames.
        if (!reachedFloorTarget) FallToGround(false, true);
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null || itemProperties == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, FloorMask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f) : startPosition;
    }

    [MethodImpl(NoInlining)]
    public void FallToGround(bool randomizePosition = false, bool justSpawned = false, Vector3 startFallingPosition = default)
    {
        Vector3 floor = GetItemFloorPosition(startFallingPosition != Vector3.zero ? startFallingPosition : transform.position + Vector3.up * 0.25f);
        Vector3 rest = itemProperties != null ? itemProperties.restingRotation : Vector3.zero;
        transform.SetPositionAndRotation(floor, Quaternion.Euler(rest.x, transform.eulerAngles.y, rest.z));
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
        fallTime = 1f;
        hasHitGround = reachedFloorTarget = true;
    }

    [MethodImpl(NoInlining)] public virtual void OnPlaceObject() { }

    [MethodImpl(NoInlining)]
    public NetworkObject GetPhysicsRegionOfDroppedObject(PlayerControllerB playerDropping, out Vector3 hitPoint) =>
        DropRegion(playerDropping, out hitPoint);

    [MethodImpl(NoInlining)]
    public NetworkObject GetPhysicsRegionOfDroppedObjectSynced(PlayerControllerB playerDropping, out Vector3 hitPoint) =>
        DropRegion(playerDropping, out hitPoint);

    internal static Vector3 DropStart(PlayerControllerB p)
    {
        Vector3 f = p.transform.forward;
        f.y = 0f;
        return p.gameplayCamera.transform.position + f.normalized;
    }

    private static NetworkObject DropRegion(PlayerControllerB p, out Vector3 hitPoint)
    {
        hitPoint = Vector3.zero;
        if (p == null || !Physics.Raycast(DropStart(p), Vector3.down, out RaycastHit hit, 10f, DropMask, QueryTriggerInteraction.Ignore)) return null;
        foreach (PlayerPhysicsRegion r in FindObjectsOfType<PlayerPhysicsRegion>())
            if (r.enabled && r.itemDropCollider != null && r.itemDropCollider.enabled && r.itemDropCollider.bounds.Contains(hit.point))
            {
                hitPoint = hit.point;
                return r.GetComponentInParent<NetworkObject>();
            }
        return null;
    }
}

public class PhysicsProp : GrabbableObject { }
