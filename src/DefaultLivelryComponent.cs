using Model;
using Model.ComponentBuilders;
using Model.Definition;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using static Model.Definition.Component;
using Component = Model.Definition.Component;

namespace BrateTia
{
    [Component(ComponentDefinitionMask.RollingStock, ComponentLifetime.PersistsThroughoutSession)]
    public class DefaultLivelryComponent : Component
    {
        public override string Kind { get;} = "DefaultLivelryComponent";
        /// <summary>
        /// Paints are a LIST OF ID : HEXVALUE PAIRS
        /// Note: "base" and "lettering" are reserved keywords, but you can reference those values with lego.base and legos.lettering respectively
        /// </summary>
        public List<IDString> IDColors { get; set; } = new List<IDString>();
        /// <summary>
        /// Plain ID and value pair, both empty by default.
        /// </summary>
        public class IDString
        {
            public string ID { get; set; } = "";
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// CustomImages names:value
        /// </summary>
        public List<IDString> IDLettering { get; set; } = new List<IDString>();

        /// <summary>
        /// Custom Font overrides name:value
        /// </summary>
        public List<IDString> IDFonts { get; set; } = new List<IDString>();
    }
    [ComponentBuilder]
    public class DefaultLivelryComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(DefaultLivelryComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (DefaultLivelryComponent)component);
        }

        /// <summary>
        /// The builder adds nothing to the car, so these lists have no effect through this builder.
        /// </summary>
        private void _Build(ComponentBuilderContext ctx, DefaultLivelryComponent component)
        {
        }
    }
}
