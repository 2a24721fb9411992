/*
 * Adds two extra skins to the body registered as "TreebotBody", built from meshes, materials and
 * icons in an asset bundle embedded in the plugin assembly. Start loads that bundle, points three
 * of its materials at the game's HGStandard shader, hooks Language.LoadStrings so the skins' name
 * tokens resolve, and defers skin creation until BodyCatalog is available. Both skin builders
 * follow the same path: find the body prefab, its model and ModelSkinController, fill a new
 * SkinDef field by field, then append it to the controller's skin array and mirror that array into
 * BodyCatalog.skins. Failures are logged rather than thrown, and a failure in one skin does not
 * stop the other.
 */
using BepInEx;
using System;
using RoR2;
using BepInEx.Logging;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace PEPLEPESOREX
{
    [BepInPlugin("com.PelroZo.PEPLEPESOREX", "PEPLE PESO REX", "1.0.0")]
    public class PEPLEPESOREXPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Loaded once in Start from the embedded resource; every material, mesh and sprite below
        /// is read from it, so Start must run before ReplaceShaders and before the catalog callback
        /// builds the skins.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Keeps references to each bundle material whose shader LoadMaterialsWithReplacedShader
        /// swapped.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Set in Start; static so the static hook and catalog callbacks can reach the plugin's
        /// logger.
        /// </summary>
        internal static PEPLEPESOREXPlugin Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns null until Start has assigned Instance, so logging through it is only usable
        /// after Start.
        /// </summary>
        internal static ManualLogSource InstanceLogger
        {
            get
            {
                return Instance?.Logger;
            }
        }

        /// <summary>
        /// Unity calls Start once on this component; the steps run in this order because later ones
        /// read fields set by earlier ones.
        /// </summary>
        private void Start()
        {
            // Assigned first so InstanceLogger works in any callback registered below.
            Instance = this;

            // The stream is disposed by the using block right after LoadFromStream returns, so the
            // bundle must be fully loaded by that call.
            using (Stream assetBundleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PEPLEPESOREX.pelrozopeplepesorex"))
                assetBundle = AssetBundle.LoadFromStream(assetBundleStream);

            // BodyCatalogInit needs BodyCatalog.FindBodyPrefab and BodyCatalog.skins, so it is
            // queued until the catalog reports availability rather than called here.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Detours Language.LoadStrings with LanguageLoadStrings; the handler receives the
            // original method as orig and the Language instance as self.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            ReplaceShaders();
        }
        /// <summary>
        /// Retargets the listed bundle materials to the game's HGStandard shader, fetched through
        /// Addressables.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/TexMat/PeplePESO.mat", "Assets/TexMat/TestMat.mat", "Assets/TexMat/PeplePESOLITE.mat");
        }

        /// <summary>
        /// For each path in materialPaths, loads that material from assetBundle, sets its shader to
        /// the one at shaderPath and records it; with no paths only the shader load happens.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // ready before any material is touched.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string materialPath in materialPaths)
            {
                Material materialWithRoRShader = assetBundle.LoadAsset<Material>(materialPath);
                // This mutates the material loaded from the bundle, not a copy made here.
                materialWithRoRShader.shader = shader;
                materialsWithRoRShader.Add(materialWithRoRShader);
            }
        }

        /// <summary>
        /// Runs the game's own string loading first, then adds the two skin name tokens, so these
        /// entries are set after orig has filled the language.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            self.SetStringByToken("PELROZO_SKIN_PEPLEPESOSKINDEF_NAME", "Peple Peso");
            self.SetStringByToken("PELROZO_SKIN_PEPLEPESOLITESKINDEF_NAME", "PP Lite™");
        }
        /// <summary>
        /// Replacement for SkinDef.Awake while it is hooked: it never calls orig, so Awake's body
        /// does not run.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }
        /// <summary>
        /// Builds both skins with SkinDef.Awake suppressed; each CreateInstance&lt;SkinDef&gt;
        /// inside the two builders would otherwise run Awake before any field was filled.
        /// </summary>
        private static void BodyCatalogInit()
        {
            MethodInfo skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            // The same delegate shape is used for Add and Remove so the detour can be matched and
            // detached again.
            HookEndpointManager.Add(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddTreebotBodyPeplePesoSkinDefSkin();
            AddTreebotBodyPeplePesoLITESkinDefSkin();
            // Removes the detour so every SkinDef created after these two runs its normal Awake.
            HookEndpointManager.Remove(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }
        /// <summary>
        /// Builds the "PeplePesoSkinDef" skin and appends it to the body's skin list; each step
        /// that can fail either returns after a warning or is caught below, so nothing escapes to
        /// the catalog callback.
        /// </summary>
        private static void AddTreebotBodyPeplePesoSkinDefSkin()
        {
            const string survivorName = "TreebotBody";
            const string skinName = "PeplePesoSkinDef";

            try
            {
                // Unity's overloaded bool conversion makes !bodyPrefab true for both null and
                // destroyed objects, and the same holds for the component checks below.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(survivorName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{survivorName}\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                // modelTransform is dereferenced without a check; if it is null the resulting
                // exception lands in the general catch.
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive children; the indices used in the renderer infos
                // and mesh replacement depend on the order Unity returns here.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                // Created while SkinDef.Awake is detoured by BodyCatalogInit.
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow label names the field being set, so an exception inside is
                // reported with that label through FieldException.
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\PEPLEPESOREX\Icons\PeplePesoSkinDefIcon.png");
                });
                // name, nameToken and rootObject are plain assignments outside TryCatchThrow; an
                // exception here would reach the general catch instead.
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_PEPLEPESOSKINDEF_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    // Five renderer infos use renderer indices 0, 1, 2, 3 and 6; if the model has
                    // fewer than seven renderers the IndexOutOfRangeException becomes a
                    // FieldException labelled "Renderer Infos" and no skin is appended.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            // Only renderer 0 casts shadows; the other four use TestMat with
                            // shadows off.
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/PeplePESO.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[1],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[2],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[3],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[6],
                        },
                    };
                });
                // Swaps only renderer 0's mesh, the same renderer given the body material above.
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\PEPLEPESOREX\Meshes\Body.mesh"),
                            renderer = renderers[0],
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                // Grows the array by one and writes the skin into the new last slot; for example
                // two existing skins become three, with the new one at index 2. A null skins array
                // fails on .Length and goes to the general catch.
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // BodyCatalog keeps its own skin array per body index; assigning the controller's
                // resized array keeps both lists the same, including the added skin.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException ex)
            {
                // FieldException carries the failing field label as its Message and the real error
                // as InnerException, so both are logged separately.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                // Any other exception, for example from a missing modelTransform or from the array
                // append, is logged whole here.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Marker type thrown only by TryCatchThrow, so the first catch can tell a labelled field
        /// failure from any other error; it must be caught before Exception, which C# requires for
        /// the more specific type.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
        /// <summary>
        /// Same steps as AddTreebotBodyPeplePesoSkinDefSkin but with the LITE icon, name token,
        /// material and mesh; it runs second, so when both succeed this skin sits after the other
        /// in the array.
        /// </summary>
        private static void AddTreebotBodyPeplePesoLITESkinDefSkin()
        {
            const string survivorName = "TreebotBody";
            const string skinName = "PeplePesoLITESkinDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(survivorName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{survivorName}\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }
                GameObject modelObject = modelLocator.modelTransform.gameObject;
                ModelSkinController modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Relies on the same renderer order and count as the first skin, including index
                // 6.
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\PEPLEPESOREX\Icons\PeplePesoLITESkinDefIcon.png");
                });
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_PEPLEPESOLITESKINDEF_NAME";
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () =>
                {
                    skin.baseSkins = Array.Empty<SkinDef>();
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    // Only renderer 0 differs from the first skin, taking the LITE material; the
                    // other four keep TestMat.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/PeplePESOLITE.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[0],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[1],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[2],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[3],
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/TestMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.Off,
                            ignoreOverlays = false,
                            renderer = renderers[6],
                        },
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            // Replaces renderer 0's mesh with the LITE mesh instead of the first
                            // skin's body mesh.
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\PEPLEPESOREX\Meshes\BodyLITE.mesh"),
                            renderer = renderers[0],
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // Reassigns the catalog entry again, now holding the array grown a second time.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;
            }
            catch (FieldException ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{survivorName}\"");
                InstanceLogger.LogError(ex);
            }
        }
        /// <summary>
        /// Runs action and wraps any exception it throws in a FieldException whose message is the
        /// given label; callers rely on that to know which SkinDef field failed.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action is treated as nothing to do, not as an error.
                if (action == null) return;
                action();
            }
            catch (Exception ex)
            {
                // The original exception is kept as InnerException so the caller can log its full
                // details.
                throw new FieldException(message, ex);
            }
        }
    }
}
