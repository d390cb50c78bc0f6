/*
 * Defines a rolling-stock component that names a prefab, and a builder that creates a copy of that
 * prefab from Main.assetBundle as a child of the component's object. If the bundle has no prefab
 * of that name, the builder logs it and adds nothing.
 */
using Model.ComponentBuilders;
using Model.Definition;
using UnityEngine;
using Component = Model.Definition.Component;

namespace BrateTia
{
    [Component(ComponentDefinitionMask.RollingStock, ComponentLifetime.PersistsThroughoutSession)]
    public class PrefabModelComponent : Component
    {
        public override string Kind { get; } = "PrefabModelComponent";
        /// <summary>
        /// name of the prefab in the mod's asset bundle "stuff"
        /// </summary>
        public string PrefabName { get; set; } = "";
    }
    [ComponentBuilder]
    public class PrefabModelComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(PrefabModelComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            var prefabName = ((PrefabModelComponent)component).PrefabName;
            var prefab = Main.assetBundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Main.myModEntry.Logger.Log($"Prefab Broke: no prefab {prefabName} in stuff");
                return;
            }
            // Instantiating with a parent keeps the prefab's local position and rotation, measured
            // from the component's object.
            UnityEngine.Object.Instantiate(prefab, ctx.GameObject.transform);
        }
    }
}
