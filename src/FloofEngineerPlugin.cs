/*
 * Adds three custom skins to the Engineer body and its two turret bodies, using materials, meshes
 * and an icon from an asset bundle embedded in the plugin's assembly. Start loads the bundle into
 * a static field and swaps two bundle materials onto a shader loaded through Addressables. It also
 * registers a callback that runs once the body catalog is available, and hooks
 * Language.LoadStrings to add one display-name string. The catalog callback builds the two turret
 * skins first and then the Engineer skin, because the Engineer skin finds those turret skins by
 * name in the catalog. While it runs, SkinDef.Awake is hooked with an empty method.
 */
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using MonoMod.RuntimeDetour.HookGen;
using System.Collections.Generic;

namespace FloofEngineer
{
    // BepInEx searches for all classes inheriting from BaseUnityPlugin to
    // initialize on startup.
    // BaseUnityPlugin itself inherits from MonoBehaviour,
    // so you can use this as a reference for what you can declare and use in
    // your plugin class: https://docs.unity3d.com/ScriptReference/MonoBehaviour.html
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class FloofEngineerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Identity values passed to the BepInPlugin attribute above the class.
        /// </summary>
        private const string PluginGUID = "com.inner.FloofEngineer";
        private const string PluginName = "Floof Engineer";
        private const string PluginVersion = "1.0.0";

        /// <summary>
        /// Raised only by TryCatchThrow, with its message set to the label of the skin field that
        /// failed and the real error kept as the inner exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Shared by every static method below and set once in Start, so all loads from the bundle
        /// depend on Start having run first.
        /// </summary>
        private static AssetBundle assetBundle;

        internal static FloofEngineerPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Start assigns Instance; the static skin methods log through this property.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;


        // The Start() method is run when the plugin is initialized.
        private void Start()
        {
            // Set before any callback is registered so that static code run later can reach the
            // plugin's logger.
            Instance = this;

            // Load assetbundle
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FloofEngineer.innerfloofengineer"))
                assetBundle = AssetBundle.LoadFromStream(assetStream);

            // We need to access some assets after the catalog are completely initialized
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Add localization overrides directly after strings are loaded
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Loads the shader synchronously, so Start does not return until it is available.
            ReplaceShaders();
        }

