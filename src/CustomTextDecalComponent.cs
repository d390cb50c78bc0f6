/*
 * Builds a text decal whose words and font live in the car's key-value store under ID +
 * ".lettering" and ID + ".font". The builder writes the defaults into those keys only when they
 * are missing. It then adds a DecalProjector and a DecalProjectorHelper that draws through the
 * shared canvas renderer. Two property observers re-render the text whenever either key changes.
 * With Debug set, a plain cube of the decal's size is shown instead.
 */
using Effects.Decals;
using Helpers;
using KeyValue.Runtime;
using Model;
using Model.ComponentBuilders;
using Model.Definition;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using static Model.Definition.Component;
using Component = Model.Definition.Component;

namespace BrateTia
{
    [Component(ComponentDefinitionMask.RollingStock, ComponentLifetime.PersistsThroughoutSession)]
    public class CustomTextDecalComponent : Component
    {
        public override string Kind { get; } = "CustomTextDecalComponent";
        public Vector3 Size { get; set; } = new Vector3(2,1,0.05f);
        public string DefaultText { get; set; } = "";
        /// <summary>
        /// Used as the prefix for both key-value entries, so two decals with the same ID share text
        /// and font.
        /// </summary>
        public string ID { get; set; } = "default";
        /// <summary>
        /// the font to render it in, renderes as CustomRenderID
        /// </summary>
        public string Font { get; set; } = "Default";
        /// <summary>
        /// a hexcode to color it (including the '#'), optional
        /// </summary>
        public string ForceColor { get; set; }
        public bool CopyToCoupled { get; set; } 
        public bool Debug { get; set; } = false;
    }
    [ComponentBuilder]
    public class CustomTextDecalComponentBuilder : IComponentBuilder
    {
        public Type ComponentType => typeof(CustomTextDecalComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (CustomTextDecalComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, CustomTextDecalComponent component)
        {
            if (!component.Debug)
            {
                // The Car is looked up from the parent of the animator object.
                var car = ctx.AnimatorGameObject.GetComponentInParent<Car>();
                // The key is seeded only if absent, so a font already stored on the car is kept
                // when this is rebuilt.
                if (!car.KeyValueObject.Keys.Contains(component.ID + ".font"))
                {
                    car.KeyValueObject[component.ID + ".font"] = component.Font;
                }

                var projector = ctx.GameObject.AddComponent<DecalProjector>();
                projector.size = component.Size;
                projector.pivot = Vector3.zero;
                projector.drawDistance = Mathf.Max(600.0f, Mathf.Max(component.Size.x, component.Size.y) * 100f);
                var helper = ctx.GameObject.AddComponent<DecalProjectorHelper>();
                helper.decalRenderer = CanvasDecalRenderer.Shared;
                // With Font "Default", the template becomes "Custom.Default"; the font observer
                // builds the name the same way from the stored value.
                helper.templateName = "Custom." + component.Font;
                // The color is applied only when the string is non-empty and ColorFromHex returns
                // a value; an unparsable code leaves the helper's color unchanged.
                if (!string.IsNullOrEmpty(component.ForceColor))
                {
                    var col = ColorHelper.ColorFromHex(component.ForceColor);
                    if (col != null)
                    {
                        helper.ForceColor(col.Value);
                    }
                }
                if (!car.KeyValueObject.Keys.Contains(component.ID+ ".lettering")) {
                    car.KeyValueObject[component.ID + ".lettering"] = component.DefaultText ;
                }

                
                // Each lettering change replaces the text and redraws; the key is seeded above
                // before this observer is registered.
                ctx.ObserveProperty(component.ID + ".lettering", delegate (Value value)
                {
                    helper.text = value.StringValue;
                    helper.RenderDecal();
                });

                // A font change swaps only the template and redraws with the text the helper
                // already holds.
                ctx.ObserveProperty(component.ID + ".font", delegate (Value value)
                {
                    helper.templateName = "Custom." + value.StringValue;
                    helper.RenderDecal();
                });

            } else
            {
                var image = GameObject.CreatePrimitive(PrimitiveType.Cube);
                image.transform.parent = ctx.GameObject.transform;
                image.transform.position = ctx.GameObject.transform.position;
                image.transform.rotation = ctx.GameObject.transform.rotation;
                image.transform.localScale = component.Size;
                image.GetComponent<BoxCollider>().enabled = false;
                //This exists because I couldn't figure out how to make DecalProjector render on top of an invisible mesh
                image.GetComponent<MeshRenderer>().material = Main.debugMaterial;
            }
        }
    }
}
