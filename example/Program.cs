/*
 * Builds a body the way the mod that brings it does, starts the plugin as BepInEx would, then has
 * the game load its strings and fill the body catalog, in that order. It then prints each skin of
 * that body. Every skin gets its name and display name. A skin that has base skins also gets its
 * icon, first base skin and root object, then each renderer's material and shader and each mesh
 * replacement.
 */
using System;
using System.Reflection;
using BombardierMod;
using RoR2;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: BepInEx starts the plugin, then the game loads its strings and fills the body catalog.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            BombardierModPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<BombardierModPlugin>();
            // Start is a private Unity message, so it is called through reflection. The plugin
            // gets started before the strings and the catalog exist, as it would in the game.
            typeof(BombardierModPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
            Language language = new Language();
            // After this the table holds only what is set from here on. A token missing from the
            // table prints as the token itself.
            language.LoadStrings();
            // Seven renderers, Renderer0 to Renderer6, under the model.
            GameObject body = CreateRocketSurvivorBody(7);
            // This copies each body's controller skins into BodyCatalog.skins, then runs the
            // callbacks waiting on the catalog.
            BodyCatalog.SetBodyPrefabs(new[] { body });

            // FindBodyIndex gives the body's position in the array, 0 here.
            foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
            {
                Console.WriteLine($"Skin {skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
                // The default skin that CreateRocketSurvivorBody builds has no base skins, so it
                // gets only its name line.
                if (skin.baseSkins == null)
                {
                    continue;
                }
                // A missing icon prints empty. baseSkins[0] requires a non-empty array.
                Console.WriteLine($"  icon {skin.icon?.name}, base skin {skin.baseSkins[0].name}, root object {skin.rootObject.name}");
                foreach (CharacterModel.RendererInfo info in skin.rendererInfos)
                {
                    Console.WriteLine($"  {info.renderer.gameObject.name}: material {info.defaultMaterial?.name}, shader {info.defaultMaterial?.shader?.name}");
                }
                foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements)
                {
                    // A replacement that hides the renderer has a null mesh and prints "none".
                    Console.WriteLine($"  {replacement.renderer.gameObject.name}: mesh {replacement.mesh?.name ?? "none"}");
                }
            }
        }

        /// <summary>
        /// RocketSurvivorBody as the mod that brings it loads it.
        /// </summary>
        public static GameObject CreateRocketSurvivorBody(int rendererCount)
        {
            GameObject body = new GameObject("RocketSurvivorBody");
            GameObject model = new GameObject("mdlRocketSurvivor");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            // The default skin is made with new rather than CreateInstance, so SkinDef's Awake
            // never sees its empty rootObject.
            model.AddComponent<ModelSkinController>().skins = new[]
            {
                new SkinDef { name = "skinRocketSurvivorDefault", nameToken = "ROCKETSURVIVOR_DEFAULT_SKIN_NAME" }
            };
            // Children are parented in order, so GetComponentsInChildren returns the renderers by
            // index.
            for (int i = 0; i < rendererCount; i++)
            {
                GameObject child = new GameObject("Renderer" + i);
                child.transform.SetParent(model.transform);
                child.AddComponent<Renderer>();
            }
            return body;
        }
    }
}
