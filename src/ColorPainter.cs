using Helpers;
using KeyValue.Runtime;
using Model;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrateTia
{
    class ColorPainter : MonoBehaviour
    {
        /// <summary>
        /// The decal being affected
        /// </summary>
        public DecalProjector projector;
        /// <summary>
        /// The ID of the color to use
        /// </summary>
        public string id;
        /// <summary>
        /// The color to use
        /// </summary>
        public Color color = Color.white;
        /// <summary>
        /// true if manual smoothness should be used
        /// </summary>
        public bool OverrideSmoothness = true;
        /// <summary>
        /// the smoothness to set
        /// </summary>
        public float Smoothness = 0.8f;
        /// <summary>
        /// refrence to the Game Object holding the Car code
        /// </summary>
        public Car car;
        /// <summary>
        /// Rainbow speed
        /// </summary>
        public float cycleSpeed = 18f;
        private float time = 0f;

        IDisposable observer;

        /// <summary>
        /// Set up the callbacks, recoloring, etc
        /// </summary>
        /// <param name="newid"></param>
        public void Setup(string newid)
        {
            // "base" and "lettering" follow the car's color scheme; any other ID is stored under
            // its own key with the "legoscolors." prefix.
            if (newid != "base" && newid != "lettering")
            {
                id = "legoscolors." + newid;
                // The observer is kept so the subscription lasts for the life of this painter and
                // is disposed when it is destroyed.
                observer = car.KeyValueObject.Observe(id, OnChange);
                // A missing or unparsable hex value falls back to white.
                var newColor = ColorHelper.ColorFromHex((string)car.KeyValueObject[id]);
                SetColor(newColor ?? Color.white, OverrideSmoothness, Smoothness);
                // The key is written only when absent, so a saved color is never replaced by the
                // default; the value written is the color just applied, white when nothing parsed.
                if (!car.KeyValueObject.Keys.Contains(id))
                {
                    car.KeyValueObject.Set(id, ColorHelper.HexString(color));
                }
            }
            else
            {
                id = newid;
                // Scheme-based IDs watch "_colorScheme" so a repaint of the car reaches the decal.
                observer = car.KeyValueObject.Observe("_colorScheme", OnChange);
                if(id == "base")
                {
                    var newColor = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]).Base;
                    // Base color always uses shader smoothness with 0.8, ignoring the decal's own
                    // settings, so it matches the car body.
                    SetColor(newColor ?? Color.white, false, 0.8f);
                }
                if (id == "lettering")
                {
                    var newColor = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]).Decal;
                    SetColor(newColor ?? Color.white, OverrideSmoothness, Smoothness);
                }
            }
        }


        void OnDestroy()
        {
            observer?.Dispose();
        }

        void Update()
        {
            //The reference implementation.
            if(id == "legoscolors._jeb")
            {
                // At a speed of 18 the phase advances 18 radians per second, about 2.9 full color
                // cycles.
                time += Time.deltaTime * cycleSpeed;
                SetColor(GetCyclingColor(time), true, 0.8f);
            }
        }
        private Color GetCyclingColor(float t)
        {
            // Three sine waves a third of a turn apart (2π/3 and 4π/3) give each channel a range
            // of 0 to 1, sweeping through the hues.
            float r = Mathf.Sin(t) * 0.5f + 0.5f;
            float g = Mathf.Sin(t + 2.0943951f) * 0.5f + 0.5f;
            float b = Mathf.Sin(t + 4.18879032f) * 0.5f + 0.5f;
            return new Color(r, g, b);
        }
        /// <summary>
        /// Callback for Paint Changes
        /// </summary>
        /// <param name="value"></param>
        public void OnChange(Value value)
        {
            // For scheme IDs the passed value is ignored and the scheme is read again from the
            // car.
            if (id == "base")
            {
                var newColor = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]).Base;
                SetColor(newColor ?? Color.white, false, 0.8f);
            }
            else if (id == "lettering")
            {
                var newColor = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]).Decal;
                SetColor(newColor ?? Color.white, OverrideSmoothness, Smoothness);
            }
            else
            {
                // For stored IDs an unparsable string gives white instead of keeping the last
                // color.
                var newColor = ColorHelper.ColorFromHex(value.StringValue);
                SetColor(newColor ?? Color.white, OverrideSmoothness, Smoothness);
            }
        }
        /// <summary>
        /// Stores the new color internally and handles decal updating
        /// </summary>
        public void SetColor(Color newcolor, bool overrideSmoothness = true, float smoothness = 0.8f)
        {
            color = newcolor;
            projector.material.SetColor("_baseColor", color);
            // The shader takes the override flag as an integer, 1 or 0.
            projector.material.SetInteger("_OverrideSmoothness", overrideSmoothness ? 1 : 0);
            projector.material.SetFloat("_Smoothness", smoothness);
        }
    }
}
