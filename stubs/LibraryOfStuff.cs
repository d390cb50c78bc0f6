// Working replacement of the library mod's LibraryOfStuff.AddNewComponent: registers a component kind
// for reading car definitions and its builder for building cars, in the game stand-in.
using System;
using Model.ComponentBuilders;
using Model.Definition;

namespace LegosLibraryOfStuff
{
    public static class LibraryOfStuff
    {
        public static void AddNewComponent(Type baseType, string kind, Type componentType, IComponentBuilder builder)
        {
            CarDefinition.Kinds[kind] = componentType;
            CarDefinition.Builders[builder.ComponentType] = builder;
        }

        /// <summary>Takes the kind from the component's own Kind.</summary>
        public static void AddNewComponent(Type componentType, Type builderType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            AddNewComponent(typeof(Component), component.Kind, componentType, (IComponentBuilder)Activator.CreateInstance(builderType));
        }
    }
}
