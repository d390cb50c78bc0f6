using UnityModManagerNet;

namespace BrateTia;

/// <summary>
/// The mod's settings, drawn in Unity Mod Manager's window and saved by it in the mod's folder.
/// </summary>
public class Settings : UnityModManager.ModSettings, IDrawable
{
	[Draw("Enable Culling")] public bool EnableCulling = true;

	public void OnChange()
	{
	}
}
