/*
 * Defines a car definition component that pairs a material-name pattern with a colour id, and the
 * builder that keeps the matching materials painted in that colour. The builder observes
 * "_colorScheme" when the id is base or lettering, and "legoscolors.<id>" for any other id. Each
 * notification scans every renderer on the car, inactive ones included, and sets the shader's
 * _BaseColor on each matching material. The colour itself comes from Main.GetColorForKeyValue,
 * which reads the car's current state.
 */
using KeyValue.Runtime;
using Model;
using Model.ComponentBuilders;
using UnityEngine;
using Definition = Model.Definition;

namespace BrateTia
{
    [Definition.Component(Definition.ComponentDefinitionMask.All, Definition.ComponentLifetime.PermanentComponentsAddedAtLoadTime)]
    public class MaterialColorizerComponent : Definition.Component
    {
        public Definition.Data.MaterialReference Material { get; set; }
        public string ColorID { get; set; } = "default";
        public string MaterialName { get; set; }
        public bool MatchNameExact { get; set; }
        public bool DoesNameMatch(string name)
        {
            return DoesNameMatch(name, MaterialName, MatchNameExact);
        }
        /// <summary>
        /// A null or empty string on either side never matches. Otherwise an exact match needs
        /// equal strings, and a loose match only needs a substring: "Body_Red" matches "Body", but
        /// not the other way round.
        /// </summary>
        public static bool DoesNameMatch(string name, string refname, bool exact)
        {
            if (!string.IsNullOrEmpty(refname) && !string.IsNullOrEmpty(name))
            {
                if (exact)
                {
                    return name == refname;
                }
                return name.Contains(refname);
            }
            return false;
        }
        public override string Kind { get; } = "MaterialColorizerComponent";
    }

    [ComponentBuilder]
    public class MaterialColorizerComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(MaterialColorizerComponent);

        /// <summary>
        /// Colours every car material whose name matches with the colour of the component's id, at
        /// once and on every change of that colour.
        /// </summary>
        public void Build(ComponentBuilderContext ctx, Definition.Component component)
        {
            var colorizer = (MaterialColorizerComponent)component;
            var car = ctx.GameObject.GetComponentInParent<Car>();
            // For example, ColorID "stripe" observes "legoscolors.stripe", while both "base" and
            // "lettering" react to repaints of the car's colour scheme.
            string key = colorizer.ColorID == "base" || colorizer.ColorID == "lettering" ? "_colorScheme" : "legoscolors." + colorizer.ColorID;
            ctx.ObserveProperty(key, delegate (Value value)
            {
                // The value passed to the observer is ignored; the colour is worked out again from
                // the car's key-value state and ColorID.
                foreach (var renderer in car.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        // The " (<car id>)" suffix is removed before matching, so "Paint (car1)"
                        // is compared as "Paint". Because sharedMaterials is changed, every
                        // renderer that uses the same material object changes colour with it.
                        if (colorizer.DoesNameMatch(material.name.Replace(" (" + car.id + ")", "")))
                        {
                            material.SetColor("_BaseColor", Main.GetColorForKeyValue(car.KeyValueObject, colorizer.ColorID));
                        }
                    }
                }
            });
        }
    }
}
