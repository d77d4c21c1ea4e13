// The host's part, which can't run here: as BepInEx does, adds the plugin to a GameObject and, as Unity does, runs its
// Start; as the game does, builds the bodies, fills the body catalog and loads the language strings. Then it prints
// what the plugin did.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace FloofEngineer.Example
{
    public static class Host
    {
        public static void StartPlugin()
        {
            var plugin = new GameObject("BepInEx_Manager").AddComponent<FloofEngineerPlugin>();
            typeof(FloofEngineerPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
        }

        // A body whose model, a child, has a skin controller with one default skin, and the given renderers.
        public static GameObject BuildBody(string bodyName, int rendererCount = 5)
        {
            var body = new GameObject(bodyName);
            var model = new GameObject("mdl" + bodyName);
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            for (var i = 0; i < rendererCount; i++)
            {
                var part = new GameObject($"{bodyName}Mesh{i}");
                part.transform.SetParent(model.transform);
                part.AddComponent<Renderer>();
            }
            // This skin stands for one loaded from the game's files, so it is made without CreateInstance.
            model.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = $"skin{bodyName}Default", rootObject = model } };
            return body;
        }

        public static Language LoadLanguage(Dictionary<string, string> files)
        {
            var language = new Language(files);
            language.LoadStrings();
            return language;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.StartPlugin();
            var bodyNames = args.Length > 0 ? args : new[] { "EngiBody", "EngiTurretBody", "EngiWalkerTurretBody" };
            var bodies = bodyNames.Select(bodyName => Host.BuildBody(bodyName)).ToArray();
            var hostSkins = bodies.SelectMany(body => body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins).ToList();
            BodyCatalog.Init(bodies);
            var language = Host.LoadLanguage(new Dictionary<string, string>
            {
                ["ENGI_BODY_NAME"] = "Engineer",
                ["INNER_SKIN_DEF_FLOOF_E_NAME"] = "Engineer (fluffy)",
            });

            foreach (var body in bodies)
            {
                Console.WriteLine($"{body.name}:");
                foreach (var skin in BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex(body)))
                {
                    Console.WriteLine($"  skin \"{skin.name}\"");
                    if (hostSkins.Contains(skin))
                        continue;
                    Console.WriteLine($"    name token: {skin.nameToken} = \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
                    Console.WriteLine($"    icon: {Name(skin.icon)}");
                    Console.WriteLine($"    base skins: {string.Join(", ", skin.baseSkins.Select(Name))}");
                    Console.WriteLine($"    unlockable: {Name(skin.unlockableDef)}");
                    foreach (var info in skin.rendererInfos)
                        Console.WriteLine($"    renderer info: {Name(info.renderer)}, material {Name(info.defaultMaterial)}, shader {Name(info.defaultMaterial?.shader)}");
                    foreach (var replacement in skin.meshReplacements)
                        Console.WriteLine($"    mesh replacement: {Name(replacement.renderer)}, mesh {Name(replacement.mesh)}");
                    foreach (var replacement in skin.minionSkinReplacements)
                        Console.WriteLine($"    minion skin replacement: {Name(replacement.minionBodyPrefab)}, skin {Name(replacement.minionSkin)}");
                }
            }
        }

        private static string Name(UnityEngine.Object obj) => obj ? obj.name : "none";
    }
}
