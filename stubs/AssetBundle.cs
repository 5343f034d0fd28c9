// Stand-in for Unity's AssetBundle. A bundle here is a JSON file of this stand-in's own format:
// { "textures": [names of blank textures], "objects": [prefabs] }, where an object is
// { "name", "pos": [x, y, z], "rot": [Euler x, y, z], "children": [objects],
//   "renderer": { "materials": [{ "name", "textures": { property: texture name } }], "bones": [names] } }.
// A renderer is skinned: its bones are found by name in its prefab and bound in the rest pose.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        /// <summary>Null when the file is missing.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var file = JsonConvert.DeserializeObject<BundleFile>(File.ReadAllText(path));
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var textures = (file.textures ?? new string[0]).ToDictionary(n => n, n => new Texture2D { name = n });
            bundle.assets.AddRange(textures.Values);
            foreach (Node node in file.objects ?? new Node[0])
            {
                var skins = new List<(SkinnedMeshRenderer, string[])>();
                GameObject prefab = Build(node, null, textures, skins);
                Transform[] all = prefab.GetComponentsInChildren<Transform>();
                foreach (var (skin, bones) in skins)
                {
                    skin.bones = bones.Select(n => all.FirstOrDefault(t => t.name == n)).ToArray();
                    // Unity binds each bone as its world-to-local matrix times the renderer's
                    // local-to-world matrix, taken in the rest pose.
                    skin.sharedMesh = new Mesh
                    {
                        name = skin.name,
                        bindposes = skin.bones.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray(),
                    };
                }
                bundle.assets.Add(prefab);
            }
            return bundle;
        }

        private static GameObject Build(Node node, Transform parent, Dictionary<string, Texture2D> textures, List<(SkinnedMeshRenderer, string[])> skins)
        {
            var g = new GameObject(node.name);
            g.transform.Attach(parent);
            if (node.pos != null) g.transform.localPosition = new Vector3(node.pos[0], node.pos[1], node.pos[2]);
            if (node.rot != null) g.transform.localRotation = Quaternion.Euler(node.rot[0], node.rot[1], node.rot[2]);
            if (node.renderer != null)
            {
                var skin = g.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMaterials = node.renderer.materials.Select(m => new Material(m.name,
                    (m.textures ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => p.Value != null && textures.TryGetValue(p.Value, out Texture2D t) ? t : null))).ToArray();
                skins.Add((skin, node.renderer.bones ?? new string[0]));
            }
            foreach (Node child in node.children ?? new Node[0]) Build(child, g.transform, textures, skins);
            return g;
        }

        /// <summary>The asset of that name and type, the same object each time, or null.</summary>
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);

        private class BundleFile
        {
            public string[] textures;
            public Node[] objects;
        }

        private class Node
        {
            public string name;
            public float[] pos, rot;
            public Node[] children;
            public Skin renderer;
        }

        private class Skin
        {
            public MaterialDef[] materials;
            public string[] bones;
        }

        private class MaterialDef
        {
            public string name;
            public Dictionary<string, string> textures;
        }
    }
}
