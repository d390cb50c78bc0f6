/*
 * Harmony patches that add per-car materials, decal fonts, extra colour keys and default liveries
 * to the game's cars. Values live in each car's key/value object under "letteringfont",
 * "numberingfont", "<id>.font", "<id>.lettering", "legoscolors.<id>" and "randomdefault". The
 * customize-window patches write these keys, the copy patch spreads them to coupled cars, and the
 * authorization patch opens them to crew writes. The canvas-group prefix fills the shared
 * Main.fonts table and makes one decal group per font, which the render prefix then chooses by
 * rewriting template names. Observers, a random livery on first setup and a culling manager per
 * map load complete the wiring.
 */
using Effects.Decals;
using Game;
using Game.State;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.ComponentBuilders;
using RollingStock;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UI.Builder;
using UI.CarCustomizeWindow;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrateTia
{
    [HarmonyPatch]
    internal class DetailModelConditionPatch
    {
        /// <summary>
        /// Harmony resolves the patch target by reflection: the first non-public nested type of
        /// DetailModelController whose name contains "Configure", and that type's non-public
        /// instance MoveNext. If either lookup fails, the exception stops this patch from being
        /// applied.
        /// </summary>
        public static System.Reflection.MethodBase TargetMethod()
        {
            return typeof(DetailModelController).GetNestedTypes(System.Reflection.BindingFlags.NonPublic).FirstOrDefault((t) =>
            {
                return t.Name.Contains("Configure");
            })?.GetMethod("MoveNext", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ?? throw new Exception("No Method Found");

        }

        /// <summary>
        /// Runs after every MoveNext step but acts only when the state field exists and equals -2.
        /// It then gives each car-shader material of the detail model its own copy, sets wear from
        /// condition, and sets base colour from the car's colorizer entries.
        /// </summary>
        public static void Postfix(object __instance)
        {
            var stateField = __instance.GetType().GetField("<>1__state");
            if (!(stateField != null && (int)stateField.GetValue(__instance) == -2))
            {
                return;
            }
            var componentField = __instance.GetType().GetField("<>4__this");
            // The exact type is compared, so a subclass of DetailModelController held in the field
            // is skipped.
            if (componentField != null && componentField.GetValue(__instance).GetType() == typeof(DetailModelController))
            {
                var controller = (DetailModelController)componentField.GetValue(__instance);
                // The owning car is searched in parent objects, inactive ones included, trying
                // Car, then DieselLocomotive, then SteamLocomotive.
                var car = controller.GetComponentInParent<Car>(true);
                if (car == null)
                {
                    car = controller.GetComponentInParent<DieselLocomotive>(true);
                }
                if (car == null)
                {
                    car = controller.GetComponentInParent<SteamLocomotive>(true);
                }
                if (car != null)
                {
                    // Colorizer entries come from the car definition and are matched against
                    // material names below.
                    var colorizers = car.Definition.Components.OfType<MaterialColorizerComponent>().ToArray();
                    foreach (var renderer in controller.GetComponentsInChildren<Renderer>(true))
                    {
                        // Each car-shader material is cloned so that setting wear and colour
                        // affects only this car and not every car sharing the material. The car id
                        // is appended to the name, so the name tells the copies apart; a copy made
                        // for this car by an earlier pass is kept rather than copied again.
                        renderer.sharedMaterials = renderer.sharedMaterials.Select((mat) =>
                        {
                            if (mat.shader.name == "Railroader/Standard Car Shader (Builtin)" && !mat.name.EndsWith(" (" + car.id + ")"))
                            {
                                var newMat = UnityEngine.Object.Instantiate(mat);
                                newMat.name = mat.name + " (" + car.id + ")";
                                return newMat;
                            }
                            return mat;
                        }).ToArray();
                        // Tracks the position in sharedMaterials so the matching material can be
                        // addressed by index inside the loop.
                        int materialIndex = 0;
                        foreach (var material in renderer.sharedMaterials)
                        {
                            if (material.shader.name == "Railroader/Standard Car Shader (Builtin)")
                            {
                                // InverseLerp from 1 to 0.25 maps condition to wear, clamped to
                                // 0..1: condition 1 gives 0, 0.625 gives 0.5, and 0.25 or lower
                                // gives 1.
                                material.SetFloat("_Wear", Mathf.InverseLerp(1f, 0.25f, car.Condition));
                                // Base colour is reset to white first, so a material that no
                                // colorizer matches ends up white; when several colorizers match,
                                // the last one sets the colour.
                                material.SetColor("_BaseColor", UnityEngine.Color.white);
                                foreach (var item in colorizers)
                                {
                                    // Matched on the name without the car id, as given in the definition.
                                    if (item.DoesNameMatch(material.name.Replace(" (" + car.id + ")", "")))
                                    {
                                        renderer.sharedMaterials[materialIndex].SetColor("_BaseColor", Main.GetColorForKeyValue(car.KeyValueObject, item.ColorID));
                                    }
                                }
                            }
                            materialIndex++;
                        }
                    }
                    return;
                }
                // Reached only when no car was found: wear is set to 0 on the first shared
                // material of each active child renderer.
                foreach (Renderer renderer in controller.GetComponentsInChildren<Renderer>())
                {
                    renderer.sharedMaterial.SetFloat("_Wear", 0f);
                }
            }
        }

        private static System.Reflection.MethodBase uniqueMaterialsFunction = typeof(Car).GetMethod("MakeMaterialsUnique", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }

    [HarmonyPatch(typeof(CarCustomizeWindow), "HasColorComponents")]
    internal class CarCustomizeWindowHasColorComponentsPatch
    {
        /// <summary>
        /// Only widens the game's answer: a true result stays true, and a false one becomes true
        /// when the definition has any painter, colourable image or material colorizer component.
        /// </summary>
        private static void Postfix(ref bool __result, Car car)
        {
            if (!__result)
            {
                __result = (car.Definition.Components.OfType<ColorPainterComponent>().Any() || car.Definition.Components.OfType<ColorableImageComponent>().Any() || car.Definition.Components.OfType<MaterialColorizerComponent>().Any());
            }
        }
    }

    [HarmonyPatch(typeof(CarCustomizeWindow), "BuildColorTab")]
    internal class CarCustomizeWindowBuildPatchColors
    {
        /// <summary>
        /// Appends a section to the colour tab with one colour dropdown per extra colour id;
        /// "____car" is Harmony's injection of the window's private "_car" field.
        /// </summary>
        private static void Postfix(ref bool __result, UIPanelBuilder builder, Car ____car)
        {
            builder.AddSection("Tinker's Logos and Deco Colors", delegate (UIPanelBuilder builder)
            {
                List<ColorPainterComponent> painters = ____car.Definition.Components.OfType<ColorPainterComponent>().ToList();
                List<ColorableImageComponent> images = ____car.Definition.Components.OfType<ColorableImageComponent>().ToList();
                // Ids are collected without duplicates, in the order painters, images, colorizers,
                // so a colour shared by several components gets one dropdown.
                List<string> colorIDs = new List<string>();
                foreach (ColorPainterComponent colorPainterComponent in painters)
                {
                    if (!colorIDs.Contains(colorPainterComponent.ColorID))
                    {
                        colorIDs.Add(colorPainterComponent.ColorID);
                    }
                }
                foreach (ColorableImageComponent colorableImageComponent in images)
                {
                    if (!colorIDs.Contains(colorableImageComponent.ColorID))
                    {
                        colorIDs.Add(colorableImageComponent.ColorID);
                    }
                }
                foreach (MaterialColorizerComponent materialColorizerComponent in ____car.Definition.Components.OfType<MaterialColorizerComponent>())
                {
                    if (!colorIDs.Contains(materialColorizerComponent.ColorID))
                    {
                        colorIDs.Add(materialColorizerComponent.ColorID);
                    }
                }
                // "base" and "lettering" get no dropdown in this section.
                colorIDs.Remove("base");
                colorIDs.Remove("lettering");
                foreach (string id in colorIDs)
                {
                    // The current colour is read from "legoscolors.<id>"; each change updates this
                    // ColorValue and sends a property change for the same key through
                    // StateManager.ApplyLocal.
                    ColorValue value = new ColorValue((string)____car.KeyValueObject["legoscolors." + id]);
                    builder.AddField(id, builder.AddColorDropdown(value.Hex, delegate (string newValue)
                    {
                        value.SetColor(newValue);
                        StateManager.ApplyLocal(new Game.Messages.PropertyChange(____car.id, "legoscolors." + id, value.ToValue()));
                    }));
                }
            }, 0f);
        }
    }

    [HarmonyPatch(typeof(CarCustomizeWindow), "BuildBasicsTab")]
    internal class CarCustomizeWindowBuildPatchBasics
    {
        /// <summary>
        /// Adds font dropdowns for lettering and numbering, then sections for custom text, set text
        /// and default liveries when the definition has those components.
        /// </summary>
        private static void Postfix(UIPanelBuilder builder, Car ____car)
        {
            // Font names are snapshotted once, so a dropdown index maps back to a name through
            // this list; a stored font missing from the list gives index -1.
            List<string> fontIDs = Main.fonts.Keys.ToList();
            builder.AddSection("Tinker's Logos and Deco General", delegate (UIPanelBuilder builder)
            {
                int fontIndex = fontIDs.IndexOf("Default");
                if (____car.KeyValueObject.Keys.Contains("letteringfont"))
                {
                    fontIndex = fontIDs.IndexOf(____car.KeyValueObject["letteringfont"].StringValue);
                }
                else
                {
                    fontIndex = fontIDs.IndexOf("Default");
                }
                builder.AddField("Lettering Font", builder.AddDropdown(fontIDs, fontIndex, delegate (int index)
                {
                    // Lettering font drives the "Tender" decal group, so that group is refreshed
                    // after the key is written.
                    Main.SetKey(____car, "letteringfont", fontIDs[index]);
                    Main.SetFont(____car, "Tender");
                }));
                int numberingFontIndex = fontIDs.IndexOf("Default");
                if (____car.KeyValueObject.Keys.Contains("numberingfont"))
                {
                    numberingFontIndex = fontIDs.IndexOf(____car.KeyValueObject["numberingfont"].StringValue);
                }
                else
                {
                    numberingFontIndex = fontIDs.IndexOf("Default");
                }
                builder.AddField("Numbering Font", builder.AddDropdown(fontIDs, numberingFontIndex, delegate (int index)
                {
                    // Numbering font pairs with the "Number" decal group, matching how the render
                    // prefix maps template prefixes to keys.
                    Main.SetKey(____car, "numberingfont", fontIDs[index]);
                    Main.SetFont(____car, "Number");
                }));
            }, 0f);

            if (____car.Definition.Components.OfType<CustomTextDecalComponent>().Any())
            {
                builder.AddSection("Tinker's Custom Text Boxes", delegate (UIPanelBuilder builder)
                {
                    if (____car.Definition.Components.OfType<CustomTextDecalComponent>().Any())
                    {
                        // Ids are made distinct, so decals that share an id share one text field
                        // and one font key.
                        foreach (string id in ____car.Definition.Components.OfType<CustomTextDecalComponent>().Select(x => x.ID).Distinct().ToList())
                        {
                            builder.AddLabel(id);
                            builder.HStack(delegate (UIPanelBuilder builder)
                            {
                                builder.AddInputField(____car.KeyValueObject[id + ".lettering"].StringValue, delegate (string newValue)
                                {
                                    // An empty input is stored as Value.Null() rather than a
                                    // string value; any other text is stored under
                                    // "<id>.lettering".
                                    Main.SetKey(____car, id + ".lettering", (string)(string.IsNullOrEmpty(newValue) ? Value.Null() : Value.String(newValue)));
                                }, null, null).FlexibleWidth();
                                // Same font lookup as above: the stored "<id>.font" when present,
                                // otherwise "Default".
                                int fontIndex = fontIDs.IndexOf("Default");
                                if (____car.KeyValueObject.Keys.Contains(id + ".font"))
                                {
                                    fontIndex = fontIDs.IndexOf(____car.KeyValueObject[id + ".font"].StringValue);
                                }
                                else
                                {
                                    fontIndex = fontIDs.IndexOf("Default");
                                }
                                builder.AddDropdown(fontIDs, fontIndex, delegate (int index)
                                {
                                    Main.SetKey(____car, id + ".font", fontIDs[index]);
                                }).Width(200f);
                            }, 4f);
                        }
                    }
                }, 0f);
            }
            if (____car.Definition.Components.OfType<SetTextDecalComponent>().Any())
            {
                builder.AddSection("Tinker's Set Text Boxes", delegate (UIPanelBuilder builder)
                {
                    // Set-text decals get only a font choice per distinct id; their text is not
                    // editable here.
                    foreach (string id in ____car.Definition.Components.OfType<SetTextDecalComponent>().Select(x => x.ID).Distinct().ToList())
                    {
                        int fontIndex = fontIDs.IndexOf("Default");
                        if (____car.KeyValueObject.Keys.Contains(id + ".font"))
                        {
                            fontIndex = fontIDs.IndexOf(____car.KeyValueObject[id + ".font"].StringValue);
                        }
                        else
                        {
                            fontIndex = fontIDs.IndexOf("Default");
                        }
                        builder.AddField(id, builder.AddDropdown(fontIDs, fontIndex, delegate (int index)
                        {
                            Main.SetKey(____car, id + ".font", fontIDs[index]);
                        }));
                    }
                }, 0f);
            }
            if (____car.Definition.Components.OfType<DefaultLivelryComponent>().Any())
            {
                builder.AddSection("Tinker's Default Livery", (t) =>
                {
                    // The selection starts empty, so pressing Apply before choosing from the
                    // dropdown does nothing.
                    string selectedName = "";
                    List<string> names = ____car.Definition.Components.OfType<DefaultLivelryComponent>().Select(x => x.Name).ToList();
                    // "None" is placed at index 0 and is the dropdown's initial entry.
                    names.Insert(0, "None");
                    t.HStack(delegate (UIPanelBuilder x)
                    {
                        x.AddDropdown(names, 0, delegate (int index)
                        {
                            selectedName = names[index];
                        }).FlexibleWidth();
                        x.AddButton("Apply", delegate ()
                        {
                            if (!string.IsNullOrEmpty(selectedName))
                            {
                                // The first livery whose name equals the selection is passed to
                                // Main.SetLivery; FirstOrDefault yields null when no livery has
                                // that name.
                                Main.SetLivery(____car, ____car.Definition.Components.OfType<DefaultLivelryComponent>().Where(x => x.Name == selectedName).FirstOrDefault());
                            }
                        });
                    }, 4f);
                }, 0f);
            }
        }
    }

    [HarmonyPatch(typeof(CarCustomizeWindow), "CopyToCoupled")]
    internal class CarCustomizeWindowCopyToCoupled
    {
        /// <summary>
        /// After the game copies its own settings, collects the keys this code uses that the source
        /// car has and writes their string values to each player-owned coupled car.
        /// </summary>
        private static void Postfix(Car ____car)
        {
            ColorPainter[] painters = ____car.GetComponentsInChildren<ColorPainter>();
            List<string> keys = new List<string>();
            if (____car.KeyValueObject.Keys.Contains("letteringfont"))
            {
                keys.Add("letteringfont");
            }
            if (____car.KeyValueObject.Keys.Contains("numberingfont"))
            {
                keys.Add("numberingfont");
            }
            foreach (CustomTextDecalComponent customText in ____car.Definition.Components.OfType<CustomTextDecalComponent>())
            {
                // Custom text keys are copied only for components flagged CopyToCoupled and only
                // when the source car already holds them.
                if (customText.CopyToCoupled && ____car.KeyValueObject.Keys.Contains(customText.ID + ".font"))
                {
                    keys.Add(customText.ID + ".font");
                }
                if (customText.CopyToCoupled && ____car.KeyValueObject.Keys.Contains(customText.ID + ".lettering"))
                {
                    keys.Add(customText.ID + ".lettering");
                }
            }
            // Painter ids other than "base" and "lettering" are added as bare keys, without the
            // "legoscolors." prefix.
            foreach (ColorPainter colorPainter in painters)
            {
                if (colorPainter.id != "base" && colorPainter.id != "lettering")
                {
                    keys.Add(colorPainter.id);
                }
            }
            foreach (MaterialColorizerComponent materialColorizerComponent in ____car.Definition.Components.OfType<MaterialColorizerComponent>())
            {
                // Colorizer keys are prefixed and deduplicated, so two colorizers sharing a colour
                // id copy it once.
                if (materialColorizerComponent.ColorID != "base" && materialColorizerComponent.ColorID != "lettering" && !keys.Contains("legoscolors." + materialColorizerComponent.ColorID))
                {
                    keys.Add("legoscolors." + materialColorizerComponent.ColorID);
                }
            }
            foreach (Car car in ____car.EnumerateCoupled(Car.LogicalEnd.A))
            {
                foreach (string key in keys)
                {
                    // Ownership is checked per car; cars not owned by the player get no property
                    // changes but still have their fonts refreshed below.
                    if (car.IsOwnedByPlayer)
                    {
                        // Each value is read from the source car as a string, so the copy is a
                        // string property whatever the stored type.
                        Game.Messages.StringPropertyValue value = new Game.Messages.StringPropertyValue((string)____car.KeyValueObject[key]);
                        StateManager.ApplyLocal(new Game.Messages.PropertyChange(car.id, key, value));
                    }
                }
                Main.SetFont(car, "Number");
                Main.SetFont(car, "Tender");
            }
        }
    }

    [HarmonyPatch(typeof(Car), "UpdateMaterialsForCondition")]
    internal class ConditionMaterialUpdate
    {
        /// <summary>
        /// "____condition" injects the car's private "_condition" field. Exceptions are caught and
        /// logged so a failure here does not reach the caller of the game's method.
        /// </summary>
        private static void Postfix(float ____condition, Car __instance)
        {
            try
            {
                foreach (DecalProjector decalProjector in __instance.gameObject.GetComponentsInChildren<DecalProjector>(true))
                {
                    if (decalProjector.material != null)
                    {
                        if (decalProjector.material.shader.name == "Shader Graphs/Weathered Decal Shader")
                        {
                            // Weathered decals take the inverse of condition: condition 0.8 gives
                            // 0.2.
                            decalProjector.material.SetFloat("_condition", 1f - ____condition);
                        }
                    }
                }
                foreach (DetailModelController detailModelController in __instance.gameObject.GetComponentsInChildren<DetailModelController>(true))
                {
                    foreach (Renderer renderer in detailModelController.GetComponentsInChildren<Renderer>())
                    {
                        foreach (Material material in renderer.sharedMaterials)
                        {
                            // Unlike the configure patch, this sets wear on every shared material
                            // of active detail-model renderers, using the same 1 to 0.25 mapping
                            // of the Condition property.
                            material.SetFloat("_Wear", Mathf.InverseLerp(1f, 0.25f, __instance.Condition));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Main.myModEntry.Logger.Log(string.Format("Condition Setting Broke: {0}\n{1}", ex, ex.StackTrace));
            }
        }
    }

    [HarmonyPatch(typeof(Car), "AuthorizationRequirementForPropertyWrite")]
    public static class CarAuthCheckPatch
    {
        /// <summary>
        /// Keys ending in ".font" or ".lettering", the two global font keys and any key containing
        /// "legoscolors." need only crew access; every other key keeps the game's requirement.
        /// </summary>
        public static void Postfix(string key, ref Game.AccessControl.AuthorizationRequirementInfo __result, Car __instance)
        {
            if (key.EndsWith(".font"))
            {
                __result = Game.AccessControl.AuthorizationRequirement.Crew;
            }
            if (key.EndsWith(".lettering"))
            {
                __result = Game.AccessControl.AuthorizationRequirement.Crew;
            }
            if (key == "letteringfont" || key == "numberingfont")
            {
                __result = Game.AccessControl.AuthorizationRequirement.Crew;
            }
            if (key.Contains("legoscolors."))
            {
                __result = Game.AccessControl.AuthorizationRequirement.Crew;
            }
        }
    }

    [HarmonyPatch(typeof(CanvasDecalRenderer), "PrepareCanvasGroups")]
    internal class DecalRendererPrepareCanvasGroupsPatch
    {
        /// <summary>
        /// Before the renderer prepares its groups, makes sure every font in Main.fonts has
        /// "Number.&lt;font&gt;", "Tender.&lt;font&gt;" and "Custom.&lt;font&gt;" canvas groups
        /// beside the originals.
        /// </summary>
        public static void Prefix(CanvasDecalRenderer __instance)
        {

            try
            {
                Dictionary<string, CanvasGroup> groups = new Dictionary<string, CanvasGroup>();
                foreach (CanvasGroup canvasGroup in __instance.container.GetComponentsInChildren<CanvasGroup>())
                {
                    // Groups are keyed by object name; a duplicate name makes Add throw, and the
                    // catch then logs it and skips the cloning.
                    groups.Add(canvasGroup.name, canvasGroup);
                }
                if (!Main.fonts.ContainsKey("Default"))
                {
                    // On the first run the "Default" font is taken from the text in the original
                    // "Number" group, so the font lists in the window contain "Default" only after
                    // this has run.
                    Main.fonts.Add("Default", groups["Number"].GetComponentInChildren<TMP_Text>().font);
                }
                foreach (KeyValuePair<string, TMP_FontAsset> font in Main.fonts)
                {
                    // Only the "Number.<font>" group is checked; when it exists the Tender and
                    // Custom clones are taken to exist too.
                    if (!groups.ContainsKey("Number." + font.Key))
                    {
                        CloneCanvasGroup("Number", groups["Number"].gameObject, font, __instance);
                        CloneCanvasGroup("Tender", groups["Tender"].gameObject, font, __instance);
                        // Custom groups are cloned from the "Tender" template.
                        CloneCanvasGroup("Custom", groups["Tender"].gameObject, font, __instance);
                    }
                }
            }
            catch (Exception ex)
            {
                Main.myModEntry.Logger.Log(ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Clones a template group under the renderer's container, copies its layout and swaps in
        /// the given font, naming the copy "&lt;type&gt;.&lt;font&gt;" so the render prefix can
        /// find it.
        /// </summary>
        private static void CloneCanvasGroup(string type, GameObject original, KeyValuePair<string, TMP_FontAsset> font, CanvasDecalRenderer renderer)
        {
            GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(original);
            // SetParent keeps the world position by default, so local position, scale and every
            // RectTransform layout value are set again from the original afterwards.
            gameObject.transform.SetParent(renderer.container);
            gameObject.transform.localPosition = Vector3.zero;
            gameObject.transform.localScale = Vector3.one;
            gameObject.GetComponent<RectTransform>().anchoredPosition = original.GetComponent<RectTransform>().anchoredPosition;
            gameObject.GetComponent<RectTransform>().anchoredPosition3D = original.GetComponent<RectTransform>().anchoredPosition3D;
            gameObject.GetComponent<RectTransform>().anchorMax = original.GetComponent<RectTransform>().anchorMax;
            gameObject.GetComponent<RectTransform>().anchorMin = original.GetComponent<RectTransform>().anchorMin;
            gameObject.GetComponent<RectTransform>().sizeDelta = original.GetComponent<RectTransform>().sizeDelta;
            gameObject.GetComponent<RectTransform>().offsetMax = original.GetComponent<RectTransform>().offsetMax;
            gameObject.GetComponent<RectTransform>().offsetMin = original.GetComponent<RectTransform>().offsetMin;
            gameObject.GetComponentInChildren<TMP_Text>().font = font.Value;
            // The style is reset to Normal so the template's styling does not carry into the new
            // font.
            gameObject.GetComponentInChildren<TMP_Text>().fontStyle = FontStyles.Normal;
            gameObject.name = type + "." + font.Key;
        }
    }

    [HarmonyPatch(typeof(Car), "SetupKeyValueObject")]
    internal class KeyValueSetupPatch
    {
        /// <summary>
        /// Each car gets observers on its two font keys that refresh the matching decal group
        /// whenever the key changes; the returned handles are kept in Main.Observers.
        /// </summary>
        private static void Postfix(Car __instance)
        {
            Main.Observers.Add(__instance.KeyValueObject.Observe("letteringfont", delegate (KeyValue.Runtime.Value value)
            {
                Main.SetFont(__instance, "Tender");
            }, true));
            Main.Observers.Add(__instance.KeyValueObject.Observe("numberingfont", delegate (KeyValue.Runtime.Value value)
            {
                Main.SetFont(__instance, "Number");
            }, true));
        }
    }

    [HarmonyPatch(typeof(DecalProjectorHelper), "RenderDecal")]
    internal class DecalRendererHelperRenderPatch
    {
        /// <summary>
        /// Rewrites the template name before the game renders the decal, then always lets the
        /// original method run with the new name.
        /// </summary>
        public static bool Prefix(DecalProjectorHelper __instance)
        {
            Car car = __instance.GetComponentInParent<Car>();
            string fontKey = "";
            if (__instance.templateName.StartsWith("Tender"))
            {
                fontKey = "letteringfont";
            }
            if (__instance.templateName.StartsWith("Number"))
            {
                fontKey = "numberingfont";
            }
            // "Custom" templates keep their name and are returned before any lookup.
            if (__instance.templateName.StartsWith("Custom"))
            {
                return true;
            }
            // The first six characters are kept, which are exactly "Tender" or "Number": "Tender"
            // with letteringfont "Serif" becomes "Tender.Serif", and a later call on
            // "Tender.Serif" yields the same name again.
            if (car.KeyValueObject.Keys.Contains(fontKey) && fontKey != "")
            {
                __instance.templateName = __instance.templateName.Substring(0, 6) + "." + (string)car.KeyValueObject[fontKey];
            }
            else
            {
                // When the key is absent, and for any template that matches neither prefix, the
                // "Default" group is selected.
                __instance.templateName = __instance.templateName.Substring(0, 6) + ".Default";
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Car), "PostSetupComponents")]
    internal class PostSetupComponentsPatch
    {
        /// <summary>
        /// Gives a car with default liveries one random livery the first time it is set up, then
        /// records "randomdefault" so later setups skip it; only the host chooses.
        /// </summary>
        public static void Postfix(Car __instance)
        {
            if (!__instance.KeyValueObject.Keys.Contains("randomdefault"))
            {
                if (StateManager.IsHost)
                {
                    DefaultLivelryComponent[] liveries = __instance.Definition.Components.OfType<DefaultLivelryComponent>().ToArray();
                    if (liveries.Length != 0)
                    {
                        // Range with integer bounds excludes the upper bound, so with 3 liveries
                        // the index is 0, 1 or 2.
                        Main.SetLivery(__instance, liveries[UnityEngine.Random.Range(0, liveries.Length)]);
                        __instance.KeyValueObject["randomdefault"] = true;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(StateManager), "OnMapDidLoad")]
    internal class OnWorldLoad
    {
        public static void Postfix()
        {
            // A new culling manager object is created on each map load and stored in
            // Main.cullingManager.
            Main.cullingManager = new GameObject("Logos and Deco Culling Manager").AddComponent<LogosAndDecoCullingManager>();
        }
    }
}