        /// <summary>
        /// Keeps a reference to each bundle material whose shader was replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Both bundle materials, the Engineer one and the turret one, get the same HGStandard
        /// shader.
        /// </summary>
        private static void ReplaceShaders()
        {
            // All materials use the same shader
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Engineer/Floof engi.mat", "Assets/Engineer/turrets/strawberry/floof turret.mat");
        }
        /// <summary>
        /// Each named material is loaded from the bundle, given the shader and stored in
        /// materialsWithRoRShader.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader object
            // is ready before the loop assigns it.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                var material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Wraps Language.LoadStrings. The original runs first, so the token set afterwards
        /// replaces any value the loaded strings gave it. Only the Engineer skin's token is set
        /// here; the two turret tokens get no string from this method.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("INNER_SKIN_DEF_FLOOF_E_NAME", "Floof engineer");
        }

        // Dummy delegate for nullifying Awake() methods
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

        // Handle skin shenanigans that requires body catalog to be loaded
        private static void BodyCatalogInit()
        {
            // Awake is non-public, so it is found through reflection with NonPublic and Instance
            // binding flags.
            var SkinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // With this hook active, the Awake that ScriptableObject.CreateInstance triggers does
            // nothing for the skins made below, whose fields are still empty at that point.
            HookEndpointManager.Add(SkinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
            // The turret skins must be added before the Engineer skin, whose minion replacements
            // look them up by name in BodyCatalog.
            AddEngiTurretBodyDefFloofTurret1Skin();
            AddEngiWalkerTurretBodyDefFloofWalkturretSkin();
            AddEngiBodyDefFloofESkin();
            // Removing the hook lets SkinDefs created after this point run their Awake as normal.
            HookEndpointManager.Remove(SkinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Builds an empty-icon skin for EngiTurretBody that swaps the mesh and material of the
        /// model's first renderer, then appends it to the body's skin list. Any failure is logged,
        /// and the body is left without the skin.
        /// </summary>
        private static void AddEngiTurretBodyDefFloofTurret1Skin()
        {
            var bodyName = "EngiTurretBody";
            // This name is also the key that AddEngiBodyDefFloofESkin uses to find the skin.
            var skinName = "def floof turret 1";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                // These early returns log a warning and skip the skin without throwing, so the
                // other skin methods still run.
                if (!bodyPrefab) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist"); return; }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component"); return; }

                // The renderer lookups and rootObject use the model's GameObject, not its Transform.
                var model = modelLocator.modelTransform.gameObject;
                // If the model GameObject is missing, skinController is null and the check below
                // returns.
                var skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component"); return; }

                // Passing true includes inactive children. Renderer indexes below follow hierarchy
                // order, so index 0 here means the first renderer found under the model.
                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each field is set through TryCatchThrow, so an error names the field that failed
                // in the log.
                TryCatchThrow("Icon", () => skin.icon = null
                );

                skin.name = skinName;
                skin.nameToken = "INNER_SKIN_DEF_FLOOF_TURRET_1_NAME";
                // The skin is rooted at the model GameObject, which is also the one searched for
                // renderers above.
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>()
                );

                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null
                );

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>()
                );

                // If the model has no renderers, renderers[0] throws, and the error is reported
                // under this field's label.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Engineer/turrets/strawberry/floof turret.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\FloofEngineer\Meshes\Plushie.001.mesh"),
                        renderer = renderers[0]
                    },
                });

                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>()
                );

                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>()
                );

                // Array.Resize makes a new array one slot longer, and the skin goes into the last
                // slot. A controller with 2 skins ends up with 3, and the new one at index 2.
                // Because this comes after every field is set, a failure above leaves the
                // controller's list unchanged.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // The catalog's entry still points to the old array after the resize, so it is
                // replaced. Without this, BodyCatalog.GetBodySkins would not return the new skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Matches the EngiTurretBody method except for the body, the skin name and the name token.
        /// </summary>
        private static void AddEngiWalkerTurretBodyDefFloofWalkturretSkin()
        {
            var bodyName = "EngiWalkerTurretBody";
            // Looked up by this exact name when the Engineer skin builds its minion replacements.
            var skinName = "def floof walkturret";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                if (!bodyPrefab) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist"); return; }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component"); return; }

                var model = modelLocator.modelTransform.gameObject;
                var skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component"); return; }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = null
                );

                skin.name = skinName;
                skin.nameToken = "INNER_SKIN_DEF_FLOOF_WALKTURRET_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>()
                );

                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null
                );

                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>()
                );

                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Engineer/turrets/strawberry/floof turret.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\FloofEngineer\Meshes\Plushie.001.mesh"),
                        renderer = renderers[0]
                    },
                });

                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>()
                );

                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>()
                );

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the Engineer skin. Unlike the turret skins, it has an icon, uses the body's first
        /// existing skin as its base, looks up an unlockable, and swaps the fifth renderer. It also
        /// makes the two turret skins replace the Engineer's minions, so it must run after both
        /// turret methods.
        /// </summary>
        private static void AddEngiBodyDefFloofESkin()
        {
            var bodyName = "EngiBody";
            var skinName = "def floof E";
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                if (!bodyPrefab) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist"); return; }

                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component"); return; }

                var model = modelLocator.modelTransform.gameObject;
                var skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController) { InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component"); return; }

                var renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\FloofEngineer\Icons\def floof EIcon.png")
                );

                skin.name = skinName;
                skin.nameToken = "INNER_SKIN_DEF_FLOOF_E_NAME";
                skin.rootObject = model;

                // skins[0] is read before the new skin is appended, so the base is the body's
                // original first skin. A body with no skins throws, and the error is reported
                // under "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                    skinController.skins[0]
                });

                // FirstOrDefault gives null when no unlockable has this cachedName, so the skin is
                // then built with no unlockable, like the turret skins.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Floof Engineer")
                );
                
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>()
                );

                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // Index 4 is the fifth renderer in hierarchy order. With fewer than five
                        // renderers this throws, and the Engineer skin is not added.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Engineer/Floof engi.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[4]
                    }
                });

                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\FloofEngineer\Meshes\Body.mesh"),
                        renderer = renderers[4]
                    },
                });

                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[]
                {
                    new SkinDef.MinionSkinReplacement
                    {
                        // First throws if the named turret skin was never added to the catalog, so
                        // a failed turret skin also stops the Engineer skin from being added.
                        minionBodyPrefab = BodyCatalog.FindBodyPrefab("EngiTurretBody"),
                        minionSkin = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("EngiTurretBody")).First(s => s.name == "def floof turret 1")
                    },
                    new SkinDef.MinionSkinReplacement
                    {
                        minionBodyPrefab = BodyCatalog.FindBodyPrefab("EngiWalkerTurretBody"),
                        minionSkin = BodyCatalog.GetBodySkins(BodyCatalog.FindBodyIndex("EngiWalkerTurretBody")).First(s => s.name == "def floof walkturret")
                    }
                });

                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>()
                );

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Runs the action and wraps any exception in a FieldException labelled with message, so
        /// the caller's catch can report which field failed. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }
    }
}
