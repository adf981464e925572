/*
 * Gives players in configured suits a guitar of their own and keeps every peer agreeing on who
 * holds one and whether it is being played. PersonalRunner calls Tick every frame. Tick registers
 * the message handlers once per session and binds guitars by network id. On the host it grants or
 * despawns guitars and broadcasts the table. It then reads the local toggle key. Playing puts the
 * guitar into the current slot and keeps the slot's previous item aside, and stopping puts that
 * item back. Harmony prefixes on slot switching, discarding, dropping all items and the ship save
 * keep that stash consistent with the game's own item handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Netcode;

namespace HiggsGuitar
{
    // A guitar of one's own for players wearing one of the configured suits.
    // The host spawns it, keeps a table of the wearers and their guitars and
    // sends it to the clients over named messages; play toggles are relayed
    // the same way. Each client looks the guitar up by its network id.
    internal static class Personal
    {
        /// <summary>
        /// Each name gets one handler in Tick, and Receive dispatches on the name.
        /// </summary>
        private const string Hello = "HG.Hello";
        private const string TableMsg = "HG.Table";
        private const string PlayMsg = "HG.Play";
        /// <summary>
        /// Keyed by player index (playerClientId), the same index used into allPlayerScripts, so a
        /// player has at most one entry.
        /// </summary>
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        /// <summary>
        /// The manager the handlers were registered on. A different instance means a new session,
        /// so handlers are registered again and the table is cleared.
        /// </summary>
        private static CustomMessagingManager registered;
        private static bool saidHello;
        /// <summary>
        /// Deadlines in unscaled time: the host re-checks suits every 0.5 s and re-sends the table
        /// every 3 s.
        /// </summary>
        private static float nextHostCheck, nextTableSend;
        /// <summary>
        /// Set on the host whenever the table changes, so the next HostTick broadcasts it at once
        /// instead of waiting for the 3 s timer.
        /// </summary>
        private static bool tableDirty;
        /// <summary>
        /// Looked up by reflection. If it is missing, Play does nothing and Stop only restores the
        /// stash.
        /// </summary>
        private static readonly MethodInfo switchToItemSlot =
            typeof(PlayerControllerB).GetMethod("SwitchToItemSlot", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo sinceSwitchField =
            typeof(PlayerControllerB).GetField("timeSinceSwitchingSlots", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        internal class Entry
        {
            /// <summary>
            /// Index into allPlayerScripts, also the dictionary key.
            /// </summary>
            public int Player;
            /// <summary>
            /// Network object id of the guitar; 0 means no guitar to look up.
            /// </summary>
            public ulong GuitarId;
            /// <summary>
            /// Stays null on a client until the object with GuitarId has spawned there and Resolve
            /// finds it.
            /// </summary>
            public HiggsGuitarItem Guitar;
            public bool Playing;
            /// <summary>
            /// Slot the guitar was put into; 50 selects ItemOnlySlot instead of ItemSlots.
            /// </summary>
            public int Slot;
            /// <summary>
            /// Item that was in Slot when playing started, put back by RestoreStash.
            /// </summary>
            public GrabbableObject Stashed;
            /// <summary>
            /// Set once Carry has run for the guitar. Only bound entries can later be dropped as
            /// lost.
            /// </summary>
            public bool Bound;
            /// <summary>
            /// Negative when no despawn is scheduled. Otherwise it is the unscaled time after which
            /// the host despawns the guitar.
            /// </summary>
            public float DespawnAt = -1f;
        }

        private static float SinceSwitch(PlayerControllerB p)
        {
            // Without the field it reports 1 s, so the 0.2 s guard in KeyTick never blocks.
            return sinceSwitchField == null ? 1f : (float)sinceSwitchField.GetValue(p);
        }

        internal static bool IsPersonal(GrabbableObject item)
        {
            if (item == null)
                return false;
            // Compares by reference against every entry's guitar.
            foreach (Entry entry in entries.Values)
                if (entry.Guitar == item)
                    return true;
            return false;
        }

        internal static Entry Of(PlayerControllerB player)
        {
            if (player == null)
                return null;
            Entry entry;
            return entries.TryGetValue((int)player.playerClientId, out entry) ? entry : null;
        }

        private static PlayerControllerB PlayerAt(int index)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || index < 0 || index >= round.allPlayerScripts.Length)
                return null;
            return round.allPlayerScripts[index];
        }

        private static PlayerControllerB Me
        {
            get { return GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController; }
        }

        /// <summary>
        /// The config value is a comma-separated list compared after trimming and ignoring case.
        /// For example, "Guitar, Bard" matches a suit named "bard ". A suit id outside the
        /// unlockables list counts as no match.
        /// </summary>
        internal static bool WearsGuitarSuit(PlayerControllerB p)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || p == null || p.currentSuitID < 0 || p.currentSuitID >= round.unlockablesList.unlockables.Count)
                return false;
            string suit = round.unlockablesList.unlockables[p.currentSuitID].unlockableName;
            if (string.IsNullOrEmpty(suit))
                return false;
            foreach (string entry in Plugin.PersonalSuits.Value.Split(','))
                if (string.Equals(entry.Trim(), suit.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Order per frame: reset outside a session, register handlers, greet the host, bind
        /// guitars, run host duties, then read the local key.
        /// </summary>
        internal static void Tick()
        {
            NetworkManager network = NetworkManager.Singleton;
            bool inGame = network != null && network.IsListening && network.CustomMessagingManager != null && StartOfRound.Instance != null;
            if (!inGame)
            {
                // Leaving the session forgets the registration, so the next session registers its
                // handlers again.
                if (registered != null || entries.Count > 0)
                {
                    registered = null;
                    entries.Clear();
                }
                return;
            }
            if (!ReferenceEquals(registered, network.CustomMessagingManager))
            {
                registered = network.CustomMessagingManager;
                saidHello = false;
                entries.Clear();
                foreach (string name in new[] { Hello, TableMsg, PlayMsg })
                {
                    // Each handler is bound to its own message name.
                    string captured = name;
                    registered.RegisterNamedMessageHandler(name, (sender, reader) => Receive(captured, sender, reader));
                }
            }
            // A client asks the host (client id 0) for the table once per session. The one-byte
            // payload is not read by the host.
            if (!network.IsServer && !saidHello && Me != null)
            {
                saidHello = true;
                SendTo(Hello, 0, new byte[1]);
            }
            // Runs on the host too, binding guitars it has just granted.
            Resolve();
            if (network.IsServer)
                HostTick();
            KeyTick();
        }

        // Looks up guitars not yet found by their network id and binds them to
        // their players; entries whose guitar is gone are dropped.
        private static void Resolve()
        {
            // Iterates a copy because lost entries are removed during the loop.
            foreach (Entry entry in new List<Entry>(entries.Values))
            {
                PlayerControllerB player = PlayerAt(entry.Player);
                if (entry.Guitar == null && entry.GuitarId != 0 && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(entry.GuitarId, out NetworkObject found) && found != null)
                    entry.Guitar = found.GetComponent<HiggsGuitarItem>();
                // Only a bound entry whose id is no longer spawned counts as lost. A client
                // waiting for the guitar to arrive keeps its entry.
                bool lost = entry.GuitarId != 0 && entry.Guitar == null && !NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(entry.GuitarId) && entry.Bound;
                if (lost)
                {
                    // The stashed item is put back before the entry is forgotten; otherwise it
                    // would stay out of the slot.
                    if (entry.Playing && player != null)
                        RestoreStash(player, entry);
                    entries.Remove(entry.Player);
                    continue;
                }
                // Binding happens once per entry; later frames leave the guitar's held state to
                // the game.
                if (entry.Guitar != null && player != null && !entry.Bound)
                {
                    entry.Bound = true;
                    Carry(entry.Guitar, player);
                }
            }
        }

        private static void HostTick()
        {
            // Every 0.5 s each player is compared with the wanted state. Turning PersonalEnabled
            // off makes no player want a guitar.
            if (Time.unscaledTime >= nextHostCheck)
            {
                nextHostCheck = Time.unscaledTime + 0.5f;
                StartOfRound round = StartOfRound.Instance;
                for (int index = 0; index < round.allPlayerScripts.Length; index++)
                {
                    PlayerControllerB player = round.allPlayerScripts[index];
                    bool wants = Plugin.PersonalEnabled.Value && player != null && player.isPlayerControlled && !player.isPlayerDead && !player.disconnectedMidGame && WearsGuitarSuit(player);
                    Entry entry;
                    entries.TryGetValue(index, out entry);
                    // Branches: no entry gets a guitar; wanting it again during the grace period
                    // cancels the despawn; no longer wanting it stops play and schedules a despawn
                    // 1 s later; an expired schedule removes the entry and despawns the guitar.
                    // For example, a suit change at t=10 sets DespawnAt to 11, and the first check
                    // at or after 11 despawns it.
                    if (wants && entry == null)
                        Grant(player);
                    else if (wants && entry != null && entry.DespawnAt >= 0f)
                        entry.DespawnAt = -1f;
                    else if (!wants && entry != null && entry.DespawnAt < 0f)
                    {
                        if (entry.Playing && player != null)
                            Stop(player, entry, !player.isPlayerDead);
                        entry.DespawnAt = Time.unscaledTime + 1f; // suit change: the guitar goes away
                        // The scheduled entry is left out of the next table, so clients drop it
                        // before the despawn.
                        tableDirty = true;
                    }
                    else if (entry != null && entry.DespawnAt >= 0f && Time.unscaledTime >= entry.DespawnAt)
                    {
                        entries.Remove(index);
                        tableDirty = true;
                        if (entry.Guitar != null)
                        {
                            NetworkObject own = entry.Guitar.GetComponent<NetworkObject>();
                            if (own != null && own.IsSpawned)
                                own.Despawn(true);
                        }
                    }
                }
            }
            // The table goes out when something changed or 3 s after the last send, so late or
            // missed updates are corrected.
            if (tableDirty || Time.unscaledTime >= nextTableSend)
            {
                tableDirty = false;
                nextTableSend = Time.unscaledTime + 3f;
                Broadcast(TableMsg, BuildTable());
            }
        }

        private static void Grant(PlayerControllerB p)
        {
            GameObject prefab = GuitarAssets.Item == null ? null : GuitarAssets.Item.spawnPrefab;
            // Without a loaded prefab no guitar is granted, and the next check tries again.
            if (prefab == null)
                return;
            // Spawned one unit above the player under propsContainer. Spawn(false) keeps it from
            // being destroyed with the scene.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.up, Quaternion.identity, StartOfRound.Instance.propsContainer);
            instance.SetActive(true);
            NetworkObject network = instance.GetComponent<NetworkObject>();
            network.Spawn(false);
            // Ownership goes to the player's client unless the player is the host, whose client id
            // is 0.
            if (p.actualClientId != 0)
                network.ChangeOwnership(p.actualClientId);
            // The host sets Guitar directly, so its own Resolve binds it on the next Tick without
            // waiting for a lookup.
            Entry entry = new Entry { Player = (int)p.playerClientId, GuitarId = network.NetworkObjectId, Guitar = instance.GetComponent<HiggsGuitarItem>() };
            entries[entry.Player] = entry;
            tableDirty = true;
            Plugin.Log.LogInfo("Gave " + p.playerUsername + " his own guitar (he wears the " + StartOfRound.Instance.unlockablesList.unlockables[p.currentSuitID].unlockableName + " suit).");
        }

        // Marks the guitar as held by the player; it is pocketed unless it is
        // the object in hand.
        private static void Carry(HiggsGuitarItem g, PlayerControllerB p)
        {
            // Sets the held state directly rather than through the game's grab path, and keeps the
            // guitar from being grabbed by players or enemies.
            g.grabbable = false;
            g.grabbableToEnemies = false;
            g.playerHeldBy = p;
            g.isHeld = true;
            g.hasHitGround = false;
            g.isInFactory = p.isInsideFactory;
            g.isInShipRoom = p.isInHangarShipRoom;
            g.isInElevator = p.isInElevator;
            // The local player's guitar follows the local item holder; other players' guitars
            // follow their server holder.
            g.parentObject = p == Me ? p.localItemHolder : p.serverItemHolder;
            g.EnablePhysics(false);
            if (p.currentlyHeldObjectServer != g)
            {
                g.isPocketed = true;
                g.EnableItemMeshes(false);
            }
        }

        // Puts the guitar into the given slot and keeps the item that was there
        // aside until playing stops.
        private static void Play(PlayerControllerB p, Entry entry, int slot)
        {
            if (entry.Playing || entry.Guitar == null || switchToItemSlot == null)
                return;
            Carry(entry.Guitar, p);
            // Slot 50 reads ItemOnlySlot. An index outside ItemSlots stashes nothing.
            GrabbableObject stash = slot == 50 ? p.ItemOnlySlot : (slot >= 0 && slot < p.ItemSlots.Length ? p.ItemSlots[slot] : null);
            // If the guitar already sits in the slot, there is nothing to keep aside.
            if (stash == entry.Guitar)
                stash = null;
            // The slot is emptied so SwitchToItemSlot can fill it with the guitar.
            SetSlot(p, slot, null);
            entry.Stashed = stash;
            entry.Slot = slot;
            // Playing is set before the switch, so the BeforeSwitch prefix sees the guitar as its
            // fill item and leaves the stash alone.
            entry.Playing = true;
            switchToItemSlot.Invoke(p, new object[] { slot, entry.Guitar });
        }

        private static void Stop(PlayerControllerB p, Entry entry, bool backToHands)
        {
            if (!entry.Playing)
                return;
            // The stash is restored first. The following switch to the current slot with no fill
            // item then puts the restored item in hand, and BeforeSwitch ignores it because
            // Playing is already false.
            RestoreStash(p, entry);
            if (backToHands && switchToItemSlot != null && p.currentlyHeldObjectServer == entry.Guitar)
                switchToItemSlot.Invoke(p, new object[] { p.currentItemSlot, null });
        }

        private static void RestoreStash(PlayerControllerB p, Entry entry)
        {
            GrabbableObject stash = entry.Stashed;
            int slot = entry.Slot;
            // State is cleared first, so a repeated call finds nothing to restore.
            entry.Playing = false;
            entry.Stashed = null;
            GrabbableObject slotNow = slot == 50 ? p.ItemOnlySlot : (slot >= 0 && slot < p.ItemSlots.Length ? p.ItemSlots[slot] : null);
            // The stash is put back only if the slot still holds the guitar or is empty. An item
            // placed there meanwhile is left in place.
            if (slotNow == entry.Guitar || slotNow == null)
                SetSlot(p, slot, stash);
            // Only the local player's HUD is updated: the slot icon shows the restored item, or is
            // hidden when nothing was stashed.
            if (p == Me && HUDManager.Instance != null)
            {
                Image icon = slot == 50 ? HUDManager.Instance.itemOnlySlotIcon : (slot >= 0 && slot < HUDManager.Instance.itemSlotIcons.Length ? HUDManager.Instance.itemSlotIcons[slot] : null);
                if (icon != null)
                {
                    icon.enabled = stash != null;
                    if (stash != null)
                        icon.sprite = stash.itemProperties.itemIcon;
                }
            }
        }

        private static void SetSlot(PlayerControllerB p, int slot, GrabbableObject item)
        {
            // An index outside ItemSlots other than 50 changes nothing.
            if (slot == 50)
                p.ItemOnlySlot = item;
            else if (slot >= 0 && slot < p.ItemSlots.Length)
                p.ItemSlots[slot] = item;
        }

        private static void KeyTick()
        {
            PlayerControllerB me = Me;
            Entry entry = Of(me);
            // No toggling while the local guitar is unresolved or scheduled for despawn.
            if (entry == null || entry.Guitar == null || entry.DespawnAt >= 0f || Keyboard.current == null)
                return;
            Key key;
            // The key name is parsed from config each frame, ignoring case. An unparseable name or
            // None disables the key.
            try { key = (Key)Enum.Parse(typeof(Key), Plugin.PersonalKey.Value.Trim(), true); }
            catch (Exception) { return; }
            if (key == Key.None || !Keyboard.current[key].wasPressedThisFrame)
                return;
            // Toggling is blocked while dead, in the terminal, typing, animating, using an item,
            // in the quick menu, or within 0.2 s of the last slot switch.
            if (!me.isPlayerControlled || me.isPlayerDead || me.inTerminalMenu || me.isTypingChat || me.inSpecialInteractAnimation || me.isGrabbingObjectAnimation || me.activatingItem || me.quickMenuManager.isMenuOpen || SinceSwitch(me) < 0.2f)
                return;
            Toggle(me, entry);
        }

        internal static void Toggle(PlayerControllerB me, Entry entry)
        {
            if (entry.Playing)
                Stop(me, entry, true);
            else
                Play(me, entry, me.currentItemSlot);
            // Resetting the switch timer makes the 0.2 s guard also debounce repeated toggles.
            if (sinceSwitchField != null)
                sinceSwitchField.SetValue(me, 0f);
            // The new state and slot are sent so other peers mirror the toggle. A host sends to
            // every client; a client sends to the host.
            Publish(PlayMsg, Payload(entry.Player, entry.Playing, entry.Slot));
        }

        // Before a slot switch the stashed item goes back, unless the switch
        // fills a slot with the guitar itself or returns to the guitar's own
        // slot without filling it.
        internal static void BeforeSwitch(PlayerControllerB p, int slot, GrabbableObject fill)
        {
            Entry entry = Of(p);
            if (entry == null || !entry.Playing)
                return;
            if (fill == entry.Guitar)
                return;
            if (slot == entry.Slot && fill == null)
                return;
            RestoreStash(p, entry);
        }

        // The guitar in hand is never dropped: discarding it only stops playing.
        internal static bool InterceptDiscard(PlayerControllerB p)
        {
            Entry entry = Of(p);
            // Returns true only when the guitar is in hand; the prefix then skips the original
            // DiscardHeldObject.
            if (entry == null || entry.Guitar == null || p.currentlyHeldObjectServer != entry.Guitar)
                return false;
            // Stopping also broadcasts the change. A guitar in hand that is not being played is
            // simply kept.
            if (entry.Playing)
                Toggle(p, entry);
            return true;
        }

        // Before all items are dropped the stashed item goes back to its slot
        // and the guitar is pocketed, so the slot's item is the one in hand.
        internal static void BeforeDropAll(PlayerControllerB p)
        {
            Entry entry = Of(p);
            if (entry == null)
                return;
            if (entry.Playing)
                RestoreStash(p, entry);
            if (entry.Guitar != null && p.currentlyHeldObjectServer == entry.Guitar)
            {
                entry.Guitar.isPocketed = true;
                entry.Guitar.EnableItemMeshes(false);
                // Slot 50 reads ItemOnlySlot, and an out-of-range slot leaves nothing in hand.
                GrabbableObject next = p.currentItemSlot == 50 ? p.ItemOnlySlot : (p.currentItemSlot >= 0 && p.currentItemSlot < p.ItemSlots.Length ? p.ItemSlots[p.currentItemSlot] : null);
                p.currentlyHeldObjectServer = next;
            }
        }

        // Marks the personal guitars as deactivated so the ship save leaves them
        // out; returns the ones that were marked.
        internal static List<GrabbableObject> HideFromSave()
        {
            List<GrabbableObject> hidden = new List<GrabbableObject>();
            foreach (Entry entry in entries.Values)
                if (entry.Guitar != null && !entry.Guitar.deactivated)
                {
                    entry.Guitar.deactivated = true;
                    hidden.Add(entry.Guitar);
                }
            return hidden;
        }

        /// <summary>
        /// Layout: int32 player, one-byte bool, int32 slot, 9 bytes in all.
        /// </summary>
        private static byte[] Payload(int player, bool on, int slot)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(player);
            writer.Write(on);
            writer.Write(slot);
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Layout: int32 count, then per entry int32 player, uint64 guitar id, bool, int32 slot (17
        /// bytes). Two entries give 4 + 34 = 38 bytes.
        /// </summary>
        private static byte[] BuildTable()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            List<Entry> sent = new List<Entry>();
            foreach (Entry entry in entries.Values)
                if (entry.DespawnAt < 0f)
                    sent.Add(entry);
            writer.Write(sent.Count);
            foreach (Entry entry in sent)
            {
                writer.Write(entry.Player);
                writer.Write(entry.GuitarId);
                writer.Write(entry.Playing);
                writer.Write(entry.Slot);
            }
            writer.Flush();
            return stream.ToArray();
        }

        private static void ApplyTable(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            int count = reader.ReadInt32();
            HashSet<int> seen = new HashSet<int>();
            for (int index = 0; index < count; index++)
            {
                int player = reader.ReadInt32();
                ulong guitar = reader.ReadUInt64();
                bool playing = reader.ReadBoolean();
                int slot = reader.ReadInt32();
                seen.Add(player);
                Entry entry;
                // A changed guitar id replaces the entry, so the new guitar is looked up and bound
                // afresh.
                if (!entries.TryGetValue(player, out entry) || entry.GuitarId != guitar)
                {
                    entry = new Entry { Player = player, GuitarId = guitar };
                    entries[player] = entry;
                }
                PlayerControllerB p = PlayerAt(player);
                // The local player's own play state is not mirrored: local toggles decide it.
                if (p == null || ReferenceEquals(p, Me))
                    continue;
                // Resolving per row binds a guitar that spawned before its table arrived, so play
                // can be applied at once.
                Resolve();
                if (entry.Guitar == null)
                    continue;
                if (playing && !entry.Playing)
                    Play(p, entry, slot);
                else if (!playing && entry.Playing)
                    Stop(p, entry, true);
            }
            // Entries the host no longer lists stop playing and are removed.
            foreach (Entry entry in new List<Entry>(entries.Values))
                if (!seen.Contains(entry.Player))
                {
                    PlayerControllerB p = PlayerAt(entry.Player);
                    if (entry.Playing && p != null)
                        Stop(p, entry, !p.isPlayerDead);
                    entries.Remove(entry.Player);
                }
        }

        private static void ApplyPlay(byte[] data)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            int player = reader.ReadInt32();
            bool playing = reader.ReadBoolean();
            int slot = reader.ReadInt32();
            PlayerControllerB p = PlayerAt(player);
            Entry entry;
            // Messages about the local player or an unknown entry are ignored.
            if (p == null || ReferenceEquals(p, Me) || !entries.TryGetValue(player, out entry))
                return;
            Resolve();
            if (entry.Guitar == null)
                return;
            if (playing && !entry.Playing)
                Play(p, entry, slot);
            else if (!playing && entry.Playing)
                Stop(p, entry, true);
            // On the host the change is also folded into the next table.
            if (NetworkManager.Singleton.IsServer)
                tableDirty = true;
        }

        private static void Receive(string name, ulong sender, FastBufferReader reader)
        {
            byte[] data;
            try
            {
                // Copies the remaining bytes, so handlers parse plain arrays after the network
                // reader is gone.
                data = new byte[reader.Length - reader.Position];
                reader.ReadBytesSafe(ref data, data.Length);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read message " + name + ": " + e.Message);
                return;
            }
            try
            {
                if (name == Hello)
                {
                    // The host answers a greeting with the table, sent only to that client.
                    if (NetworkManager.Singleton.IsServer)
                        SendTo(TableMsg, sender, BuildTable());
                }
                else if (name == TableMsg)
                {
                    if (!NetworkManager.Singleton.IsServer)
                        ApplyTable(data);
                }
                else if (name == PlayMsg)
                {
                    // On the host a toggle is applied only if the sender controls the named
                    // player. It is then forwarded to every other client except the sender.
                    if (NetworkManager.Singleton.IsServer && !SentByPlayer(data, sender))
                        return;
                    ApplyPlay(data);
                    if (NetworkManager.Singleton.IsServer)
                        Forward(name, data, sender);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Message " + name + " failed:\n" + e);
            }
        }

        // A play toggle names its player; it has to come from that player's client.
        private static bool SentByPlayer(byte[] data, ulong sender)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            // Reads just the leading player index of the payload.
            PlayerControllerB p = PlayerAt(reader.ReadInt32());
            return p != null && p.actualClientId == sender;
        }

        private static void Publish(string name, byte[] data)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Does nothing outside a session or before handlers are registered.
            if (network == null || !network.IsListening || registered == null)
                return;
            if (network.IsServer)
                Forward(name, data, 0);
            else
                SendTo(name, 0, data);
        }

        private static void Broadcast(string name, byte[] data)
        {
            Forward(name, data, 0);
        }

        private static void Forward(string name, byte[] data, ulong except)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Iterates a copy of the client ids. Id 0 is skipped because the host handles the
            // message itself.
            foreach (ulong client in new List<ulong>(network.ConnectedClientsIds))
                if (client != except && client != 0)
                    SendTo(name, client, data);
        }

        private static void SendTo(string name, ulong client, byte[] data)
        {
            // Capacity is the payload length plus 8 bytes. The writer is disposed after sending,
            // even if sending throws.
            FastBufferWriter writer = new FastBufferWriter(data.Length + 8, Allocator.Temp);
            try
            {
                writer.WriteBytesSafe(data);
                registered.SendNamedMessage(name, client, writer);
            }
            finally
            {
                writer.Dispose();
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    internal static class PersonalSwitchPatch
    {
        /// <summary>
        /// Also runs before the reflective switches in Play and Stop.
        /// </summary>
        private static void Prefix(PlayerControllerB __instance, int slot, GrabbableObject fillSlotWithItem)
        {
            try { Personal.BeforeSwitch(__instance, slot, fillSlotWithItem); }
            catch (Exception e) { Plugin.Log.LogError("Personal guitar, slot switch: " + e); }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
    internal static class PersonalDiscardPatch
    {
        private static bool Prefix(PlayerControllerB __instance)
        {
            // Returning false skips the game's discard. On an exception the original runs.
            try { return !Personal.InterceptDiscard(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Personal guitar, discard: " + e); return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItems")]
    internal static class PersonalDropAllPatch
    {
        private static void Prefix(PlayerControllerB __instance)
        {
            try { Personal.BeforeDropAll(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Personal guitar, drop all: " + e); }
        }
    }

    // The personal guitars are marked deactivated for the time of the ship
    // save and reactivated afterwards.
    [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
    internal static class PersonalSavePatch
    {
        /// <summary>
        /// The marked list is handed to the postfix through __state.
        /// </summary>
        private static void Prefix(out List<GrabbableObject> __state)
        {
            __state = Personal.HideFromSave();
        }

        private static void Postfix(List<GrabbableObject> __state)
        {
            if (__state == null)
                return;
            foreach (GrabbableObject g in __state)
                if (g != null)
                    g.deactivated = false;
        }
    }

    /// <summary>
    /// Drives Tick from a single hidden object that survives scene loads. Ensure creates it only if
    /// none exists.
    /// </summary>
    internal class PersonalRunner : MonoBehaviour
    {
        private static PersonalRunner instance;

        internal static void Ensure()
        {
            if (instance != null)
                return;
            GameObject holder = new GameObject("HiggsGuitarPersonal");
            holder.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<PersonalRunner>();
        }

        private void Update()
        {
            // An exception is logged, and Tick runs again on the next frame.
            try { Personal.Tick(); }
            catch (Exception e) { Plugin.Log.LogError("Personal guitar: " + e); }
        }
    }
}
