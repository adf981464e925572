// Stand-in for the game's own classes that the plug-in uses: items and their use, the player, enemies
// and hazards, the round, the HUD, the terminal's store and the ship's charger. Each does, in a
// one-machine session, what the plug-in relies on; the rest of the game is not here.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public int itemId;
    public string itemName;
    public List<ItemGroup> spawnPositionTypes;
    public bool twoHanded, twoHandedAnimation, disableHandsOnWall, canBeGrabbedBeforeGameStart, disallowUtilitySlot;
    public float weight = 1f;
    public bool itemIsTrigger, holdButtonUse, itemSpawnsOnGround, isConductiveMetal, isScrap;
    public int creditsWorth, highestSalePercentage, maxValue, minValue;
    public GameObject spawnPrefab;
    public bool requiresBattery;
    public float batteryUsage;
    public bool automaticallySetUsingPower;
    public string grabAnim, useAnim, pocketAnim, throwAnim;
    public float grabAnimationTime;
    public bool syncGrabFunction, syncUseFunction, syncDiscardFunction, syncInteractLRFunction, saveItemVariable, isDefensiveWeapon;
    public string[] toolTips;
    public int floorYOffset;
    public bool allowDroppingAheadOfPlayer;
    public Vector3 restingRotation;
    public bool meshOffset;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public AudioClip[] clinkAudios;
    public bool usableInSpecialAnimations, canBeInspected;
    // Where the item sits relative to the hand that holds it, and how high it rests on the floor.
    public Vector3 positionOffset, rotationOffset;
    public float verticalOffset;
    public Sprite itemIcon;
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int minRange, maxRange, scrapValue, creatureScanID, nodeType;
    public bool requiresLineOfSight;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true;
    public bool isHeld, isPocketed, deactivated, isInElevator, isInShipRoom, isBeingUsed;
    public PlayerControllerB playerHeldBy;
    public Battery insertedBattery;
    public MeshRenderer mainObjectRenderer;
    public float useCooldown;
    public int floorYRot;
    public string customGrabTooltip;
    private float cooldownLeft;

    public virtual void Start() { }

    public virtual void Update()
    {
        if (cooldownLeft > 0f) cooldownLeft -= Time.deltaTime;
    }

    // A held item follows the hand that holds it, placed by its Item's offsets.
    public virtual void LateUpdate()
    {
        if (!isHeld || playerHeldBy == null) return;
        Transform hand = playerHeldBy.ItemHolder;
        transform.SetPositionAndRotation(hand.position + hand.rotation * itemProperties.positionOffset,
            hand.rotation * Quaternion.Euler(itemProperties.rotationOffset));
    }

    // The use button: refused while the use cooldown runs, or when a battery item's battery is empty.
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (deactivated || cooldownLeft > 0f) return;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        cooldownLeft = useCooldown;
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }
    public virtual void EquipItem() => EnableItemMeshes(true);
    public virtual void PocketItem() => EnableItemMeshes(false);
    public virtual void DiscardItem() { }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = enable;
    }

    // In a one-machine session the server is here: the charge (in hundredths) is set at once.
    public void SyncBatteryServerRpc(int charge) => insertedBattery = new Battery(charge <= 0, charge / 100f);
}

public class ShotgunItem : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    // Plays the sound on every walkie-talkie that is switched on.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie walkie in FindObjectsOfType<WalkieTalkie>())
            if (walkie.isBeingUsed) walkie.GetComponent<AudioSource>()?.PlayOneShot(clip, vol);
    }
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public bool isEnemyDead;
    // Seconds of stun left.
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;
    public bool heardNoise;
    public Vector3 noisePosition;

    public virtual void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead) return;
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setToStunned ? setStunnedByPlayer : null;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) isEnemyDead = true;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        heardNoise = true;
        this.noisePosition = noisePosition;
    }
}

public class RadMechAI : EnemyAI
{
    public ParticleSystem blowtorchParticle;
    public AudioSource blowtorchAudio;
}

// An enemy's hit box, which hands hits on to the enemy.
public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public class Landmine : NetworkBehaviour, IHittable
{
    public bool hasExploded;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        hasExploded = true;
        return true;
    }
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

public class Turret : NetworkBehaviour, IHittable
{
    public TurretMode turretMode;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        turretMode = TurretMode.Berserk;
        return true;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    void Awake() => Instance = this;

