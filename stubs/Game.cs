// Stand-in for the train game's own code: cars spawned from a car definition (JSON, each component read
// by its registered kind and built by its registered builder), key-value state and property changes,
// write rights, colour schemes, decal text rendering through canvas groups, the car customize window
// recorded as controls, and the map load. No physics, network or drawing. The methods that the mod
// patches keep the game's names and are never inlined.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Effects.Decals;
using Game.AccessControl;
using Game.Messages;
using Game.State;
using Helpers;
using KeyValue.Runtime;
using Model;
using Model.ComponentBuilders;
using Model.Definition;
using Newtonsoft.Json.Linq;
using RollingStock;
using TMPro;
using UI.Builder;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Component = Model.Definition.Component;

namespace KeyValue.Runtime
{
    public readonly struct Value
    {
        private readonly object value;

        private Value(object value) { this.value = value; }

        internal bool IsNull => value == null;
        public string StringValue => value as string;

        public static Value String(string text) => new(text);
        public static Value Null() => default;

        public static implicit operator Value(string text) => new(text);
        public static implicit operator Value(bool flag) => new(flag);
        public static explicit operator string(Value value) => value.StringValue;

        public override string ToString() => value?.ToString() ?? "null";
    }

    public class KeyValueObject
    {
        private readonly Dictionary<string, Value> values = new();
        private readonly List<KeyValuePair<string, Action<Value>>> observers = new();

        public IEnumerable<string> Keys => values.Keys;

        public Value this[string key]
        {
            get => values.TryGetValue(key, out var value) ? value : Value.Null();
            set => Set(key, value);
        }

        /// <summary>A null value removes the key. Observers of the key are told of every write.</summary>
        public void Set(string key, Value value)
        {
            if (value.IsNull) values.Remove(key);
            else values[key] = value;
            foreach (var observer in observers.Where(o => o.Key == key).ToList()) observer.Value(value);
        }

        public IDisposable Observe(string key, Action<Value> callback, bool callInitial = true)
        {
            var observer = new KeyValuePair<string, Action<Value>>(key, callback);
            observers.Add(observer);
            if (callInitial) callback(this[key]);
            return new Observation(() => observers.Remove(observer));
        }

        private class Observation : IDisposable
        {
            private readonly Action dispose;

            public Observation(Action dispose) { this.dispose = dispose; }

            public void Dispose() => dispose();
        }
    }
}

namespace Game.Messages
{
    public class StringPropertyValue
    {
        public readonly string Value;

        public StringPropertyValue(string value) { Value = value; }
    }

    public class PropertyChange
    {
        public readonly string ObjectId, Key;
        public readonly StringPropertyValue Value;

        public PropertyChange(string objectId, string key, StringPropertyValue value)
        {
            ObjectId = objectId;
            Key = key;
            Value = value;
        }
    }
}

namespace Game.AccessControl
{
    public enum AuthorizationRequirement { Crew, HostOnly }

    public struct AuthorizationRequirementInfo
    {
        public AuthorizationRequirement Requirement;

        public static implicit operator AuthorizationRequirementInfo(AuthorizationRequirement requirement) => new() { Requirement = requirement };
    }
}

namespace Game.State
{
    public static class StateManager
    {
        /// <summary>Whether this player hosts the game; otherwise the player is crew.</summary>
        public static bool IsHost = true;

        /// <summary>Applies a change to the car with that id, if this player may write the key.</summary>
        public static void ApplyLocal(PropertyChange change)
        {
            var car = Model.Car.spawned.First(c => c.id == change.ObjectId);
            var requirement = car.WriteRequirement(change.Key).Requirement;
            if (!IsHost && requirement != AuthorizationRequirement.Crew)
            {
                Console.WriteLine($"Refused: {change.Key} needs {requirement}");
                return;
            }
            car.KeyValueObject[change.Key] = change.Value.Value;
        }

        public static void LoadMap() => OnMapDidLoad();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnMapDidLoad()
        {
        }
    }
}

namespace Helpers
{
    public static class ColorHelper
    {
        /// <summary>Reads "#RRGGBB"; anything else gives null.</summary>
        public static Color? ColorFromHex(string hex)
        {
            if (hex == null || hex.Length != 7 || hex[0] != '#' || !int.TryParse(hex.Substring(1), NumberStyles.AllowHexSpecifier, null, out var rgb))
            {
                return null;
            }
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        }

        public static string HexString(Color color) => $"#{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";

        private static int Byte(float channel) => (int)Math.Round(Math.Min(1f, Math.Max(0f, channel)) * 255f);
    }
}

