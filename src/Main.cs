/*
 * Mod entry point for Unity Mod Manager. On load it registers custom component types with their
 * builders, applies Harmony patches, takes two materials from an asset bundle, and scans every
 * installed mod for PNG images and TTF fonts. Images are only indexed at load; GetImage decodes
 * and caches each one on first request. SetLivery writes a component's color, font and lettering
 * entries into a car's key-value state, and GetColorForKeyValue reads those colors back using the
 * same key scheme.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityModManagerNet;
using LegosLibraryOfStuff;
using TMPro;
using KeyValue.Runtime;
using Game.Messages;
using System.Linq;
using Model;
using System;
using Helpers;
using Effects.Decals;
using Game.State;
using RollingStock;
using System.Reflection;
using System.Security.Policy;
using Model.Definition;
using Model.ComponentBuilders;
using HarmonyLib;

namespace BrateTia;

public static class Main
{
	public static bool enabled;
	public static UnityModManager.ModEntry myModEntry;
	public static Settings settings;
	public static HashSet<IDisposable> Observers = new HashSet<IDisposable>();
	public static string ImagesPath = "LegosLogosFolder";
	public static Material debugMaterial;
	public static Material decalMaterial;
	public static Dictionary<string, TMP_FontAsset> fonts = new Dictionary<string, TMP_FontAsset>();
	public static Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
	public static Dictionary<string, string> imageLocations = new Dictionary<string, string>();
	public static bool enableCulling = true;
	public static LogosAndDecoCullingManager cullingManager;
	public static AssetBundle assetBundle;


	/// <summary>
	/// Any exception in the try block is logged, Harmony patches are undone and false is returned
	/// so the load counts as failed; harmony stays null if the failure comes before it is created,
	/// hence the null-conditional call.
	/// </summary>
	static bool Load(UnityModManager.ModEntry modEntry)
	{
		myModEntry = modEntry;
		Harmony? harmony = null;
		settings = Settings.Load<Settings>(modEntry);
		modEntry.OnGUI = OnGUI;
		modEntry.OnSaveGUI = OnSaveGUI;
		modEntry.OnToggle = OnToggle;
		// Copied from settings once here, so later settings changes do not update this field.
		enableCulling = settings.EnableCulling;
		try
		{
			// Add new components with their builders
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "CustomImage", typeof(CustomImageComponent), new CustomImageComponentBuilder());
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "ColorPainterComponent", typeof(ColorPainterComponent), new ColorPainterComponentBuilder());
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "SetTextDecalComponent", typeof(SetTextDecalComponent), new SetTextDecalComponentBuilder());
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "CustomTextDecalComponent", typeof(CustomTextDecalComponent), new CustomTextDecalComponentBuilder());
			
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "DefaultLivelryComponent", typeof(DefaultLivelryComponent), new DefaultLivelryComponentBuilder());
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "ColorableImageComponent", typeof(ColorableImageComponent), new ColorableImageComponentBuilder());
			LibraryOfStuff.AddNewComponent(typeof(Model.Definition.Component), "MaterialColorizerComponent", typeof(MaterialColorizerComponent), new MaterialColorizerComponentBuilder());
			LibraryOfStuff.AddNewComponent(typeof(PrefabModelComponent), typeof(PrefabModelComponentBuilder));
			
			
			// Apply Harmony patches
			harmony = new Harmony(modEntry.Info.Id);
			harmony.PatchAll(Assembly.GetExecutingAssembly());

			// The bundle file must be named "stuff" in this mod's folder, and the asset names
			// below must match entries inside it.
			AssetBundle assetbundle = AssetBundle.LoadFromFile(Path.Combine(modEntry.Path, "stuff"));
			debugMaterial = assetbundle.LoadAsset<Material>("debug.mat");
			decalMaterial = assetbundle.LoadAsset<Material>("decal.mat");
			assetBundle = assetbundle;
			
			LoadImages();
			
		}
		catch (Exception ex)
		{
			modEntry.Logger.LogException($"Failed to load {modEntry.Info.DisplayName}:", ex);
			harmony?.UnpatchAll(modEntry.Info.Id);
			return false;
		}
		return true;
	}

	// Draws the GUI in the Unity Mod Manager UI
	static void OnGUI(UnityModManager.ModEntry modEntry)
	{
		GUILayout.Label("Hello World!");
		settings.Draw(modEntry);
	}

	// Handles saving settings
	static void OnSaveGUI(UnityModManager.ModEntry modEntry)
	{
		settings.Save(modEntry);
	}

	// Enables or disables the mod
	static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
	{
		enabled = value;
		return true;
	}
	
	/// <summary>
	/// Covers every loaded mod entry, including this one, so other mods can supply images and fonts
	/// by shipping the same folder names.
	/// </summary>
	private static void LoadImages()
	{
		
		List<string> paths = new List<string>();
		Dictionary<string, string> imageNames = new Dictionary<string, string>();
		foreach (UnityModManager.ModEntry modEntry in UnityModManager.modEntries)
		{
			string folderLocation = Path.Combine(modEntry.Path, ImagesPath);
			
			if (Directory.Exists(folderLocation))
			{
				string[] files = Directory.GetFiles(folderLocation, "*.png");
				foreach (string file in files)
				{
					paths.Add(file);
					// The last segment after splitting on the separator is the bare file name,
					// e.g. ".../LegosLogosFolder/logo.png" gives "logo.png".
					string[] split = file.Split(Path.DirectorySeparatorChar);
					string fileName = split[split.Length - 1];
					// Prefixing the mod id lets two mods ship the same file name: mod "Foo" with
					// "logo.png" yields id "Foo.logo.png".
					string id = $"{modEntry.Info.Id}.{fileName}";
					// Add throws on a duplicate key, and such an exception would reach Load's
					// catch and fail the load.
					imageNames.Add(file, id);
					myModEntry.Logger.Log($"Loaded File {file}, ID is {id}");

					imageLocations.Add(id, file);
				}
			}

			folderLocation = Path.Combine(modEntry.Path, "Fonts");
			if (Directory.Exists(folderLocation))
			{
				List<string> fontPaths = Directory.GetFiles(folderLocation, "*.ttf").ToList();
				foreach (string path in fontPaths)
				{
					string[] split = path.Split(Path.DirectorySeparatorChar);
					string fontName = split[split.Length - 1];
					// Fonts are keyed by file name alone, so the first mod in modEntries order
					// wins and later files with the same name are logged and skipped.
					if (!fonts.ContainsKey(fontName))
					{
						Font font = new Font(path);
						TMP_FontAsset tmpFont = TMP_FontAsset.CreateFontAsset(font);
						fonts.Add(fontName, tmpFont);
					}
					else
					{
						myModEntry.Logger.Log($"Font with id: {fontName} already loaded, skipping");
					}

				}
			}
			
		}
		
		
		
	}


	/// <summary>
	/// Re-renders every decal under the car whose template name starts with the given prefix, so
	/// "letter" would also match "lettering" templates.
	/// </summary>
	public static void SetFont(Car car, string type)
	{
		
		DecalProjectorHelper[] list = car.GetComponentsInChildren<DecalProjectorHelper>();
		foreach (var decal in list)
		{
			if (decal.templateName.StartsWith(type))
			{
				decal.RenderDecal();
			}
		}
	}

	public static void SetKey(Car car, string key, string value)
	{
		// Applies the change locally through StateManager, keyed by the car's id.
		StateManager.ApplyLocal(new PropertyChange(car.id, key, new StringPropertyValue(value)));
	}

	public static void SetLivery(Car car, DefaultLivelryComponent component)
	{
		foreach (var item in component.IDColors)
		{
			if (item.ID == "base" || item.ID == "lettering")
			{
				// Reads the current scheme and replaces only one half, so setting "base" keeps the
				// existing decal hex and vice versa.
				CarColorScheme cols = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);

				if (item.ID == "base")
				{
					cols = new CarColorScheme(item.Value, cols.DecalHex);
				}
				else
				{
					cols = new CarColorScheme(cols.BaseHex, item.Value);
				}
				// The scheme is assigned directly on the key-value object, not through SetKey like
				// the other entries.
				car.KeyValueObject["_colorScheme"] = cols.ToValue();
			}
			else if (item.ID == "" || item.Value == "")
			{
				//skip	
			}
			else
			{
				// Stored under "legoscolors.<id>", the key GetColorForKeyValue reads for
				// non-scheme colors.
				SetKey(car, $"legoscolors.{item.ID}", item.Value);
			}
		}
		
		foreach (var item in component.IDFonts)
		{
			// Lettering and numbering fonts go to fixed keys; any other id gets "<id>.font".
			if (item.ID == "lettering" || item.ID == "numbering")
			{
				if (item.ID == "lettering")
				{
					SetKey(car, $"letteringfont", item.Value);
				}
				else
				{
					SetKey(car, $"numberingfont", item.Value);
				}
			}
			else if (item.ID == "" || item.Value == "")
			{
				//skip	
			}
			else
			{
				SetKey(car, $"{item.ID}.font", item.Value);
			}
		}
		
		foreach (var item in component.IDLettering)
		{
			if (item.ID == "base")
			{
				// A "base" lettering entry maps to the fixed key "lettering.basic"; other ids use
				// "<id>.lettering".
				SetKey(car, $"lettering.basic", item.Value);
			}
			else if (item.ID == "" || item.Value == "")
			{
				//skip	
			}
			else
			{
				SetKey(car, $"{item.ID}.lettering", item.Value);
			}
		}
	}

	/// <summary>
	/// Lazily decodes an image on first request and caches the texture, so each id is read from
	/// disk once; an id missing from imageLocations throws on the indexer.
	/// </summary>
	public static Texture2D GetImage(string id)
	{
		if (!images.ContainsKey(id))
		{
			string path = imageLocations[id];
			byte[] fileData;
			// The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
			// image's dimensions.
			var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
			System.Drawing.Image image = System.Drawing.Image.FromFile(path);
			using (MemoryStream ms = new MemoryStream())
			{
				// The file is decoded with System.Drawing and re-encoded as PNG in memory before
				// being handed to LoadImage.
				image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
				fileData = ms.ToArray();
				image.Dispose();
			}
			texture.LoadImage(fileData);
			images.Add(id, texture);
		}

		return images[id];
	}

	public static Color GetColorForKeyValue(KeyValueObject keyValue, string key)
	{
		// Keys other than "base" and "lettering" read the "legoscolors." key written by SetLivery;
		// unparseable hex yields magenta.
		if (key != "base" && key != "lettering")
		{
			return HexColorToColor((string)keyValue["legoscolors."+key]);
		}

		if (key == "base")
		{
			CarColorScheme colors = CarColorScheme.From(keyValue["_colorScheme"]);
			// Gray is returned when the scheme has no base color.
			return colors.Base ?? Color.gray;
		}
		else
		{
			CarColorScheme colors = CarColorScheme.From(keyValue["_colorScheme"]);
			return colors.Decal ?? Color.gray;
		}
		
		
	}

	/// <summary>
	/// Falls back to magenta, unlike ColorValue's white, when the hex cannot be parsed.
	/// </summary>
	public static Color HexColorToColor(string arg)
	{
		Color? possible = ColorHelper.ColorFromHex(arg);
		return possible ?? Color.magenta;
	}
}
