/*
 * Defines a rolling-stock component that puts text on a car as a decal, together with its builder.
 * In normal mode the builder writes a default font under "<ID>.font" and adds a DecalProjector
 * sized from Size. It also adds a DecalProjectorHelper that renders Text through the shared canvas
 * renderer. The helper renders again, with template "Custom.<font>", whenever that key changes. In
 * Debug mode the builder instead puts a plain cube of the same size, using the mod's debug
 * material, where the decal would be.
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
using Component = Model.Definition.Component;

namespace BrateTia
{
    [Component(ComponentDefinitionMask.RollingStock, ComponentLifetime.PersistsThroughoutSession)]
    public class SetTextDecalComponent : Component
    {
        public override string Kind { get; } = "SetTextDecalComponent";
        /// <summary>
        /// Passed unchanged as the projector's size: x and y are the decal's area and z is its
        /// projection depth.
        /// </summary>
        public Vector3 Size { get; set; } = new Vector3(2,1,0.05f);
        /// <summary>
        /// the fixed text of the decal
        /// </summary>
        public string Text { get; set; } = "";
        /// <summary>
        /// Prefix of the font key, so every component on a car with the same ID shares one font
        /// choice.
        /// </summary>
        public string ID { get; set; } = "default";
        /// <summary>
        /// the font used until the player picks one, renders as Custom.Font
        /// </summary>
        public string Font { get; set; } = "Default";
        /// <summary>
        /// a hexcode to color it (including the '#'), optional
        /// </summary>
        public string ForceColor { get; set; }
        public bool Debug { get; set; } = false;
    }
    [ComponentBuilder]
    public class SetTextDecalComponentBuilder : IComponentBuilder
    {
        public Type ComponentType => typeof(SetTextDecalComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (SetTextDecalComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, SetTextDecalComponent component)
        {
            if (!component.Debug)
            {
                // The car is found by searching upward from the animator's object; its key-value
                // state holds the font.
                var car = ctx.AnimatorGameObject.GetComponentInParent<Car>();
                // The default font is written only when no font is stored, so the player's pick
                // survives reloads.
                if (!car.KeyValueObject.Keys.Contains(component.ID + ".font"))
                {
                    car.KeyValueObject[component.ID + ".font"] = component.Font;
                }

                var projector = ctx.GameObject.AddComponent<DecalProjector>();
                projector.size = component.Size;
                // With a zero pivot, the projection box is centred on the component's object.
                projector.pivot = Vector3.zero;
                // The draw distance is at least 600, or 100 times the larger side of the decal:
                // Size 2×1 gives 600, and 8×3 gives 800.
                projector.drawDistance = Mathf.Max(600.0f, Mathf.Max(component.Size.x, component.Size.y) * 100f);
                var helper = ctx.GameObject.AddComponent<DecalProjectorHelper>();
                helper.decalRenderer = CanvasDecalRenderer.Shared;
                helper.text = component.Text;
                // A colour that fails to parse is ignored, and the helper keeps its default
                // colour.
                if (!string.IsNullOrEmpty(component.ForceColor))
                {
                    var col = ColorHelper.ColorFromHex(component.ForceColor);
                    if (col != null)
                    {
                        helper.ForceColor(col.Value);
                    }
                }

                // Renders at once with the stored font, and again in each font the player picks.
                ctx.ObserveProperty(component.ID + ".font", delegate (Value value)
                {
                    // For example, the stored font "Default" renders with template
                    // "Custom.Default".
                    helper.templateName = "Custom." + value.StringValue;
                    helper.RenderDecal();
                });
            }
            else
            {
                // Debug mode adds no projector, helper or font key, so this cube is all that
                // appears.
                var image = GameObject.CreatePrimitive(PrimitiveType.Cube);
                image.transform.parent = ctx.GameObject.transform;
                image.transform.position = ctx.GameObject.transform.position;
                image.transform.rotation = ctx.GameObject.transform.rotation;
                // The cube is a unit cube, so scaling it by Size gives it exactly the decal's box.
                image.transform.localScale = component.Size;
                // The collider is turned off so the marker cube takes no part in clicks or
                // physics.
                image.GetComponent<BoxCollider>().enabled = false;
                image.GetComponent<MeshRenderer>().material = Main.debugMaterial;
            }
        }
    }
}