namespace RollingStock
{
    /// <summary>The car's paint: base and decal colours, stored as "#base,#decal".</summary>
    public class CarColorScheme
    {
        public readonly string BaseHex, DecalHex;

        public CarColorScheme(string baseHex, string decalHex)
        {
            BaseHex = baseHex;
            DecalHex = decalHex;
        }

        public Color? Base => ColorHelper.ColorFromHex(BaseHex);
        public Color? Decal => ColorHelper.ColorFromHex(DecalHex);

        public static CarColorScheme From(Value value)
        {
            var parts = (value.StringValue ?? "").Split(',');
            return new CarColorScheme(parts[0], parts.Length > 1 ? parts[1] : "");
        }

        public Value ToValue() => Value.String($"{BaseHex},{DecalHex}");
    }
}

namespace Model.Definition
{
    public abstract class Component
    {
        public string Name { get; set; }
        public abstract string Kind { get; }
    }

    public enum ComponentDefinitionMask { All, RollingStock }

    public enum ComponentLifetime { PersistsThroughoutSession, PermanentComponentsAddedAtLoadTime }

    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute
    {
        public ComponentAttribute(ComponentDefinitionMask mask, ComponentLifetime lifetime) { }
    }

    namespace Data
    {
        public class MaterialReference { }
    }

    /// <summary>
    /// A car definition: its components, each read by its "kind", and the material names of the car
    /// body and of its detail model. The detail model's materials are shared by every car of it.
    /// </summary>
    public class CarDefinition
    {
        public static readonly Dictionary<string, Type> Kinds = new();
        public static readonly Dictionary<Type, IComponentBuilder> Builders = new();
        public readonly List<Component> Components = new();
        public string[] BodyMaterials = new string[0];
        internal Material[] DetailModelMaterials;

        public static CarDefinition Read(string json)
        {
            var root = JObject.Parse(json);
            var definition = new CarDefinition { BodyMaterials = root["bodyMaterials"]?.ToObject<string[]>() ?? new string[0] };
            definition.DetailModelMaterials = (root["detailMaterials"]?.ToObject<string[]>() ?? new string[0]).Select(n => new Material(Car.CarShader) { name = n }).ToArray();
            foreach (JObject component in root["components"] ?? new JArray())
            {
                var kind = (string)component["kind"];
                if (!Kinds.TryGetValue(kind ?? "", out var type)) throw new FormatException($"Unknown component kind {kind}");
                definition.Components.Add((Component)component.ToObject(type));
            }
            return definition;
        }
    }
}

namespace Model.ComponentBuilders
{
    public interface IComponentBuilder
    {
        Type ComponentType { get; }
        void Build(ComponentBuilderContext ctx, Component component);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentBuilderAttribute : Attribute { }

    public class ComponentBuilderContext
    {
        private readonly Car car;

        public ComponentBuilderContext(GameObject gameObject, Car car)
        {
            GameObject = gameObject;
            this.car = car;
        }

        public GameObject GameObject { get; }
        public GameObject AnimatorGameObject => car.gameObject;

        /// <summary>Calls back now with the key's value and again on every change.</summary>
        public void ObserveProperty(string key, Action<Value> callback) => car.KeyValueObject.Observe(key, callback);
    }
}

namespace Model
{
    public class Car : MonoBehaviour
    {
        public enum LogicalEnd { A, B }

        internal static readonly Shader CarShader = new("Railroader/Standard Car Shader (Builtin)");
        internal static readonly List<Car> spawned = new();
        public string id;
        public bool IsOwnedByPlayer = true;
        private float _condition = 1f;
        private bool visible = true;
        private List<Car> consist;

        public KeyValueObject KeyValueObject { get; private set; }
        public CarDefinition Definition { get; private set; }

        public float Condition
        {
            get => _condition;
            set
            {
                _condition = value;
                UpdateMaterialsForCondition();
            }
        }

        public bool IsVisible
        {
            get => visible;
            set
            {
                visible = value;
                OnVisibleDidChange?.Invoke(value);
            }
        }

        public event Action<bool> OnVisibleDidChange;

        /// <summary>The whole consist, this car included.</summary>
        public IEnumerable<Car> EnumerateCoupled(LogicalEnd fromEnd) => consist;

        public static void Couple(params Car[] cars)
        {
            foreach (var car in cars) car.consist = cars.ToList();
        }

