/*
 * Tests the plug-in end to end through the example's host. Each test builds body prefabs, launches
 * through Launch, and checks one of four things: the skins in the model's ModelSkinController and
 * BodyCatalog, the shader on the bundle materials, the language strings, or the captured console
 * log. Launch captures console output, so each test sees only its own launch's warnings and
 * errors. AssertNeitherSkinAdded holds the shared checks for bodies that can't be skinned.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

// The game's state (the catalog, the hooks, the plug-in's instance) is static, so every test sits
// in this one class, whose tests xunit runs one after another.
public class PluginTests
{
    /// <summary>
    /// The log source name expected in each captured line, in ManualLogSource's format
    /// "[Level:Source] message".
    /// </summary>
    private const string Source = "PEPLE PESO REX";

    // A new game launch through the example's host part; returns what the plug-in logged.
    private static string Launch(out Language language, params GameObject[] bodyPrefabs)
    {
        // A ResourceAvailability left available by an earlier test runs any callback given during
        // Start at once, against the old catalog, before SetBodyPrefabs sets this test's bodies.
        BodyCatalog.availability = new ResourceAvailability();
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            language = Host.Launch(bodyPrefabs);
        }
        finally
        {
            // Restored in finally, so a throwing launch doesn't leave later tests writing into
            // this test's buffer.
            Console.SetOut(console);
        }
        return log.ToString();
    }

    private static SkinDef[] ControllerSkins(GameObject body) =>
        body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;

    [Fact]
    public void StartMovesTheBundleMaterialsOntoHGStandard()
    {
        GameObject body = Host.BuildTreebotBody();
        Launch(out _, body);
        // Addressables makes one asset per key, so this is the very shader instance Assert.Same
        // compares against.
        Shader hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        // Skip(1) drops the default skin. A bundle path always gives the same object, so the two
        // skins' ten renderer infos hold three materials: PeplePESO.mat, PeplePESOLITE.mat and the
        // shared TestMat.mat.
        Material[] materials = ControllerSkins(body).Skip(1).SelectMany(skin => skin.rendererInfos).Select(info => info.defaultMaterial).Distinct().ToArray();
        Assert.Equal(3, materials.Length);
        Assert.All(materials, material => Assert.Same(hgStandard, material.shader));
    }

    [Fact]
    public void SkinNamesAreSetOnEveryLanguageLoad()
    {
        Launch(out Language language, Host.BuildTreebotBody());
        // LoadStrings by itself clears every string, so finding the names after this second load
        // shows they are set again on each load.
        language.LoadStrings();
        Assert.Equal("Peple Peso", language.GetString("PELROZO_SKIN_PEPLEPESOSKINDEF_NAME"));
        Assert.Equal("PP Lite™", language.GetString("PELROZO_SKIN_PEPLEPESOLITESKINDEF_NAME"));
    }

    [Fact]
    public void BothSkinsAreAddedToTreebotBody()
    {
        GameObject body = Host.BuildTreebotBody();
        string log = Launch(out _, body);
        SkinDef[] skins = ControllerSkins(body);
        // Same, not Equal: the catalog reads the controller's array after Start, so the skins must
        // already be in that array by then.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
        Assert.Equal(new[] { "skinTreebotDefault", "PeplePesoSkinDef", "PeplePesoLITESkinDef" }, skins.Select(skin => skin.name));
        // Depth first, and the model itself has no Renderer, so renderers[i] is the child
        // "renderer" + i.
        Renderer[] renderers = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponentsInChildren<Renderer>(true);
        foreach ((SkinDef skin, string variant) in new[] { (skins[1], ""), (skins[2], "LITE") })
        {
            Assert.Equal($@"Assets\SkinMods\PEPLEPESOREX\Icons\PeplePeso{variant}SkinDefIcon.png", skin.icon.name);
            Assert.Equal(new[] { renderers[0], renderers[1], renderers[2], renderers[3], renderers[6] }, skin.rendererInfos.Select(info => info.renderer));
            Assert.Equal(($"Assets/TexMat/PeplePESO{variant}.mat", ShadowCastingMode.On), (skin.rendererInfos[0].defaultMaterial.name, skin.rendererInfos[0].defaultShadowCastingMode));
            Assert.All(skin.rendererInfos.Skip(1), info => Assert.Equal(("Assets/TexMat/TestMat.mat", ShadowCastingMode.Off), (info.defaultMaterial.name, info.defaultShadowCastingMode)));
            SkinDef.MeshReplacement replacement = Assert.Single(skin.meshReplacements);
            Assert.Equal(($@"Assets\SkinMods\PEPLEPESOREX\Meshes\Body{variant}.mesh", renderers[0]), (replacement.mesh.name, replacement.renderer));
        }
        // Nothing logged under the source means no warning or error on this path.
        Assert.DoesNotContain(Source, log);
        // SkinDef.Awake was held off only while the skins were built: a new def runs it again,
        // and it throws on the def's unset fields.
        Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
    }

    private static string AssertNeitherSkinAdded(GameObject body, string reason)
    {
        string log = Launch(out _, body);
        foreach (string skinName in new[] { "PeplePesoSkinDef", "PeplePesoLITESkinDef" })
            Assert.Contains($"[Warning:{Source}] Failed to add \"{skinName}\" skin {reason}", log);
        Assert.All(BodyCatalog.skins, skins => Assert.DoesNotContain(skins, skin => skin.name.StartsWith("PeplePeso")));
        return log;
    }

    [Fact]
    public void MissingTreebotBodyIsLogged() =>
        AssertNeitherSkinAdded(new GameObject("CommandoBody"), "because \"TreebotBody\" doesn't exist");

    [Fact]
    public void BodyWithoutModelLocatorIsLogged() =>
        AssertNeitherSkinAdded(new GameObject("TreebotBody"), "to \"TreebotBody\" because it doesn't have \"ModelLocator\" component");

    [Fact]
    public void ModelWithoutModelSkinControllerIsLogged()
    {
        GameObject body = new GameObject("TreebotBody");
        body.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlTreebot").transform;
        AssertNeitherSkinAdded(body, "to \"TreebotBody\" because it doesn't have \"ModelSkinController\" component");
    }

    [Fact]
    public void TooFewRenderersIsLoggedAsTheRendererInfosField()
    {
        GameObject body = Host.BuildTreebotBody(rendererCount: 6);
        string log = AssertNeitherSkinAdded(body, "to \"TreebotBody\"");
        // With six renderers, index 6 is out of range. The field warning appears once per skin, so
        // splitting gives three pieces, a count of 2.
        Assert.Equal(2, log.Split($"[Warning:{Source}] Field causing issue: Renderer Infos").Length - 1);
        Assert.Contains($"[Error:{Source}] System.IndexOutOfRangeException", log);
        // The controller keeps only its default skin.
        Assert.Single(ControllerSkins(body));
    }
}
