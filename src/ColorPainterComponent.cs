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
    public class ColorPainterComponent : Component
    {
        public override string Kind { get; } = "ColorPainterComponent";
        /// <summary>
        /// size in meters of the decal
        /// </summary>
        public Vector3 Size { get; set; } = new Vector3(2,1,0.05f);
        /// <summary>
        /// ID of the color to use
        /// </summary>
        public string ColorID { get; set; } = "default";
        /// <summary>
        /// true if set smoothness is used instead of base
        /// </summary>
        public bool OverrideSmoothness { get; set; } = true;
        /// <summary>
        /// set smoothness value
        /// </summary>
        public float Smoothness { get; set; } = 0.8f;
        /// <summary>
        /// Decal Priority, higher is more on top, useful for when overlapping stuff that shouldn't be allowed to corssfade without it
        /// </summary>
        public int Priority { get; set; }
        /// <summary>
        /// if debug, renders a cube instead of the deacal
        /// </summary>
        public bool Debug { get; set; } = false;
    }
    [ComponentBuilder]
    public class ColorPainterComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(ColorPainterComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (ColorPainterComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, ColorPainterComponent component)
        {
            try
            {
                if (!component.Debug)
                {
                    // This builder has no texture, so the decal shows the template material's own
                    // image tinted by the painter.
                    var projector = ctx.GameObject.AddComponent<DecalProjector>();
                    // Kept disabled until the painter is wired to this projector and car.
                    projector.enabled = false;
                    projector.size = component.Size;
                    projector.pivot = Vector3.zero;
                    // Same draw distance rule as the image decal: at least 600, or 100 times the
                    // largest face size.
                    projector.drawDistance = Mathf.Max(600.0f, Mathf.Max(component.Size.x, component.Size.y) * 100f);
                    projector.material = new Material(Main.decalMaterial);
                    projector.material.SetFloat("_DrawOrder", component.Priority);
                    //We need something to attach to 
                    ColorPainter helper = ctx.GameObject.AddComponent<ColorPainter>();
                    helper.car = ctx.GameObject.GetComponentInParent<Car>();
                    // Falls back to the locomotive types; a null car makes Setup throw, which is
                    // logged below.
                    if (helper.car == null)
                    {
                        helper.car = ctx.GameObject.GetComponentInParent<DieselLocomotive>();
                    }
                    if (helper.car == null)
                    {
                        helper.car = ctx.GameObject.GetComponentInParent<SteamLocomotive>();
                    }
                    helper.projector = projector;
                    projector.enabled = true;
                    helper.id = component.ColorID;
                    helper.Smoothness = component.Smoothness;
                    helper.OverrideSmoothness = component.OverrideSmoothness;
                    // Needs projector set first because it recolors the material at once.
                    helper.Setup(component.ColorID);

                    // Added last so the culling helper finds the finished projector.
                    ctx.GameObject.AddComponent<LegosDecalHelper>();
                }
                else
                {
                    var image = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    image.transform.parent = ctx.GameObject.transform;
                    image.transform.position = ctx.GameObject.transform.position;
                    image.transform.rotation = ctx.GameObject.transform.rotation;
                    image.transform.localScale = component.Size;
                    // The debug cube must not collide or catch clicks.
                    image.GetComponent<BoxCollider>().enabled = false;
                    //This exists because I couldn't figure out how to make DecalProjector render on top of an invisible mesh
                    image.GetComponent<MeshRenderer>().material = Main.debugMaterial;
                }

            }
            catch (System.Exception e)
            {
                // Failures are logged and swallowed so the car still loads.
                Main.myModEntry.Logger.Log($"Graffiti Broke: {e}");
            }

        }
    }
}
