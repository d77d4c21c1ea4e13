/*
 * Runs the plugin through the example host and checks what it leaves behind. Each test builds
 * Engineer-style bodies, fills the body catalog, starts the plugin with the console captured, and
 * then reads the skins back through the catalog. The checks cover the skins' renderers, meshes,
 * minions, shader, name token and unlockable, and the warnings logged when a body is missing or
 * malformed. The catalog and content lists are static, so each Run refills the catalog with that
 * test's bodies, and the unlockable test restores the content list afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FloofEngineer.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The host's state (body catalog, content, hooks, console) is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FloofEngineer.Tests
{
    public class PluginTests
    {
        // The catalog stays available once filled, so it is filled first and the plugin's skin builder runs at Start.
        private static string Run(params GameObject[] bodies)
        {
            // The logger writes to the console, so redirecting it captures every warning and error
            // from Start; the finally restores the console even if Start throws.
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // Init replaces both the prefab list and the skin arrays, so skins from an earlier
                // test's bodies are not seen here.
                BodyCatalog.Init(bodies);
                Host.StartPlugin();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// Each body gets five renderers and one default skin.
        /// </summary>
        private static GameObject[] EngiBodies() => new[] { "EngiBody", "EngiTurretBody", "EngiWalkerTurretBody" }.Select(name => Host.BuildBody(name)).ToArray();

        /// <summary>
        /// An unknown body name gives index -1, and GetBodySkins then returns an empty array
        /// instead of throwing.
        /// </summary>
        private static SkinDef[] Skins(string bodyName) => BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex(bodyName));

        private static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

        [Fact]
        public void SkinsAreAddedLastWithTheirRenderersMeshesAndMinions()
        {
            var bodies = EngiBodies();
            // The default skins are taken before Run, so the checks below can confirm they stay
            // first and become the base skin.
            var defaults = bodies.Select(body => Model(body).GetComponent<ModelSkinController>().skins[0]).ToArray();

            // An empty log means Start wrote no warning or error.
            Assert.Equal("", Run(bodies));

            var engi = Skins("EngiBody");
            // Init captured the one-skin array, yet the catalog now returns the controller's own
            // array with two skins. The plugin must therefore store the grown array in both
            // places.
            Assert.Same(Model(bodies[0]).GetComponent<ModelSkinController>().skins, engi);
            Assert.Equal(new[] { defaults[0].name, "def floof E" }, engi.Select(skin => skin.name));
            var floofE = engi[1];
            // Index 4 is the fifth renderer, "EngiBodyMesh4". A model with only four renderers
            // makes the Engineer skin fail (see the last test).
            var engiRenderer = Model(bodies[0]).GetComponentsInChildren<Renderer>(true)[4];
            Assert.Equal(new[] { defaults[0] }, floofE.baseSkins);
            // The stub loaders name each blank asset by its key, so these names are the keys the
            // plugin loaded with, backslashes included.
            Assert.Equal(@"Assets\SkinMods\FloofEngineer\Icons\def floof EIcon.png", floofE.icon.name);
            Assert.Same(engiRenderer, floofE.rendererInfos.Single().renderer);
            Assert.Equal("Assets/Engineer/Floof engi.mat", floofE.rendererInfos[0].defaultMaterial.name);
            Assert.Same(engiRenderer, floofE.meshReplacements.Single().renderer);
            Assert.Equal(@"Assets\SkinMods\FloofEngineer\Meshes\Body.mesh", floofE.meshReplacements[0].mesh.name);

            var minions = new List<SkinDef>();
            // The index is the body's place in bodies and defaults. The Engineer skin lists its
            // minion replacements in the same order, so they are read at index - 1.
            foreach (var (body, skinName, index) in new[] { (bodies[1], "def floof turret 1", 1), (bodies[2], "def floof walkturret", 2) })
            {
                var skins = Skins(body.name);
                Assert.Equal(new[] { defaults[index], skins[1] }, skins);
                Assert.Equal(skinName, skins[1].name);
                var renderer = Model(body).GetComponentsInChildren<Renderer>(true)[0];
                Assert.Same(renderer, skins[1].rendererInfos.Single().renderer);
                Assert.Equal("Assets/Engineer/turrets/strawberry/floof turret.mat", skins[1].rendererInfos[0].defaultMaterial.name);
                Assert.Same(renderer, skins[1].meshReplacements.Single().renderer);
                Assert.Equal(@"Assets\SkinMods\FloofEngineer\Meshes\Plushie.001.mesh", skins[1].meshReplacements[0].mesh.name);
                // The Engineer skin points at the turret bodies and their new skins, so it depends
                // on those skins being built first.
                Assert.Same(body, floofE.minionSkinReplacements[index - 1].minionBodyPrefab);
                Assert.Same(skins[1], floofE.minionSkinReplacements[index - 1].minionSkin);
            }
        }

        [Fact]
        public void SkinMaterialsCarryTheGameShader()
        {
            Run(EngiBodies());

            // Addressables returns one object per key, so Same proves the materials got the shader
            // loaded under this key.
            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            Assert.Same(shader, Skins("EngiBody")[1].rendererInfos[0].defaultMaterial.shader);
            Assert.Same(shader, Skins("EngiTurretBody")[1].rendererInfos[0].defaultMaterial.shader);
        }

        [Fact]
        public void SkinNameOverridesTheLanguageFiles()
        {
            Run(EngiBodies());

            // The language is loaded after Start, so the plugin's hook on LoadStrings runs here.
            // The skin's name replaces the file's "Engineer (fluffy)" while other tokens keep
            // their file values.
            var language = Host.LoadLanguage(new Dictionary<string, string>
            {
                ["ENGI_BODY_NAME"] = "Engineer",
                ["INNER_SKIN_DEF_FLOOF_E_NAME"] = "Engineer (fluffy)",
            });
            Assert.Equal("Floof engineer", language.GetLocalizedStringByToken("INNER_SKIN_DEF_FLOOF_E_NAME"));
            Assert.Equal("Engineer", language.GetLocalizedStringByToken("ENGI_BODY_NAME"));
        }

        [Fact]
        public void SkinDefAwakeIsHeldBackOnlyWhileTheSkinsAreBuilt()
        {
            // Start runs CreateInstance for the skins without throwing, while the bare
            // CreateInstance below does throw from Awake. Together they show Awake is held back
            // only during the build.
            Assert.Equal("", Run(EngiBodies()));
            Assert.Equal("def floof E", Skins("EngiBody").Last().name);

            Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Fact]
        public void UnlockableIsTheOneNamedFloofEngineerOrNone()
        {
            var floof = new UnlockableDef { cachedName = "Floof Engineer" };
            var other = new UnlockableDef { cachedName = "Skins.Engineer.Alt1" };
            try
            {
                // The matching def is placed second, so a pass shows the match is made by
                // cachedName, not by position.
                ContentManager.unlockableDefs = new[] { other, floof };
                Run(EngiBodies());
                Assert.Same(floof, Skins("EngiBody")[1].unlockableDef);

                ContentManager.unlockableDefs = new[] { other };
                Run(EngiBodies());
                Assert.Null(Skins("EngiBody")[1].unlockableDef);
            }
            finally
            {
                // Restored so later tests see an empty content list again.
                ContentManager.unlockableDefs = Array.Empty<UnlockableDef>();
            }
        }

        [Fact]
        public void MissingWalkerTurretSkipsItsSkinAndTheEngineerSkin()
        {
            var log = Run(Host.BuildBody("EngiBody"), Host.BuildBody("EngiTurretBody"));

            Assert.Contains("[Warning:Floof Engineer] Failed to add \"def floof walkturret\" skin because \"EngiWalkerTurretBody\" doesn't exist", log);
            // The Engineer skin fails on its minion replacements because the walker turret skin
            // was never made. The \r characters are removed so the match works with Windows line
            // endings.
            Assert.Contains("[Warning:Floof Engineer] Failed to add \"def floof E\" skin to \"EngiBody\"\n[Warning:Floof Engineer] Field causing issue: Minion Skin Replacements\n[Error:Floof Engineer] System.InvalidOperationException", log.Replace("\r", ""));
            Assert.Equal("def floof turret 1", Skins("EngiTurretBody")[1].name);
            // Only the default skin remains on the Engineer body, while the turret still gets its
            // skin.
            Assert.Single(Skins("EngiBody"));
        }

        [Fact]
        public void BodiesWithoutModelLocatorSkinControllerOrModelAreSkipped()
        {
            // Each body is malformed in a different way: EngiBody has no ModelLocator, the
            // turret's model has no ModelSkinController, and the walker's locator has no
            // modelTransform.
            var turret = new GameObject("EngiTurretBody");
            turret.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlEngiTurretBody").transform;
            var walker = new GameObject("EngiWalkerTurretBody");
            walker.AddComponent<ModelLocator>();

            var log = Run(new GameObject("EngiBody"), turret, walker).Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal("[Warning:Floof Engineer] Failed to add \"def floof turret 1\" skin to \"EngiTurretBody\" because it doesn't have \"ModelSkinController\" component", log[0]);
            Assert.Equal("[Warning:Floof Engineer] Failed to add \"def floof walkturret\" skin to \"EngiWalkerTurretBody\"", log[1]);
            // The walker fails through its null modelTransform, which surfaces as a
            // NullReferenceException.
            Assert.StartsWith("[Error:Floof Engineer] System.NullReferenceException", log[2]);
            Assert.Equal("[Warning:Floof Engineer] Failed to add \"def floof E\" skin to \"EngiBody\" because it doesn't have \"ModelLocator\" component", log.Last());
            // Init falls back to an empty array when the locator, model or controller is missing,
            // so none of the three bodies has any skins.
            Assert.All(new[] { "EngiBody", "EngiTurretBody", "EngiWalkerTurretBody" }, name => Assert.Empty(Skins(name)));
        }

        [Fact]
        public void EngineerModelWithFewerThanFiveRenderersAddsNoSkin()
        {
            var bodies = EngiBodies();
            // Replacing the Engineer body with a four-renderer one makes index 4 out of range
            // while the renderer infos are built.
            bodies[0] = Host.BuildBody("EngiBody", 4);

            var log = Run(bodies);

            Assert.Contains("[Warning:Floof Engineer] Field causing issue: Renderer Infos\n[Error:Floof Engineer] System.IndexOutOfRangeException", log.Replace("\r", ""));
            Assert.Single(Skins("EngiBody"));
            // The turret still gets its skin even though the Engineer skin fails.
            Assert.Equal(2, Skins("EngiTurretBody").Length);
        }
    }
}
