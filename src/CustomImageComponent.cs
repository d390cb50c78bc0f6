/*
 * Builds a rolling-stock decal that projects a fixed image, with no per-car color tracking. The
 * builder adds a DecalProjector with its own copy of Main.decalMaterial, textured by Main.GetImage
 * and given the component's draw order and smoothness once. It then adds a LegosDecalHelper for
 * visibility culling. If Debug is set or the texture name is not a known image, a plain cube of
 * the decal's size is built instead, and any exception is logged.
 */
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
    public class CustomImageComponent : Component
    {
        public override string Kind { get;} = "CustomImage";
        public Vector3 Size { get; set; } = new Vector3(2,1,0.05f);
        public string TextureName { get; set; } = "default";
        public bool OverrideSmoothness { get; set; } = true;
        public float Smoothness { get; set; } = 0.8f;
        /// <summary>
        /// Decal Priority, higher is more on top, useful for when overlapping stuff that shouldn't be allowed to crossfade without it
        /// </summary>
        public int Priority { get; set; }
        public bool Debug { get; set; } = false;
    }
    [ComponentBuilder]
    public class CustomImageComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(CustomImageComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (CustomImageComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, CustomImageComponent component)
        {
            try
            {
                // The projector path needs both Debug false and TextureName present as a key in
                // Main.imageLocations, so an unknown name also falls through to the debug cube.
                if (!component.Debug && Main.imageLocations.ContainsKey(component.TextureName)) {
                    var projector = ctx.GameObject.AddComponent<DecalProjector>();
                    // The projector stays disabled while its size, material and properties are
                    // set, and is only enabled at the end.
                    projector.enabled = false;
                    projector.size = component.Size;
                    projector.pivot = Vector3.zero;
                    // For the default size (2,1,0.05) this is max(600, 2×100) = 600; a decal 10 m
                    // wide gets 1000.
                    projector.drawDistance = Mathf.Max(600.0f, Mathf.Max(component.Size.x, component.Size.y) * 100f);
                    // A new Material is built from the shared one, so this decal's texture and
                    // settings do not change other decals.
                    projector.material = new Material(Main.decalMaterial);
                    projector.material.SetFloat("_DrawOrder", component.Priority);
                    projector.material.mainTexture = Main.GetImage(component.TextureName);
                    projector.material.SetInteger("_OverrideSmoothness", component.OverrideSmoothness ? 1 : 0);
                    projector.material.SetFloat("_Smoothness", component.Smoothness);
                    projector.enabled = true;
                    // Added last because adding it runs its OnEnable, which looks up the
                    // DecalProjector on this object.
                    ctx.GameObject.AddComponent<LegosDecalHelper>();
                }
                else
                {
                    var image = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    image.transform.parent = ctx.GameObject.transform;
                    image.transform.position = ctx.GameObject.transform.position;
                    image.transform.rotation = ctx.GameObject.transform.rotation;
                    image.transform.localScale = component.Size;
                    // Turning off the collider keeps the debug cube from being hit by physics or
                    // raycasts.
                    image.GetComponent<BoxCollider>().enabled = false;
                    //This exists because I couldn't figure out how to make DecalProjector render on top of an invisible mesh
                    image.GetComponent<MeshRenderer>().material = Main.debugMaterial;
                }

            }
            catch (System.Exception e)
            {
                // The error is logged and not rethrown, so whatever was added before the failure
                // stays on the object.
                Main.myModEntry.Logger.Log($"Graffiti Broke: {e}");
            }

        }
    }
}
