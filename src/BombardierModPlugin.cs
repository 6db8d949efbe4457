/*
 * Adds a "Bombardier" skin to the RocketSurvivorBody character. Start loads an asset bundle
 * embedded in this assembly and keeps it in a static field, which every later step reads. It then
 * schedules the skin to be built once the body catalog is ready, hooks language loading to supply
 * the skin's display name, and puts the game's HGStandard shader on the bundle's material. While
 * the skin is built, SkinDef.Awake is replaced by an empty hook and restored afterwards. Any
 * failure during the build is logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

#pragma warning disable BepInEx002 // Classes with BepInPlugin attribute must inherit from BaseUnityPlugin

namespace BombardierMod
{
    [BepInPlugin("com.GarbeNex.BombardierMod", "BombardierMod", "1.0.0")]
    public class BombardierModPlugin : BaseUnityPlugin
    {
        #region Instance

        /// <summary>
        /// Set at the start of Start; null before the plugin has started.
        /// </summary>
        internal static BombardierModPlugin Instance
        {
            get; private set;
        }

        /// <summary>
        /// Null-conditional, so this yields null until Instance is set.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        #endregion

        /// <summary>
        /// Filled once in Start. The shader swap and the skin build both load their assets from it,
        /// so it must be loaded before either runs.
        /// </summary>
        private static AssetBundle assetBundle;
        private void Start()
        {
            // Assigned first so InstanceLogger works for everything that follows.
            Instance = this;

            // The resource name is "BombardierMod." joined to the bundle name. The using block
            // disposes the stream once LoadFromStream returns.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BombardierMod." + "garbenexbombardiermod"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Deferred until the body catalog is available, because the skin build looks up the
            // body prefab through BodyCatalog.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Adds a detour on Language.LoadStrings. The hook receives the original method as a
            // delegate and must invoke it itself.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Runs synchronously inside Start, because WaitForCompletion blocks until the
            // Addressables load finishes.
            ReplaceShaders();
        }
        /// <summary>
        /// Holds every bundle material whose shader has been replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Resources/BombMat.mat");
        }
        /// <summary>
        /// Loads the shader once, then assigns it to each named bundle material. For example,
        /// ReplaceShaders passes a single path, so only BombMat.mat gets HGStandard.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// The original runs first, so the token is set after the language's own strings have been
        /// loaded.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);
            self.SetStringByToken("GARBENEX_SKIN_BOMBARDIERSKINDEF_NAME", "Bombardier ");
        }

        /// <summary>
        /// Replaces SkinDef.Awake while the hook is active. It never calls orig, so the original
        /// Awake body is skipped.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }
        /// <summary>
        /// The order is add hook, build skin, remove hook. The Awake that CreateInstance triggers
        /// therefore runs the empty hook, while SkinDefs created at other times keep their normal
        /// Awake. The build method catches its own exceptions, so Remove is reached.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Awake is a non-public instance method, hence these binding flags.
            MethodInfo info = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(info, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddRocketSurvivorBodyBombardierSkinDefSkin();
            HookEndpointManager.Remove(info, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }
        /// <summary>
        /// Each missing prerequisite (prefab, ModelLocator, ModelSkinController) logs a warning and
        /// returns before anything is changed.
        /// </summary>
        private static void AddRocketSurvivorBodyBombardierSkinDefSkin()
        {
            string bodyName = "RocketSurvivorBody";
            string skinName = "BombardierSkinDef";

            try
            {
                SkinDef skin = null;
                ModelSkinController skinController = null;
                Renderer[] renderers;

                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                // Uses Unity's object-to-bool conversion, which is false for null.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin because ""{bodyName}"" doesn't exist");
                    return;
                }
                //ModelLocator is used instead of CharacterModel because some characters use child model locators
                ModelLocator model = bodyPrefab.GetComponent<ModelLocator>();
                if (!model)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}"" because it doesn't have ""ModelLocator"" component");
                    return;
                }
                GameObject modelObject = model.modelTransform.gameObject;
                skinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($@"Failed to add ""{skinName}"" skin to ""{bodyName}"" because it doesn't have ""ModelSkinController"" component");
                    return;
                }
                // The true argument includes inactive children. Later steps index entries 0 to 6
                // of this array, so fewer than seven renderers throws inside a TryCatchThrow and
                // is reported under that field's label.
                renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each field assignment is wrapped so that a failure reports which field caused
                // it.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\BombardierMod\Icons\BombardierSkinDefIcon.png"));
                skin.name = skinName;
                //This is used for the displayed name (token)
                skin.nameToken = "GARBENEX_SKIN_BOMBARDIERSKINDEF_NAME";
                skin.rootObject = modelObject;

                // The new skin builds on the controller's first skin. An empty skins array fails
                // here under "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[]
                {
                skinController.skins[0]
                });
                // FirstOrDefault leaves unlockableDef null when no unlockable has cachedName
                // "Bombardier".
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == @"Bombardier"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>()
                );
                // Renderers 3 and 4 both get the bundle material, which Start has already switched
                // to the HGStandard shader.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/BombMat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[3]
                },
                new CharacterModel.RendererInfo
                {
                    defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/BombMat.mat"),
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    renderer = renderers[4]
                }
                });
                // Renderers 3 and 4 get the bundle meshes. Renderers 0, 1, 2, 5 and 6 are listed
                // with a null mesh.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                new SkinDef.MeshReplacement
                {
                    mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BombardierMod\Meshes\Launcher.mesh"),
                    renderer = renderers[3]
                },
                new SkinDef.MeshReplacement
                {
                    mesh =  assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\BombardierMod\Meshes\Bombardier.mesh"),
                    renderer = renderers[4]
                },
                new SkinDef.MeshReplacement
                {
                    mesh =   null,
                    renderer = renderers[0]
                },
                new SkinDef.MeshReplacement
                {
                    mesh = null,
                    renderer = renderers[1]
                },
                new SkinDef.MeshReplacement
                {
                    mesh =  null,
                    renderer = renderers[2]
                },
                new SkinDef.MeshReplacement
                {
                    mesh = null,
                    renderer = renderers[5]
                },
                new SkinDef.MeshReplacement
                {
                    mesh = null,
                    renderer = renderers[6]
                }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Array.Resize allocates a new array. For example, with 3 skins the array grows to
                // length 4 and the new skin goes at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // BodyCatalog keeps its own reference to the old array, so the resized array has
                // to be stored there as well.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                // The message is the field label passed to TryCatchThrow; the inner exception
                // holds the actual cause.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                // Handles failures outside any TryCatchThrow call, such as the Array.Resize step
                // or the catalog update.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Runs the action and rethrows any exception as a FieldException carrying the label. A
        /// null action does nothing.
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
