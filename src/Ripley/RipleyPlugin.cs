/*
 * Adds an extra skin to the game's LoaderBody character, built from meshes, materials and an icon
 * in an asset bundle embedded in this assembly. Start loads the bundle, asks BodyCatalog to run
 * skin creation once it is available, detours Language.LoadStrings to supply the skin's display
 * name, and gives the bundle's materials the game's HGStandard shader. The skin is filled field by
 * field, and each assignment is wrapped so a failure names the field that broke. The finished
 * SkinDef is appended to the model's ModelSkinController, and that array is written back into
 * BodyCatalog.skins. A config entry can switch the skin off.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using System.Collections.Generic;
using UObject = UnityEngine.Object;
using UnityEngine.SceneManagement;

namespace Ripley
{
    [BepInPlugin("com.Tarn.Ripley", "Ripley", "1.0.0")]
    public class RipleyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Start; the static helpers reach Config and Logger through it.
        /// </summary>
        internal static RipleyPlugin Instance { get; private set; }

        /// <summary>
        /// Evaluates to null until Start has assigned Instance.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Every material given the replaced shader is added here; nothing removes from it.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Loaded once in Start and never unloaded; every LoadAsset call below reads from it.
        /// </summary>
        private static AssetBundle assetBundle;


        void Start()
        {
            Instance = this;
            // The resource name must match the embedded resource's logical name, and the stream is
            // disposed as soon as LoadFromStream returns.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ripley.markripley"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }
            // You have to load the skins through this hook and content loader otherwise they won't work properly.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // After this detour, every call to Language.LoadStrings goes through
            // LanguageLoadStrings.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));


            // The skin's renderer infos load these same three material paths from the bundle.
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {//Find RoR shaders and set them on materials, since shaders in the bundle are broken
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Body.mat",
                "Assets/Jumpsuit.mat",
                "Assets/MEch.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the addressable shader is loaded, and that one shader
            // is shared by every listed material.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string path in materialPaths)
            {
                // A path missing from the bundle gives null here, and the shader assignment on the
                // next line then throws out of Start.
                Material material = assetBundle.LoadAsset<Material>(path);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original runs first, so the token set afterwards sits on top of the strings it
            // loaded.
            orig.Invoke(self);
            self.SetStringByToken("TARN_SKIN_RIPLEY_DEFO_NAME", "Grease Monkey");
        }
        /// <summary>
        /// Replaces SkinDef.Awake without calling orig, so the original Awake body is skipped while
        /// the hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }
        private static void BodyCatalogInit()
        {//Adding new skins has to be done in this function.
            
            // Awake is a non-public instance method, so these binding flags are needed to find it.
            MethodInfo skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // While this hook is in place, the CreateInstance<SkinDef> call inside
            // AddLoaderBodyRipleyDefoSkin runs Nothing instead of the original Awake. The hook is
            // removed right after.
            HookEndpointManager.Add(skinDefAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AddLoaderBodyRipleyDefoSkin();
            HookEndpointManager.Remove(skinDefAwake, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }
        private static void AddLoaderBodyRipleyDefoSkin()
        {
            // The config entry is bound here, on first catalog availability, and a false value
            // skips the whole skin.
            if (!Instance.Config.Bind<bool>("RipleyDefo", "Enabled", true, null).Value)
            {
                return;
            }
            string bodyName = "LoaderBody";
            string skinName = "Ripley Defo";
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                // Unity's bool conversion also treats destroyed objects as missing.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }
                GameObject gameObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = gameObject ? gameObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }
                // Passing true includes inactive children. The fixed indices 0 to 2 used below
                // depend on the order this returns.
                var renderers = gameObject.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow labels a failure with its field name; the FieldException
                // catch below logs that label.
                TryCatchThrow("Icon", delegate
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\Ripley\\Icons\\Ripley DefoIcon.png");
                });
                skin.name = skinName;
                skin.nameToken = "TARN_SKIN_RIPLEY_DEFO_NAME";
                skin.rootObject = gameObject;
                TryCatchThrow("Base Skins", delegate
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", delegate
                {
                    // Yields null when no unlockable def has that cached name.
                    skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault((def) => def.cachedName == "Grease Monkey");
                });
                TryCatchThrow("Game Object Activations", delegate
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", delegate
                {
                    // Maps renderers[2] to Body, [1] to Jumpsuit and [0] to MEch. With fewer than
                    // three renderers, the indexing throws and is reported as "Renderer Infos".
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Body.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Jumpsuit.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[1]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/MEch.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[0]
                    }
                    };
                });
                TryCatchThrow("Mesh Replacements", delegate
                {
                    // Only renderers 2 and 0 get new meshes; renderer 1 keeps its mesh and changes
                    // only its material.
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Ripley\\Meshes\\PilotFemaleMesh.003.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\Ripley\\Meshes\\LoaderMechMesh.mesh"),
                        renderer = renderers[0]
                    }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", delegate
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });

                TryCatchThrow("Projectile Ghost Replacements", delegate
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });
                // Array.Resize allocates a new array and points the field at it. For example, 3
                // skins become 4, with the new skin at index 3.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // The catalog's entry is replaced with the controller's new array, because the
                // array it held before is not the resized one.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException ex)
            {
                // The message is the field label given to TryCatchThrow, and the inner exception
                // is the original error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception exception)
            {
                // Catches failures outside any labelled field, such as the lookups above or the
                // array update.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(exception);
            }
        }

        /// <summary>
        /// Marks an error raised while setting a particular SkinDef field, so it can be logged
        /// apart from other failures.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// A null action does nothing, and any exception from the action is rethrown wrapped with
        /// the label.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception innerException)
            {
                throw new FieldException(message, innerException);
            }
        }
    }
}
