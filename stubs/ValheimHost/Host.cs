// Stand-in for the game: the game itself can't be had here. This console program makes the vanilla
// prefabs the mod and the commands need, loads Fylgja.dll as BepInEx does, raises Jotunn's vanilla
// prefabs event, spawns the local player, then runs the player's commands, one a line, with frames
// running between them. Centre messages and log lines are printed as they come.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimHost
{
    public class Host
    {
        /// <summary>
        /// Every frame lasts this fixed step, while the game's frame time varies from frame to
        /// frame.
        /// </summary>
        public const float FrameSeconds = 0.05f;
        private const float WalkSpeed = 4f;

        private readonly Dictionary<string, GameObject> m_named = new Dictionary<string, GameObject>();
        private readonly GameObject m_prefabs;
        private Container m_open;

        public static void Main()
        {
            var host = new Host(Path.Combine(AppContext.BaseDirectory, "Fylgja.dll"));
            string line;
            while ((line = System.Console.ReadLine()) != null) host.Run(line);
        }

        public Host(string pluginPath)
        {
            var main = new GameObject("_GameMain");
            foreach (Type t in new[] { typeof(ZNetScene), typeof(ObjectDB), typeof(MessageHud), typeof(InventoryGui), typeof(Game) })
                main.AddComponent(t);
            m_prefabs = new GameObject("_Prefabs");
            m_prefabs.SetActive(false);
            foreach (var word in new Dictionary<string, string>
            {
                { "KEY_Use", "E" }, { "KEY_AltPlace", "Left Shift" }, { "msg_added", "Added" }, { "inventory_full", "Your inventory is full" },
                { "msg_cantuseon", "That can't be used here" }, { "msg_missingrequirement", "Missing requirements" },
                { "piece_chest", "Chest" }, { "piece_smelter", "Smelter" }, { "piece_smelter_ready", "ready" }, { "piece_guardstone", "Guard stone" },
            })
                Localization.instance.AddWord("English", word.Key, word.Value);
            MakeVanillaPrefabs();
            Chainloader.LoadPlugins(pluginPath);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // The local player is a bare object at the origin, with none of the body, camera or
            // loaded profile the game gives it.
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            Scene.Step(FrameSeconds);
        }

        private static Player Player { get { return Player.m_localPlayer; } }

        private void MakeVanillaPrefabs()
        {
            foreach (string item in new[] { "Honey:50", "Stone:50", "SurtlingCore:50:Surtling core", "Wood:50", "CopperOre:30:Copper ore",
                         "Copper:30", "Carrot:50", "CarrotSeeds:100:Carrot seeds", "Hammer:1" })
            {
                string[] f = item.Split(':');
                ItemDrop drop = Prefab(f[0], "item", typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop)).GetComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + f[0].ToLowerInvariant();
                drop.m_itemData.m_shared.m_maxStackSize = int.Parse(f[1]);
                if (f[0] == "Honey" || f[0] == "Carrot") drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                Localization.instance.AddWord("English", "item_" + f[0].ToLowerInvariant(), f.Length > 2 ? f[2] : f[0]);
                ObjectDB.instance.m_items.Add(drop.gameObject);
            }

            GameObject guard = Prefab("guard_stone", "piece", typeof(ZNetView), typeof(Piece), typeof(PrivateArea), typeof(CircleProjector));
            var effect = new GameObject("WayEffect");
            effect.transform.SetParent(guard.transform, false);
            guard.GetComponent<PrivateArea>().m_enabledEffect = effect;
            guard.GetComponent<Piece>().m_name = "$piece_guardstone";

            GameObject ghost = Prefab("Ghost", "character", typeof(ZNetView), typeof(Rigidbody), typeof(Character));
            new GameObject("Visual").transform.SetParent(ghost.transform, false);
            ghost.transform.GetChild(0).gameObject.AddComponent<Animator>();

            Piece chest = Prefab("piece_chest_wood", "piece", typeof(ZNetView), typeof(Piece), typeof(Container)).GetComponent<Piece>();
            chest.m_name = "$piece_chest";
            chest.m_resources = new[] { new Piece.Requirement { m_resItem = ItemPrefab("Wood"), m_amount = 10 } };

            Smelter smelter = Prefab("smelter", "piece", typeof(ZNetView), typeof(Piece), typeof(Smelter)).GetComponent<Smelter>();
            smelter.m_from = ItemPrefab("CopperOre");
            smelter.m_to = ItemPrefab("Copper");

            GameObject crop = Prefab("Pickable_Carrot", "piece_nonsolid", typeof(ZNetView), typeof(Pickable));
            crop.GetComponent<Pickable>().m_itemPrefab = ItemPrefab("Carrot").gameObject;
            GameObject sapling = Prefab("sapling_carrot", "piece_nonsolid", typeof(ZNetView), typeof(Piece), typeof(Plant));
            sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ItemPrefab("CarrotSeeds"), m_amount = 1 } };
            sapling.GetComponent<Plant>().m_grownPrefabs = new[] { crop };
        }

        private GameObject Prefab(string name, string layer, params Type[] components)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.SetParent(m_prefabs.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            go.AddComponent<Collider>();
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        /// <summary>Runs one command line, then one frame.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            System.Console.WriteLine("> " + line);
            try { Do(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
            catch (CommandError e) { System.Console.WriteLine("! " + e.Message); }
            Scene.Step(FrameSeconds);
        }

        private sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        private void Do(string[] a)
        {
            Inventory mine = Player.GetInventory();
            switch (a[0].ToLowerInvariant())
            {
                case "spawn":
                    GameObject prefab = ZNetScene.instance.GetPrefab(Arg(a, 1)) ?? throw new CommandError("No prefab named " + a[1]);
                    Name(Object.Instantiate(prefab, Position(a, 2), Quaternion.identity), a);
                    break;
                case "drop":
                    ItemDrop.Spawn(ItemPrefab(Arg(a, 1)), Int(a, 2), Position(a, 3));
                    break;
                case "give":
                    Move(null, mine, Arg(a, 1), Int(a, 2));
                    break;
                case "build":
                    Build(PieceManager.Instance.GetPiece(Arg(a, 1)) ?? throw new CommandError("No hammer piece named " + a[1]), a);
                    break;
                case "walk":
                    Vector3 target = Position(a, 1);
                    // The player slides straight to the spot at WalkSpeed, one frame per step,
                    // through anything in the way, unlike the game's physics-driven movement.
                    while (Vector3.Distance(Player.transform.position, target) > 0.001f)
                    {
                        Player.transform.position = Vector3.MoveTowards(Player.transform.position, target, WalkSpeed * FrameSeconds);
                        Scene.Step(FrameSeconds);
                    }
                    break;
                case "look":
                    Player.m_hovering = a.Length > 1 ? Find(a[1]) : null;
                    Hoverable hoverable = Player.m_hovering ? Player.m_hovering.GetComponentInParent<Hoverable>() : null;
                    // Rich-text tags are stripped from hover text that the game would show
                    // formatted.
                    System.Console.WriteLine(hoverable == null ? "(nothing to read)" :
                        Regex.Replace(Localization.instance.Localize(hoverable.GetHoverText()), "<[^>]*>", ""));
                    break;
                case "interact":
                    Player.Interact(Aimed(), false, a.Length > 1 && a[1] == "alt");
                    break;
                case "useitem":
                    ItemDrop.ItemData item = mine.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == Arg(a, 1))
                                             ?? throw new CommandError("You have no " + a[1]);
                    Player.UseItem(mine, item, true);
                    break;
                case "open":
                    Container chest = Aimed().GetComponentInParent<Container>() ?? throw new CommandError("That is not a chest");
                    Player.Interact(Aimed(), false, false);
                    m_open = chest;
                    break;
                case "close":
                    InventoryGui.instance.Hide();
                    m_open = null;
                    break;
                // Store and take move a named amount by item name, while the game moves stacks
                // between grid slots in its inventory window.
                case "store":
                    Move(mine, OpenChest(), Arg(a, 1), Int(a, 2));
                    break;
                case "take":
                    Move(OpenChest(), mine, Arg(a, 1), Int(a, 2));
                    break;
                case "pickup":
                    if (!Player.Pickup(Find(Arg(a, 1)))) throw new CommandError("Nothing was picked up");
                    break;
                case "key":
                    if (!Enum.TryParse(Arg(a, 1), true, out KeyCode key)) throw new CommandError("No key named " + a[1]);
                    Input.PressKey(key);
                    break;
                case "wait":
                    for (int frames = Mathf.RoundToInt(Number(a, 1) / FrameSeconds); frames > 1; frames--) Scene.Step(FrameSeconds);
                    break;
                case "inv":
                    Inventory inventory = a.Length > 1
                        ? (Find(a[1]).GetComponent<Container>() ?? throw new CommandError(a[1] + " is not a chest")).GetInventory() : mine;
                    var counts = inventory.GetAllItems().GroupBy(i => i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name)
                        .Select(g => g.Key + " " + g.Sum(i => i.m_stack)).ToList();
                    System.Console.WriteLine((a.Length > 1 ? a[1] : "Inventory") + ": " + (counts.Count > 0 ? string.Join(", ", counts) : "empty"));
                    break;
                case "list":
                    foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                        System.Console.WriteLine(Describe(go));
                    break;
                case "remove":
                    GameObject removed = Find(Arg(a, 1));
                    (removed.GetComponent<Piece>() ?? throw new CommandError(a[1] + " is not a piece")).DropResources();
                    ZNetScene.instance.Destroy(removed);
                    break;
                case "language":
                    Localization.instance.SetLanguage(Arg(a, 1));
                    break;
                default:
                    throw new CommandError("Unknown command " + a[0]);
            }
        }

        /// <summary>
        /// Building only checks and charges the cost; unlike the game, no hammer needs to be
        /// equipped and no placement check is made.
        /// </summary>
        private void Build(CustomPiece piece, string[] a)
        {
            Inventory inventory = Player.GetInventory();
            Piece.Requirement[] cost = piece.Piece.m_resources;
            var missing = cost.Where(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount).ToList();
            if (missing.Count > 0)
            {
                Player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement: " +
                    string.Join(", ", missing.Select(r => r.m_amount + " " + r.m_resItem.m_itemData.m_shared.m_name)));
                return;
            }
            foreach (Piece.Requirement r in cost) inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
            GameObject go = Object.Instantiate(piece.PiecePrefab, Position(a, 2), Quaternion.identity);
            go.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
            Name(go, a);
        }

        private void Name(GameObject go, string[] a)
        {
            if (a.Length > 4) m_named[a[4]] = go;
            System.Console.WriteLine("Placed " + Describe(go));
        }

        private string Describe(GameObject go)
        {
            string label = m_named.Where(p => p.Value == go).Select(p => " [" + p.Key + "]").FirstOrDefault();
            LineRenderer line = go.GetComponent<LineRenderer>();
            return go.name + label + " " + go.transform.position + (line ? ", a line through " + line.positionCount + " points" : "");
        }

        /// <summary>A named object, else the nearest active one of that prefab.</summary>
        public GameObject Find(string name)
        {
            if (m_named.TryGetValue(name, out GameObject named) && named) return named;
            return Object.FindObjectsOfType<GameObject>().Where(go => go.name.Replace("(Clone)", "") == name && go != Player.gameObject)
                       .OrderBy(go => Vector3.Distance(go.transform.position, Player.transform.position)).FirstOrDefault()
                   ?? throw new CommandError("No object named " + name);
        }

        private GameObject Aimed()
        {
            return Player.m_hovering ? Player.m_hovering : throw new CommandError("You aim at nothing: look at something first");
        }

        private Inventory OpenChest()
        {
            return m_open && InventoryGui.instance.IsContainerOpen() ? m_open.GetInventory() : throw new CommandError("No chest is open");
        }

        /// <summary>Moves items between inventories, or gives them when there is no source.</summary>
        private static void Move(Inventory from, Inventory to, string name, int amount)
        {
            ItemDrop prefab = ItemPrefab(name);
            string shared = prefab.m_itemData.m_shared.m_name;
            if (from != null && from.CountItems(shared) < amount) throw new CommandError("There are only " + from.CountItems(shared) + " " + name);
            ItemDrop.ItemData data = prefab.m_itemData.Clone();
            data.m_dropPrefab = prefab.gameObject;
            data.m_stack = amount;
            if (!to.AddItem(data)) throw new CommandError("No room for " + amount + " " + name);
            from?.RemoveItem(shared, amount);
        }

        private static ItemDrop ItemPrefab(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab ? prefab.GetComponent<ItemDrop>() : throw new CommandError("No item named " + name);
        }

        private static string Arg(string[] a, int i)
        {
            return i < a.Length ? a[i] : throw new CommandError(a[0] + ": missing argument " + i);
        }

        private static float Number(string[] a, int i)
        {
            return float.TryParse(Arg(a, i), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v : throw new CommandError(a[0] + ": '" + a[i] + "' is not a number");
        }

        private static int Int(string[] a, int i)
        {
            return int.TryParse(Arg(a, i), out int v) && v > 0 ? v : throw new CommandError(a[0] + ": '" + a[i] + "' is not a count");
        }

        private static Vector3 Position(string[] a, int i) { return new Vector3(Number(a, i), 0f, Number(a, i + 1)); }
    }
}