    // Every living enemy within range hears it; from inside the closed ship it carries half as far.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (EnemyAI enemy in FindObjectsOfType<EnemyAI>())
            if (!enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public int shakes;
    public ScreenShakeType lastShake;
    void Awake() => Instance = this;

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        shakes++;
        lastShake = shakeType;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    // The layers that block sight and shots: Default, Room and Colliders.
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public bool hangarDoorsClosed = true;
    void Awake() => Instance = this;
}

// The ship's charger fills the battery of the item in the player's hands.
public class ItemCharger : NetworkBehaviour
{
    public void ChargeItem(PlayerControllerB player)
    {
        GrabbableObject item = player.currentlyHeldObjectServer;
        if (item != null && item.itemProperties.requiresBattery) item.SyncBatteryServerRpc(100);
    }
}

// The store: items bought by keyword with the group's credits, delivered onto the ship.
public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public List<Item> buyableItemsList = new List<Item>();
    public Transform deliveryPoint;

    // The store as the mod library extends it: its registered items are stocked when the terminal wakes.
    void Awake() => LethalLib.Modules.Items.StockAll(this);

    internal void Stock(Item item, TerminalNode info)
    {
        if (!buyableItemsList.Contains(item)) buyableItemsList.Add(item);
    }

    public static string Keyword(Item item) => item.itemName.ToLowerInvariant().Replace(' ', '-');

    public GrabbableObject Buy(string keyword, out string message)
    {
        Item item = buyableItemsList.FirstOrDefault(i => Keyword(i) == keyword);
        if (item == null) { message = $"There is no '{keyword}' in the store."; return null; }
        if (groupCredits < item.creditsWorth) { message = $"Not enough credits for {item.itemName} ({item.creditsWorth})."; return null; }
        groupCredits -= item.creditsWorth;
        GameObject spawned = Instantiate(item.spawnPrefab);
        Transform at = deliveryPoint != null ? deliveryPoint : transform;
        spawned.transform.SetPositionAndRotation(at.position + Vector3.up * item.verticalOffset, at.rotation);
        spawned.SetActive(true);
        spawned.GetComponent<NetworkObject>()?.Spawn();
        var grabbable = spawned.GetComponent<GrabbableObject>();
        grabbable.isInElevator = grabbable.isInShipRoom = true;
        message = $"Bought {item.itemName} for {item.creditsWorth} credits; {groupCredits} left.";
        return grabbable;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong actualClientId;
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public float timeSinceMakingLoudNoise;
        public bool isPlayerDead, isPlayerControlled = true, inSpecialInteractAnimation, isClimbingLadder, equippedUsableItemQE;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Transform upperSpine;
        // The hand an item is held in: in the first-person arms for the local player, in the body for others.
        public Transform localItemHolder, serverItemHolder;
        public int health = 100;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;

        internal bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
        public Transform ItemHolder => IsLocal ? localItemHolder : serverItemHolder;

        void Update() => timeSinceMakingLoudNoise += Time.deltaTime;

        // Takes the item into the current slot, or the first free one, and holds it.
        public bool GrabObject(GrabbableObject item)
        {
            if (item == null || !item.grabbable || item.isHeld || isPlayerDead) return false;
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : Array.IndexOf(ItemSlots, null);
            if (slot < 0) return false;
            SwitchToItemSlot(slot);
            ItemSlots[slot] = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.NetworkObject?.ChangeOwnership(actualClientId);
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.EquipItem();
            return true;
        }

        // The item in hand goes into the inventory; the one in the new slot, if any, comes out.
        public void SwitchToItemSlot(int slot)
        {
            GrabbableObject held = ItemSlots[currentItemSlot];
            if (slot == currentItemSlot) return;
            if (held != null)
            {
                held.isPocketed = true;
                held.PocketItem();
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
            if (isHoldingObject)
            {
                currentlyHeldObjectServer.isPocketed = false;
                currentlyHeldObjectServer.EquipItem();
            }
        }

        // Drops the item in hand at the player's feet.
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            item.DiscardItem();
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            item.transform.SetPositionAndRotation(transform.position + transform.forward * 0.8f + Vector3.up * item.itemProperties.verticalOffset, transform.rotation);
        }

        public void ActivateItem()
        {
            if (currentlyHeldObjectServer != null && !isPlayerDead) currentlyHeldObjectServer.UseItemOnClient(true);
        }

        // Q and E reach the held item only when it takes them.
        public void InteractLeftRight(bool right)
        {
            if (equippedUsableItemQE && currentlyHeldObjectServer != null) currentlyHeldObjectServer.ItemInteractLeftRight(right);
        }

        // A hit of force 1 (a shovel's) costs 20 health.
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            DamagePlayer(force * 20);
            return true;
        }

        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            isPlayerDead = health == 0;
        }
    }
}
