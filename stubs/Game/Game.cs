// The stand-in game: it starts the stand-in chainloader on a game folder (the EnhancedValheimVRM
// stand-in first, then every plugin under BepInEx/plugins) and plays the game's part from typed
// commands, one a line. The plugins' log lines print as they come.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EnhancedValheimVRM;
using UnityEngine;
using UniVRM10;

namespace StandInGame
{
    /// <summary>
    /// Before starting the chainloader, the constructor clears the engine and the local player. It
    /// then reads items.txt beside the executable, taking the first word as the item name and the
    /// second as its slot, and registers each item as an inactive prefab in ObjectDB. Main feeds
    /// standard input to Execute until input ends or quit is read. Execute echoes each command,
    /// dispatches it by its first word and reports any exception as a "Cannot" line, so a bad
    /// command does not end the run. Moves and turns are summed per player and applied only at the
    /// start of the next frame run by frames.
    /// </summary>
    public sealed class Game
    {
        private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        private readonly TextWriter output;
        private readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        private readonly Dictionary<string, string[]> items = new Dictionary<string, string[]>();
        private readonly Dictionary<Transform, (Vector3 Move, float Turn)> pending = new Dictionary<Transform, (Vector3, float)>();
        private long nextId = 1;

        public Game(string folder, TextWriter output, Version hostVersion = null)
        {
            this.output = output;
            Logger.Output = output;
            Engine.Clear();
            Player.m_localPlayer = null;
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach (var line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "items.txt")))
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0].StartsWith("#")) continue;
                var prefab = new GameObject(words[0]);
                prefab.SetActive(false);
                db.m_items.Add(prefab);
                items[words[0]] = words;
            }
            Chainloader.Start(folder, typeof(EnhancedValheimVrmPlugin), hostVersion);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1 && (args.Length != 3 || args[1] != "--host-version"))
            {
                Console.Error.WriteLine("usage: Game <game folder> [--host-version <version>]");
                return 2;
            }
            var game = new Game(args[0], Console.Out, args.Length == 3 ? new Version(args[2]) : null);
            string line;
            while ((line = Console.ReadLine()) != null && game.Execute(line)) { }
            return 0;
        }

        // Runs one command; false for quit.
        public bool Execute(string line)
        {
            var w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return true;
            output.WriteLine("> " + string.Join(" ", w));
            try
            {
                switch (w[0])
                {
                    case "quit": return false;
                    case "spawn": Spawn(w[1], null); break;
                    case "peer": Spawn(w[1], Find(w[1]).GetComponent<ZNetView>().GetZDO().RemoteCopy()); break;
                    case "equip": Equip(Find(w[1]), w[2], w.Length > 3 ? int.Parse(w[3]) : 1); break;
                    case "unequip": Unequip(Find(w[1]), (Humanoid.Slot)Enum.Parse(typeof(Humanoid.Slot), w[2], true)); break;
                    case "move": Queue(Find(w[1]), new Vector3(F(w[2]), F(w[3]), F(w[4])), 0); break;
                    case "turn": Queue(Find(w[1]), Vector3.zero, F(w[2])); break;
                    case "frames": Frames(int.Parse(w[1]), w.Length > 2 ? F(w[2]) : 1f / 60); break;
                    case "die": Find(w[1]).OnDeath(); output.WriteLine(w[1] + " died."); break;
                    case "outfits": output.WriteLine(Instance(w[1]).Outfits.Generate()); break;
                    case "config": Config(w[1], w[2], w[3], string.Join(" ", w.Skip(4))); break;
                    case "pose": Pose(w[1], w[2]); break;
                    case "shown": Shown(w[1]); break;
                    case "springs": Springs(w[1]); break;
                    case "inventory": Inventory(w[1]); break;
                    default: output.WriteLine("Unknown command " + w[0] + "."); break;
                }
            }
            catch (Exception e)
            {
                output.WriteLine("Cannot " + w[0] + ": " + e.Message);
            }
            return true;
        }

        // The first player spawned is the local player; a peer is another client's view of a
        // player, named "<name>@peer".
        private void Spawn(string name, ZDO remote)
        {
            string key = remote == null ? name : name + "@peer";
            if (players.ContainsKey(key)) throw new ArgumentException(key + " is already here");
            var go = new GameObject("Player " + key);
            var view = go.AddComponent<ZNetView>();
            if (remote != null) view.SetZDO(remote);
            var player = go.AddComponent<Player>();
            player.SetPlayerID(nextId++, name);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            var body = new GameObject("body");
            body.transform.SetParent(visual.transform, false);
            var bodyModel = body.AddComponent<SkinnedMeshRenderer>();
            bodyModel.bones = Skeleton(visual);
            var equipment = go.AddComponent<VisEquipment>();
            equipment.m_isPlayer = true;
            equipment.m_bodyModel = bodyModel;
            players[key] = player;
            if (Player.m_localPlayer == null) Player.m_localPlayer = player;
            output.WriteLine("Spawned " + key + (player == Player.m_localPlayer ? ", the local player." : "."));
            VrmController.Spawn(player);
        }

        // The player skeleton, 53 bones; a rigged item's rig is a copy of it.
        private static Transform[] Skeleton(GameObject root)
        {
            var bones = new List<Transform>();
            Transform Add(string name, Transform parent, float x, float y)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                bone.localPosition = new Vector3(x, y, 0);
                bones.Add(bone);
                return bone;
            }
            var hips = Add("Hips", root.transform, 0, 1);
            var spine = hips;
            foreach (var name in new[] { "Spine", "Spine1", "Spine2", "Neck", "Head", "HeadTop_End" }) spine = Add(name, spine, 0, 0.12f);
            foreach (var (side, s) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                var arm = Add(side + "Shoulder", bones[3], s * 0.05f, 0.1f);
                foreach (var name in new[] { "Arm", "ForeArm", "Hand" }) arm = Add(side + name, arm, s * 0.2f, 0);
                foreach (var finger in Fingers)
                {
                    var joint = arm;
                    for (int k = 1; k <= 3; k++) joint = Add(side + "Hand" + finger + k, joint, s * 0.03f, 0);
                }
                var leg = Add(side + "UpLeg", hips, s * 0.1f, -0.05f);
                foreach (var name in new[] { "Leg", "Foot", "ToeBase" }) leg = Add(side + name, leg, 0, -0.3f);
            }
            return bones.ToArray();
        }

        private void Equip(Player player, string item, int quality)
        {
            if (!items.TryGetValue(item, out var kind)) throw new ArgumentException("no item " + item);
            var data = player.GetInventory().AddItem(item, 1, quality, 0, player.GetPlayerID(), player.GetPlayerName())
                ?? throw new InvalidOperationException("the inventory is full");
            player.Wear((Humanoid.Slot)Enum.Parse(typeof(Humanoid.Slot), kind[1], true), data);
            output.WriteLine(player.GetPlayerName() + " wears " + item + " quality " + quality + ".");
            if (kind.Length > 3) VrmController.FindInstance(player)?.Animator.SetRig(item, Rig(kind));
        }

        // A copy of the player skeleton with one skinned renderer over all its bones.
        internal static GameObject Rig(string[] kind)
        {
            var rig = new GameObject(kind[0]);
            var bones = Skeleton(rig);
            var renderer = new GameObject(kind[2]);
            renderer.transform.SetParent(rig.transform, false);
            var skin = renderer.AddComponent<SkinnedMeshRenderer>();
            skin.bones = bones;
            // As in the avatar import, the item's mesh gets only a vertex count, with every vertex
            // at the origin and no triangles, unlike a real item rig that carries geometry.
            skin.sharedMesh = new Mesh { name = kind[2], vertices = new Vector3[int.Parse(kind[3])],
                bindposes = bones.Select(b => b.worldToLocalMatrix).ToArray() };
            return rig;
        }

        private void Unequip(Player player, Humanoid.Slot slot)
        {
            player.Wear(slot, null);
            if (slot == Humanoid.Slot.Weapon) VrmController.FindInstance(player)?.Animator.SetRig(null, null);
            output.WriteLine(player.GetPlayerName() + " takes off the " + slot.ToString().ToLowerInvariant() + ".");
        }

        private void Queue(Player player, Vector3 move, float turn)
        {
            pending.TryGetValue(player.transform, out var queued);
            pending[player.transform] = (queued.Move + move, queued.Turn + turn);
            output.WriteLine(player.GetPlayerName() + " moves on the next frame.");
        }

        private void Frames(int count, float dt)
        {
            for (int i = 0; i < count; i++)
            {
                foreach (var p in pending)
                {
                    p.Key.position += p.Value.Move;
                    p.Key.rotation = Quaternion.AngleAxis(p.Value.Turn, Vector3.up) * p.Key.rotation;
                }
                pending.Clear();
                Engine.RunFrame(dt);
            }
            output.WriteLine("Ran " + count + " frames, now at frame " + Time.frameCount + ".");
        }

        private void Config(string guid, string section, string key, string value)
        {
            Chainloader.PluginInfos[guid].Instance.Config[section, key].SetSerializedValue(value);
            output.WriteLine("Set [" + section + "] " + key + " = " + value + " for " + guid + ".");
        }

        private void Pose(string name, string node)
        {
            var t = Instance(name).GetGameObject().GetComponentsInChildren<Transform>(true).FirstOrDefault(n => n.name == node)
                ?? throw new ArgumentException("no node " + node + " in the avatar of " + name);
            Quaternion r = t.localRotation;
            output.WriteLine(node + ": parent " + t.parent.name + ", position " + V(t.localPosition) + ", rotation " +
                string.Format(CultureInfo.InvariantCulture, "({0:0.0000}, {1:0.0000}, {2:0.0000}, {3:0.0000})", r.x, r.y, r.z, r.w) +
                ", scale " + V(t.localScale));
        }

        private void Shown(string name)
        {
            var root = Instance(name).GetGameObject();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("Garment_") || r.name.StartsWith("Underwear_")))
                output.WriteLine(r.name + (r.enabled ? " shown" : " hidden"));
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh != null))
                for (int i = 0; i < r.sharedMesh.blendShapeCount; i++)
                    if (r.sharedMesh.GetBlendShapeName(i).StartsWith("Mask_"))
                        output.WriteLine(r.name + " " + r.sharedMesh.GetBlendShapeName(i) + " = " + r.GetBlendShapeWeight(i));
        }

        private void Springs(string name)
        {
            var vrm = Instance(name).GetGameObject().GetComponent<Vrm10Instance>();
            foreach (var spring in vrm.SpringBone.Springs) output.WriteLine("Spring " + spring.Name + ": " + spring.Joints.Count + " joints");
            output.WriteLine(vrm.SpringBone.Springs.Count + " springs; the spring runtime drives " + vrm.Runtime.Joints.Count + " joints.");
        }

        private void Inventory(string name)
        {
            var all = Find(name).GetInventory().GetAllItems();
            foreach (var item in all) output.WriteLine(item.m_dropPrefab.name + " quality " + item.m_quality);
            output.WriteLine(all.Count + " items.");
        }

        private Player Find(string name) =>
            players.TryGetValue(name, out var player) ? player : throw new ArgumentException("no player " + name);

        private VrmInstance Instance(string name) =>
            VrmController.FindInstance(Find(name)) ?? throw new ArgumentException(name + " has no avatar");

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static string V(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0000}, {1:0.0000}, {2:0.0000})", v.x, v.y, v.z);
    }
}
