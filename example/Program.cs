// Does the host's part on the stand-ins: BepInEx loads the plug-in, then the game fills its body
// catalog and loads a language. Prints TreebotBody's skins as the catalog lists them.
using System;
using System.Reflection;
using PEPLEPESOREX;
using RoR2;
using UnityEngine;

Language language = Host.Launch(Host.BuildTreebotBody());
SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("TreebotBody"))];
for (int i = 0; i < skins.Length; i++)
{
    SkinDef skin = skins[i];
    Console.WriteLine($"{i}: \"{language.GetString(skin.nameToken)}\" ({skin.name}), icon {skin.icon?.name ?? "none"}");
    foreach (CharacterModel.RendererInfo info in skin.rendererInfos)
        Console.WriteLine($"    {info.renderer.gameObject.name}: {info.defaultMaterial.name} on {info.defaultMaterial.shader.name}, shadows {info.defaultShadowCastingMode}");
    foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements)
        Console.WriteLine($"    {replacement.renderer.gameObject.name}: mesh {replacement.mesh.name}");
}

public static class Host
{
    // The game's TreebotBody: a model with one default skin and its renderers on child objects.
    public static GameObject BuildTreebotBody(int rendererCount = 7)
    {
        GameObject model = new GameObject("mdlTreebot");
        // The default skin is a loaded asset, not made by CreateInstance, so its Awake isn't run here.
        model.AddComponent<ModelSkinController>().skins = new[]
        {
            new SkinDef { name = "skinTreebotDefault", nameToken = "TREEBOT_DEFAULT_SKIN_NAME", rendererInfos = Array.Empty<CharacterModel.RendererInfo>(), meshReplacements = Array.Empty<SkinDef.MeshReplacement>() },
        };
        for (int i = 0; i < rendererCount; i++)
        {
            GameObject part = new GameObject("renderer" + i);
            part.AddComponent<Renderer>();
            part.transform.SetParent(model.transform);
        }
        GameObject body = new GameObject("TreebotBody");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    public static Language Launch(params GameObject[] bodyPrefabs)
    {
        // BepInEx adds the plug-in to a GameObject, and the engine calls its Start.
        PEPLEPESOREXPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<PEPLEPESOREXPlugin>();
        typeof(PEPLEPESOREXPlugin).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, BindingFlags.DoNotWrapExceptions, null, null, null);
        BodyCatalog.SetBodyPrefabs(bodyPrefabs);
        Language language = new Language();
        language.LoadStrings();
        return language;
    }
}
