/*
 * Starts the plugin once, fills the catalog with one body and checks the skin the plugin added:
 * its fields, renderers, material and meshes. It also checks that the skin's display name exists
 * after the game reloads its strings. Each broken step on the way from body to skins is then
 * replayed by calling the catalog callback directly. Console output is captured so that the logged
 * warnings can be compared. The test also checks that the catalog and controller skins stay
 * untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace BombardierMod.Tests
{
    /// <summary>
    /// The plugin starts once for the whole run, as its hooks and the body catalog are static, as in the game.
    /// </summary>
    public class BombardierModPluginTests
    {
        private const string Failed = "Failed to add \"BombardierSkinDef\" skin to \"RocketSurvivorBody\"";
        /// <summary>
        /// Listed after an "Other" unlockable, so the skin has to get this very instance.
        /// </summary>
        private static readonly UnlockableDef bombardierUnlockable = new UnlockableDef { cachedName = "Bombardier" };
        private static readonly GameObject body = Program.CreateRocketSurvivorBody(7);
        private static readonly SkinDef[] catalogSkins;

        /// <summary>
        /// Unlockables come before Start, and Start comes before SetBodyPrefabs, so the plugin's
        /// catalog callback runs once the catalog becomes available.
        /// </summary>
        static BombardierModPluginTests()
        {
            ContentManager.unlockableDefs = new[] { new UnlockableDef { cachedName = "Other" }, bombardierUnlockable };
            BombardierModPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<BombardierModPlugin>();
            typeof(BombardierModPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
            BodyCatalog.SetBodyPrefabs(new[] { body });
            // The only body, so index 0.
            catalogSkins = BodyCatalog.skins[0];
        }

        [Fact]
        public void SkinIsAddedWithTheGameShaderOnceTheCatalogIsReady()
        {
            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            // Both must be one array, so the new skin shows on the model and in the catalog alike.
            Assert.Same(controller.skins, catalogSkins);
            Assert.Equal(new[] { "skinRocketSurvivorDefault", "BombardierSkinDef" }, catalogSkins.Select(s => s.name));
            SkinDef skin = catalogSkins[1];
            Assert.Equal("GARBENEX_SKIN_BOMBARDIERSKINDEF_NAME", skin.nameToken);
            Assert.Same(model, skin.rootObject);
            Assert.Same(catalogSkins[0], Assert.Single(skin.baseSkins));
            Assert.Equal("BombardierSkinDefIcon", skin.icon.name);
            Assert.Same(bombardierUnlockable, skin.unlockableDef);

            // Renderer3 and Renderer4, in parenting order.
            Assert.Equal(new[] { renderers[3], renderers[4] }, skin.rendererInfos.Select(info => info.renderer));
            // Both renderers share a single material.
            Material material = Assert.Single(skin.rendererInfos.Select(info => info.defaultMaterial).Distinct());
            Assert.Equal("BombMat", material.name);
            // The stub Addressables returns the same object for the same key, so Same proves the
            // game shader was used.
            Assert.Same(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion(), material.shader);
            // Each entry is the renderer's index and then its mesh name. Renderers 3 and 4 get the
            // Launcher and Bombardier meshes. The other five come next with a null mesh, which
            // leaves nothing after the space.
            Assert.Equal(
                new[] { "3 Launcher", "4 Bombardier", "0 ", "1 ", "2 ", "5 ", "6 " },
                skin.meshReplacements.Select(m => $"{Array.IndexOf(renderers, m.renderer)} {m.mesh?.name}"));

            // CreateInstance runs SkinDef's Awake, which reads the null rootObject. This must
            // still throw after the plugin has built its skin.
            Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Fact]
        public void DisplayNameIsSetAfterTheGameLoadsItsStrings()
        {
            Language language = new Language();
            language.LoadStrings();

            // A fresh table is empty after LoadStrings, so the value must be set during or after
            // the load. The expected value keeps its trailing space.
            Assert.Equal("Bombardier ", language.GetLocalizedStringByToken("GARBENEX_SKIN_BOMBARDIERSKINDEF_NAME"));
        }

        /// <summary>
        /// Each case breaks one link of body name, ModelLocator, model transform,
        /// ModelSkinController and skins. The model transform case logs only the bare failure.
        /// Empty skins add a second line naming Base Skins.
        /// </summary>
        [Theory]
        [InlineData("name", "Failed to add \"BombardierSkinDef\" skin because \"RocketSurvivorBody\" doesn't exist")]
        [InlineData("ModelLocator", Failed + " because it doesn't have \"ModelLocator\" component")]
        [InlineData("model transform", Failed)]
        [InlineData("ModelSkinController", Failed + " because it doesn't have \"ModelSkinController\" component")]
        [InlineData("skins", Failed, "Field causing issue: Base Skins")]
        public void EachFailureIsLoggedAndLeavesTheSkins(string missing, params string[] warnings)
        {
            // A separate body, so the static one the other tests read stays whole.
            GameObject failing = Program.CreateRocketSurvivorBody(7);
            ModelLocator locator = failing.GetComponent<ModelLocator>();
            ModelSkinController controller = locator.modelTransform.gameObject.GetComponent<ModelSkinController>();
            switch (missing)
            {
                case "name": failing.name = "OtherBody"; break;
                // locator and controller still point at the first body's parts, so the controller
                // check below sees an untouched array.
                case "ModelLocator": failing = new GameObject("RocketSurvivorBody"); break;
                case "model transform": locator.modelTransform = null; break;
                // The new model has no ModelSkinController.
                case "ModelSkinController": locator.modelTransform = new GameObject("Model").transform; break;
                // With no skins there is no default skin to base the new one on.
                case "skins": controller.skins = Array.Empty<SkinDef>(); break;
            }
            // Taken after the break, so the later check compares against the array the callback
            // found.
            SkinDef[] controllerSkins = controller.skins;
            BodyCatalog.SetBodyPrefabs(new[] { failing });
            SkinDef[] skinsBefore = BodyCatalog.skins[0];
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // The logger writes to Console. The finally block restores the console even if the
            // callback throws.
            Console.SetOut(log);
            try
            {
                // The catalog becomes available once, so the plugin's catalog callback is run again here.
                typeof(BombardierModPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                Console.SetOut(console);
            }

            // Only warning lines are compared, in order and count. Errors and other output are
            // ignored.
            string[] lines = log.ToString().Split(Environment.NewLine);
            Assert.Equal(warnings.Select(w => "[Warning:BombardierMod] " + w), lines.Where(l => l.StartsWith("[Warning:")));
            // The catalog keeps the very array it had before the callback.
            Assert.Same(skinsBefore, BodyCatalog.skins[0]);
            Assert.Same(controllerSkins, controller.skins);
            Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
        }
    }
}
