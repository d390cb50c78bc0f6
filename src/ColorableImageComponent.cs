using Model;
using Model.ComponentBuilders;
using Model.Definition;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using static Model.Definition.Component;
using Component = Model.Definition.Component;

namespace BrateTia
{
    [Component(ComponentDefinitionMask.RollingStock, ComponentLifetime.PersistsThroughoutSession)]
    public class ColorableImageComponent : Component
    {
        public override string Kind { get; } = "ColorableImageComponent";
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
        /// <summary>
        /// the name of the image file (supports anything supported by IMG load conversion) relative to
        /// /images/ this is so we can get fancy and reference stuff from other mods
        /// </summary>
        public string TextureName { get; set; } = "";
    }
    [ComponentBuilder]
    public class ColorableImageComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(ColorableImageComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (ColorableImageComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, ColorableImageComponent component)
        {
            try
            {
                // The decal is built only when not in debug and the texture name is known;
                // otherwise a debug cube is shown, so a missing image is visible instead of
                // silent.
                if (!component.Debug && Main.imageLocations.ContainsKey(component.TextureName))
                {
                    var projector = ctx.GameObject.AddComponent<DecalProjector>();
                    // The projector stays disabled until the painter has its car and projector
                    // set, so it never draws with the unpainted template material.
                    projector.enabled = false;
                    projector.size = component.Size;
                    projector.pivot = Vector3.zero;
                    // Draw distance is the larger of 600 and 100 times the biggest face dimension,
                    // so a 2 by 1 decal draws to 600 and an 8 by 3 decal to 800.
                    projector.drawDistance = Mathf.Max(600.0f, Mathf.Max(component.Size.x, component.Size.y) * 100f);
                    // Each decal gets its own material copy so that per-car color and smoothness
                    // changes do not leak into every other decal sharing the template.
                    projector.material = new Material(Main.decalMaterial);
                    projector.material.mainTexture = Main.GetImage(component.TextureName);
                    projector.material.SetFloat("_DrawOrder", component.Priority);
                    //We need something to attach to 
                    ColorPainter helper = ctx.GameObject.AddComponent<ColorPainter>();
                    // The owning car is looked up as Car, then DieselLocomotive, then
                    // SteamLocomotive; if all three miss, car stays null and Setup throws, which
                    // the catch below logs.
                    helper.car = ctx.GameObject.GetComponentInParent<Car>();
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
                    // Setup must run after projector is assigned, since it calls SetColor, which
                    // writes to the projector's material.
                    helper.Setup(component.ColorID);

                    // The culling helper is added last so it finds the finished projector on this
                    // object when it is enabled.
                    ctx.GameObject.AddComponent<LegosDecalHelper>();
                }
                else
                {
                    var image = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    image.transform.parent = ctx.GameObject.transform;
                    image.transform.position = ctx.GameObject.transform.position;
                    image.transform.rotation = ctx.GameObject.transform.rotation;
                    image.transform.localScale = component.Size;
                    // The collider is turned off so the debug cube does not take part in physics
                    // or clicks.
                    image.GetComponent<BoxCollider>().enabled = false;
                    //This exists because I couldn't figure out how to make DecalProjector render on top of an invisible mesh
                    image.GetComponent<MeshRenderer>().material = Main.debugMaterial;
                }

            }
            catch (System.Exception e)
            {
                // Any build failure is logged and swallowed, so one bad decal does not stop the
                // car from loading.
                Main.myModEntry.Logger.Log($"Graffiti Broke: {e}");
            }

        }
    }
}