        /// <summary>
        /// Spawns a car in the game's order: key values, the body with its own materials and the
        /// game's lettering and number decals, each definition component on its own child, post
        /// setup, the detail model, then the condition's materials.
        /// </summary>
        public static Car Spawn(string id, CarDefinition definition, Vector3 position)
        {
            var car = new GameObject(id).AddComponent<Car>();
            car.id = id;
            car.Definition = definition;
            car.transform.position = position;
            car.consist = new List<Car> { car };
            spawned.Add(car);
            car.SetupKeyValueObject();
            car.Child("Body").AddComponent<MeshRenderer>().sharedMaterials = definition.BodyMaterials.Select(n => new Material(CarShader) { name = n }).ToArray();
            var lettering = car.Decal("Tender");
            var number = car.Decal("Number");
            number.text = id;
            car.KeyValueObject.Observe("lettering.basic", value =>
            {
                lettering.text = value.StringValue;
                lettering.RenderDecal();
            });
            foreach (var component in definition.Components)
            {
                CarDefinition.Builders[component.GetType()].Build(new ComponentBuilderContext(car.Child(component.Name ?? component.Kind), car), component);
            }
            car.PostSetupComponents();
            number.RenderDecal();
            car.Child("Detail Model").AddComponent<DetailModelController>();
            car.UpdateMaterialsForCondition();
            return car;
        }

        private GameObject Child(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform);
            return child;
        }

        private DecalProjectorHelper Decal(string template)
        {
            var decal = Child(template);
            decal.AddComponent<DecalProjector>();
            var helper = decal.AddComponent<DecalProjectorHelper>();
            helper.templateName = template;
            helper.decalRenderer = CanvasDecalRenderer.Shared;
            return helper;
        }

        internal AuthorizationRequirementInfo WriteRequirement(string key) => AuthorizationRequirementForPropertyWrite(key);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupKeyValueObject()
        {
            KeyValueObject = new KeyValueObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PostSetupComponents()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateMaterialsForCondition()
        {
        }

        /// <summary>Crew may repaint the car; every other key is the host's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AuthorizationRequirementInfo AuthorizationRequirementForPropertyWrite(string key)
        {
            return key == "_colorScheme" ? AuthorizationRequirement.Crew : AuthorizationRequirement.HostOnly;
        }
    }

    public class DieselLocomotive : Car { }

    public class SteamLocomotive : Car { }

    /// <summary>Builds the car's detail model, whose materials all cars of the definition share.</summary>
    public class DetailModelController : MonoBehaviour
    {
        private void Awake()
        {
            _ = Configure();
        }

        private async Task Configure()
        {
            await Task.CompletedTask;
            var model = new GameObject("Model");
            model.transform.SetParent(transform);
            model.AddComponent<MeshRenderer>().sharedMaterials = GetComponentInParent<Car>().Definition.DetailModelMaterials;
        }
    }
}

namespace Effects.Decals
{
    public class DecalProjectorHelper : MonoBehaviour
    {
        public string templateName, text;
        public CanvasDecalRenderer decalRenderer;
        /// <summary>What the last render drew: template, text, font and colour.</summary>
        public string rendered;
        private Color? forcedColor;

        public void ForceColor(Color color) => forcedColor = color;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderDecal()
        {
            rendered = decalRenderer.Render(templateName, text, forcedColor);
        }
    }

    /// <summary>
    /// Renders decal text through the canvas group named by the template; its container holds the
    /// game's "Number" and "Tender" groups, each with a text in the game's font.
    /// </summary>
    public class CanvasDecalRenderer
    {
        public static readonly CanvasDecalRenderer Shared = new();
        public readonly Transform container = new GameObject("Decal Canvas").transform;
        private bool prepared;

        private CanvasDecalRenderer()
        {
            var gameFont = new TMP_FontAsset { name = "Game Font" };
            foreach (var template in new[] { "Number", "Tender" })
            {
                var group = new GameObject(template);
                group.AddComponent<RectTransform>();
                group.AddComponent<CanvasGroup>();
                group.transform.SetParent(container);
                var label = new GameObject("Text");
                label.AddComponent<TMP_Text>().font = gameFont;
                label.transform.SetParent(group.transform);
            }
        }

        internal string Render(string template, string text, Color? color)
        {
            if (!prepared)
            {
                prepared = true;
                PrepareCanvasGroups();
            }
            var group = container.GetComponentsInChildren<CanvasGroup>().FirstOrDefault(g => g.name == template);
            var font = group == null ? "no such template" : group.GetComponentInChildren<TMP_Text>().font.name;
            return $"{template} \"{text}\" in {font}, colour {color?.ToString() ?? "default"}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PrepareCanvasGroups()
        {
        }
    }
}

namespace UI.Builder
{
    /// <summary>A control as the window shows it; Pick does what choosing the given value does.</summary>
    public class UIControl
    {
        public readonly string Kind;
        public string Label, Value;
        public List<string> Options;
        public List<UIControl> Children;
        internal Action<string> pick;

