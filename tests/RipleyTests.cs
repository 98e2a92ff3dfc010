/*
 * Drives the plugin through the same startup order as the example program, with a fresh Loader
 * body each time. The tests check the skin it adds, the settings file it writes, and the warnings
 * it logs when the body is malformed. Console output is captured, so the plugin's log lines become
 * strings the tests can assert on. Before each run the settings file is rewritten or deleted and
 * the catalog's availability is reset, so no run sees what an earlier one left.
 */
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Ripley.Tests
{
    // The catalog, the hooks and the plugin's instance are static: these tests run one after another.
    public class RipleyTests
    {
        private static readonly string configPath = Path.Combine("BepInEx", "config", "com.Tarn.Ripley.cfg");
        private static readonly UnlockableDef unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
        private static readonly Language language = new Language(new Dictionary<string, string> { ["LOADER_NAME"] = "Loader" });

        /// <summary>
        /// Each flag drops one link of the chain body, ModelLocator, model transform,
        /// ModelSkinController, and rendererCount can give fewer than three renderers; the defaults
        /// build a complete body with one default skin.
        /// </summary>
        private static GameObject LoaderBody(string bodyName = "LoaderBody", bool locator = true, bool model = true, bool controller = true, int rendererCount = 3)
        {
            GameObject modelObject = new GameObject("mdlLoader");
            for (int i = 0; i < rendererCount; i++)
            {
                new GameObject("renderer" + i).AddComponent<Renderer>().gameObject.transform.SetParent(modelObject.transform);
            }
            if (controller)
            {
                // The skin is made with new so its Awake, which would read the null rendererInfos
                // and throw, does not run.
                modelObject.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "skinLoaderDefault" } };
            }
            GameObject body = new GameObject(bodyName);
            if (locator)
            {
                // With model false the locator is kept but its modelTransform stays null.
                body.AddComponent<ModelLocator>().modelTransform = model ? modelObject.transform : null;
            }
            return body;
        }

        // As the program joins it: the loader starts the plugin, the game loads its strings and fills its catalog.
        private static string Run(GameObject body, string config = null)
        {
            // File.Delete throws when the folder is missing, so the folder is made first, even on
            // the very first run.
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (config == null)
            {
                // With the file gone, Bind finds no key and writes the default value back.
                File.Delete(configPath);
            }
            else
            {
                File.WriteAllText(configPath, config);
            }
            StringWriter log = new StringWriter();
            // ManualLogSource writes to the console, so this captures the plugin's warnings and
            // errors as the returned string.
            Console.SetOut(log);
            // The previous run's availability is already available and would run new callbacks at
            // once, before this run's body is in the catalog.
            BodyCatalog.availability = new ResourceAvailability();
            unlockable.cachedName = "Grease Monkey";
            // An unnamed unlockable comes first, so the later Assert.Same passes only if the skin
            // got the one named Grease Monkey, not the first in the list.
            ContentManager.unlockableDefs = new[] { ScriptableObject.CreateInstance<UnlockableDef>(), unlockable };
            new GameObject("BepInEx_Manager").AddComponent<RipleyPlugin>();
            // LoadStrings replaces the string table with a new dictionary built from the game
            // strings, so text set before this call does not survive it.
            language.LoadStrings();
            BodyCatalog.SetBodyPrefabs(body);
            return log.ToString();
        }

        [Fact]
        public void AddsTheSkinToTheLoader()
        {
            GameObject body = LoaderBody();
            Run(body);

            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            Assert.Equal(new[] { "skinLoaderDefault", "Ripley Defo" }, skins.Select(skin => skin.name));
            // The catalog keeps the controller's own array, so this passes only if the skin was in
            // that array when SetBodyPrefabs read it.
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
            SkinDef ripley = skins[1];
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            // The renderers come back in creation order, renderer0 first, and the new skin lists
            // them last to first.
            Assert.Equal(new[] { renderers[2], renderers[1], renderers[0] }, ripley.rendererInfos.Select(info => info.renderer));
            Assert.Equal(new[] { "Assets/Body.mat", "Assets/Jumpsuit.mat", "Assets/MEch.mat" }, ripley.rendererInfos.Select(info => info.defaultMaterial.name));
            Assert.All(ripley.rendererInfos, info => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", info.defaultMaterial.shader?.name));
            // Only the third and first renderers get a mesh swap; the middle one keeps its mesh.
            Assert.Equal(new[] { renderers[2], renderers[0] }, ripley.meshReplacements.Select(replacement => replacement.renderer));
            Assert.Same(unlockable, ripley.unlockableDef);
            // The skin's token resolves to the unlockable's name while the game's own string still
            // resolves, so both survived the string load.
            Assert.Equal("Grease Monkey", language.GetString(ripley.nameToken));
            Assert.Equal("Loader", language.GetString("LOADER_NAME"));
            // A SkinDef made through CreateInstance runs Awake on null rendererInfos and throws,
            // which is why the helper builds skins with new.
            Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Fact]
        public void TheSettingIsWrittenAndTurnsTheSkinOff()
        {
            Run(LoaderBody());
            // The first run has no file, so the default is written, lowercased because it is a
            // bool.
            Assert.Contains("Enabled = true", File.ReadAllText(configPath));

            Run(LoaderBody(), "[RipleyDefo]\nEnabled = false\n");
            // With the setting off, only the default skin remains in the single catalog row.
            Assert.Single(BodyCatalog.skins[0]);
        }

        /// <summary>
        /// The cases in order: a wrong body name, no ModelLocator, no ModelSkinController, a
        /// locator with no model, and two renderers instead of three.
        /// </summary>
        [Theory]
        [InlineData("CommandoBody", true, true, true, 3, "\"LoaderBody\" doesn't exist")]
        [InlineData("LoaderBody", false, true, true, 3, "doesn't have \"ModelLocator\" component")]
        [InlineData("LoaderBody", true, true, false, 3, "doesn't have \"ModelSkinController\" component")]
        [InlineData("LoaderBody", true, false, true, 3, "NullReferenceException")]
        [InlineData("LoaderBody", true, true, true, 2, "Field causing issue: Renderer Infos")]
        public void FailuresAreReportedAndAddNoSkin(string bodyName, bool locator, bool model, bool controller, int rendererCount, string warning)
        {
            string log = Run(LoaderBody(bodyName, locator, model, controller, rendererCount));
            Assert.Contains("Failed to add \"Ripley Defo\" skin", log);
            Assert.Contains(warning, log);
            // Every catalog row is searched, since in the wrong-name case the body sits in the
            // catalog under another name.
            Assert.DoesNotContain(BodyCatalog.skins.SelectMany(skins => skins), skin => skin.name == "Ripley Defo");
        }
    }
}
