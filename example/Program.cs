// The host's part: the loader starts the plugin, then the game loads its strings and fills its
// body catalog with the Loader, whose skins are printed.
using Ripley;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

// Builds a Loader body whose model has three renderers and one default skin, puts it in the
// catalog, then prints every skin of that body with its resolved name, icon, unlockable, materials
// and mesh swaps. The plugin is added before strings load and before the catalog is filled, so the
// printed list shows what those two steps leave behind.
new GameObject("BepInEx_Manager").AddComponent<RipleyPlugin>();

UnlockableDef unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
unlockable.cachedName = "Grease Monkey";
ContentManager.unlockableDefs = new[] { unlockable };
Language language = new Language(new Dictionary<string, string> { ["LOADER_DEFAULT_SKIN_NAME"] = "Default" });
language.LoadStrings();

GameObject model = new GameObject("mdlLoader");
foreach (string part in new[] { "LoaderMechMesh", "LoaderJumpsuitMesh", "LoaderBodyMesh" })
{
    // Each renderer sits on its own child of the model, so a children search finds them in
    // creation order: mech, jumpsuit, body.
    new GameObject(part).AddComponent<Renderer>().gameObject.transform.SetParent(model.transform);
}
// The default skin is made with new, so its Awake, which reads the unset rendererInfos, never
// runs.
model.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "skinLoaderDefault", nameToken = "LOADER_DEFAULT_SKIN_NAME" } };
GameObject body = new GameObject("LoaderBody");
body.AddComponent<ModelLocator>().modelTransform = model.transform;
BodyCatalog.SetBodyPrefabs(body);

foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
{
    Console.WriteLine($"{skin.name}: \"{language.GetString(skin.nameToken)}\", icon {skin.icon?.name}, unlockable {skin.unlockableDef?.cachedName}");
    // The default skin never got renderer or mesh arrays, so ?? [] makes it print only its header
    // line.
    foreach (CharacterModel.RendererInfo info in skin.rendererInfos ?? [])
    {
        Console.WriteLine($"  {info.renderer.name}: material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader?.name}");
    }
    foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements ?? [])
    {
        Console.WriteLine($"  {replacement.renderer.name}: mesh {replacement.mesh.name}");
    }
}
