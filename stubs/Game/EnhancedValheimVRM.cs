// Stand-in for the EnhancedValheimVRM mod, version 1.3.1: it gives each spawned player the
// avatar named after the player, with the 1.x clone defect that the plugins repair (the staged
// clone has no springs and no initial states), generates outfit files and moves equipped item
// rigs onto the avatar. The types and members the plugins reflect on carry their names.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UniVRM10;
using UniVRM10.FastSpringBones.System;

namespace EnhancedValheimVRM
{
    [BepInPlugin("com.rawrtastic.plugins.enhancedvalheimvrm", "EnhancedValheimVRM", "1.3.1")]
    public sealed class EnhancedValheimVrmPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake() => Log = Logger;
    }

    public static class Constants
    {
        public static class Vrm
        {
            // The full path of an avatar file in the game folder's VRM folder, or null.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static string Find(string fileName)
            {
                string path = Path.Combine(Paths.GameRootPath, "VRM", fileName);
                return File.Exists(path) ? path : null;
            }
        }
    }

    public sealed class VrmSettings
    {
        public float PlayerVrmScale = 1f;

        // "Key=Value" lines; a missing file keeps the defaults.
        internal static VrmSettings Read(string path)
        {
            var settings = new VrmSettings();
            foreach (var line in path == null ? new string[0] : File.ReadAllLines(path))
            {
                var pair = line.Split('=');
                if (pair.Length == 2 && pair[0].Trim() == nameof(PlayerVrmScale))
                    settings.PlayerVrmScale = float.Parse(pair[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            return settings;
        }
    }

    public static class VrmController
    {
        private static readonly Dictionary<Player, VrmInstance> Instances = new Dictionary<Player, VrmInstance>();
        // Each model file is imported once into an inactive template.
        private static readonly Dictionary<string, (ModelFile Model, VRM10Object Vrm, GameObject Template)> Imported =
            new Dictionary<string, (ModelFile, VRM10Object, GameObject)>();

        public static VrmInstance FindInstance(Player player) =>
            player != null && Instances.TryGetValue(player, out var instance) ? instance : null;

        // Gives a spawned player the avatar "<player name>.vrm"; null when there is none.
        public static VrmInstance Spawn(Player player)
        {
            string name = player.GetPlayerName();
            string path = Constants.Vrm.Find(name + ".vrm");
            if (path == null)
            {
                EnhancedValheimVrmPlugin.Log.LogWarning("No avatar " + name + ".vrm for " + name + ".");
                return null;
            }
            if (!Imported.TryGetValue(path, out var model) || model.Template == null)
            {
                var file = ModelFile.Read(path);
                var vrm = new VRM10Object { Meta = { Name = file.Name } };
                model = (file, vrm, file.Import(vrm, Path.GetFileNameWithoutExtension(path), true));
                Imported[path] = model;
                EnhancedValheimVrmPlugin.Log.LogInfo("Imported " + path);
            }
            var clone = model.Model.Import(model.Vrm, model.Template.name + "(Clone)", false);
            string outfits = Constants.Vrm.Find("outfits_" + name + ".txt") ??
                Path.Combine(Path.GetDirectoryName(path), "outfits_" + name + ".txt");
            var instance = new VrmInstance(player, clone, model.Model.Avatar(),
                VrmSettings.Read(Constants.Vrm.Find("settings_" + name + ".txt")), outfits);
            Instances[player] = instance;
            instance.CreateVrmGo();
            EnhancedValheimVrmPlugin.Log.LogInfo("Avatar " + clone.name + " created for " + name + ".");
            return instance;
        }
    }

    public sealed class VrmInstance
    {
        private readonly GameObject _vrmGo;
        private readonly Player _player;
        private readonly Avatar avatar;
        private readonly VrmSettings settings;
        internal readonly OutfitController Outfits;
        internal VrmAnimator Animator;

        internal VrmInstance(Player player, GameObject staged, Avatar avatar, VrmSettings settings, string outfitPath)
        {
            _player = player;
            _vrmGo = staged;
            this.avatar = avatar;
            this.settings = settings;
            Outfits = new OutfitController(staged, outfitPath);
        }

        // Activates the staged clone under the player with a human animator and starts the
        // spring runtime; the scene gets one spring service.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void CreateVrmGo()
        {
            _vrmGo.transform.SetParent(_player.transform, false);
            _vrmGo.transform.localScale = Vector3.one * settings.PlayerVrmScale;
            var animator = _vrmGo.AddComponent<Animator>();
            animator.avatar = avatar;
            _vrmGo.SetActive(true);
            _vrmGo.GetComponent<Vrm10Instance>().Runtime.ReconstructSpringBone();
            if (Resources.FindObjectsOfTypeAll<FastSpringBoneService>().Length == 0)
                new GameObject("FastSpringBoneService").AddComponent<FastSpringBoneService>();
            Animator = new VrmAnimator(_vrmGo, animator, settings, _player.GetComponent<VisEquipment>());
        }

        public GameObject GetGameObject() => _vrmGo;
    }

    public sealed class OutfitController
    {
        private readonly GameObject avatar;
        private readonly string _path;

        internal OutfitController(GameObject avatar, string path)
        {
            this.avatar = avatar;
            _path = path;
        }

        // Writes the avatar's renderer names as its outfit defaults.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal string Generate()
        {
            var names = avatar.GetComponentsInChildren<Renderer>(true).Select(r => r.name).ToArray();
            File.WriteAllLines(_path, names);
            return "Outfit defaults for " + avatar.name + " written to " + _path + ": " + names.Length + " renderers.";
        }
    }

    public sealed class RiggedItemPieces : MonoBehaviour
    {
        public List<Transform> Moved = new List<Transform>();
        public Animator Avatar;
    }

    public sealed class VrmAnimator
    {
        private readonly GameObject _vrmGo;
        private readonly Animator _vrmGoAnimator;
        private readonly VrmSettings _vrmSettings;
        private readonly VisEquipment _visEquipment;
        private string _rigItemName;
        private GameObject rig;

        internal VrmAnimator(GameObject vrmGo, Animator animator, VrmSettings settings, VisEquipment equipment)
        {
            _vrmGo = vrmGo;
            _vrmGoAnimator = animator;
            _vrmSettings = settings;
            _visEquipment = equipment;
        }

        // The player equips an item with a rig, or takes it off with null: the old rig goes,
        // with the pieces that were moved out of it.
        internal void SetRig(string itemName, GameObject newRig)
        {
            if (rig != null)
            {
                foreach (var piece in rig.GetComponent<RiggedItemPieces>()?.Moved ?? new List<Transform>())
                    if (piece != null) Object.Destroy(piece.gameObject);
                Object.Destroy(rig);
            }
            _rigItemName = itemName;
            rig = newRig;
            if (rig != null) MoveRigOntoAvatar(rig);
        }

        // Parents the rig under the avatar root and records its bones and the avatar's animator.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MoveRigOntoAvatar(GameObject rig)
        {
            rig.transform.SetParent(_vrmGo.transform, false);
            var pieces = rig.GetComponent<RiggedItemPieces>() ?? rig.AddComponent<RiggedItemPieces>();
            foreach (var renderer in rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                pieces.Moved.AddRange(renderer.bones.Where(b => !pieces.Moved.Contains(b)));
            pieces.Avatar = _vrmGoAnimator;
        }
    }
}
