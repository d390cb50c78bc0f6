/*
 * Wraps a Unity color parsed from a hex string, falling back to white when parsing yields null,
 * and turns it back into hex or a string property value.
 */
using Game.Messages;
using Helpers;
using UnityEngine;

namespace BrateTia;

public class ColorValue
{
    public Color color {get; set;}

    public string Hex { get { return ColorHelper.HexString(color); } }

    public ColorValue(string colorHex)
    {
        color = ColorHelper.ColorFromHex(colorHex) ?? Color.white;
    }

    public StringPropertyValue ToValue()
    {
        return new StringPropertyValue(ColorHelper.HexString(color));
    }

    public void SetColor(string value)
    {
        color = ColorHelper.ColorFromHex(value) ?? Color.white;
    }
}