        public UIControl(string kind, string label)
        {
            Kind = kind;
            Label = label;
        }

        /// <summary>
        /// In this stub these two methods return the control without changing it, so any requested
        /// width has no effect; the game's UI builder applies it to the control's layout.
        /// </summary>
        public UIControl FlexibleWidth() => this;
        public UIControl Width(float width) => this;

        public void Pick(string value)
        {
            (pick ?? throw new InvalidOperationException($"{Kind} \"{Label}\" takes no pick"))(value);
            Value = value;
        }

        public override string ToString() => $"{Kind} \"{Label}\"" + (Value != null ? $" = {Value}" : "") + (Options != null ? $" [{string.Join(", ", Options)}]" : "");
    }

    /// <summary>Records sections and controls; a control without a field label takes the last label's text.</summary>
    public class UIPanelBuilder
    {
        public readonly List<UIControl> Controls = new();
        private string lastLabel;

        private UIControl Add(string kind, string value, Action<string> pick)
        {
            var control = new UIControl(kind, lastLabel == null ? kind : $"{lastLabel} {kind}") { Value = value, pick = pick };
            Controls.Add(control);
            return control;
        }

        public void AddSection(string title, Action<UIPanelBuilder> build, float spacing = 0f)
        {
            var section = new UIPanelBuilder();
            build(section);
            Controls.Add(new UIControl("section", title) { Children = section.Controls });
        }

        public void HStack(Action<UIPanelBuilder> build, float spacing = 0f) => build(this);

        public UIControl AddField(string label, UIControl control)
        {
            control.Label = label;
            return control;
        }

        public void AddLabel(string text)
        {
            Add("label", null, null).Label = lastLabel = text;
        }

        public UIControl AddButton(string text, Action action)
        {
            var button = Add("button", null, _ => action());
            button.Label = text;
            return button;
        }

        public UIControl AddColorDropdown(string hex, Action<string> onChange) => Add("colour", hex, onChange);

        public UIControl AddInputField(string text, Action<string> onChange, string placeholder, int? characterLimit) => Add("input", text, onChange);

        public UIControl AddDropdown(List<string> options, int selected, Action<int> onSelect)
        {
            var dropdown = Add("dropdown", selected >= 0 && selected < options.Count ? options[selected] : "", value =>
            {
                var index = options.IndexOf(value);
                onSelect(index >= 0 ? index : throw new ArgumentException($"no option {value}"));
            });
            dropdown.Options = options;
            return dropdown;
        }
    }
}

namespace UI.CarCustomizeWindow
{
    public class CarCustomizeWindow
    {
        private Car _car;

        /// <summary>Opens the window on a car: its Color tab when the car has colour components, then Basics.</summary>
        public List<UIControl> Show(Car car)
        {
            _car = car;
            var tabs = new UIPanelBuilder();
            if (HasColorComponents(car)) tabs.AddSection("Color", builder => BuildColorTab(builder));
            tabs.AddSection("Basics", BuildBasicsTab);
            return tabs.Controls;
        }

        private CarColorScheme Scheme => CarColorScheme.From(_car.KeyValueObject["_colorScheme"]);

        private void Paint(CarColorScheme scheme) => StateManager.ApplyLocal(new PropertyChange(_car.id, "_colorScheme", new StringPropertyValue(scheme.ToValue().StringValue)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasColorComponents(Car car)
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool BuildColorTab(UIPanelBuilder builder)
        {
            builder.AddField("Base Color", builder.AddColorDropdown(Scheme.BaseHex, hex => Paint(new CarColorScheme(hex, Scheme.DecalHex))));
            builder.AddField("Decal Color", builder.AddColorDropdown(Scheme.DecalHex, hex => Paint(new CarColorScheme(Scheme.BaseHex, hex))));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildBasicsTab(UIPanelBuilder builder)
        {
            builder.AddButton("Copy to Coupled", CopyToCoupled);
        }

        /// <summary>The game's own copy: the paint, to every other coupled car the player owns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CopyToCoupled()
        {
            foreach (var car in _car.EnumerateCoupled(Car.LogicalEnd.A).Where(c => c != _car && c.IsOwnedByPlayer))
            {
                StateManager.ApplyLocal(new PropertyChange(car.id, "_colorScheme", new StringPropertyValue(Scheme.ToValue().StringValue)));
            }
        }
    }
}
