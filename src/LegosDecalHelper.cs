/*
 * Switches its object's DecalProjector on or off, so the decal draws only while the culling
 * manager reports it visible and its parent Car is visible. It acts only when Main.enableCulling
 * is set. OnEnable subscribes to the car's visibility event and registers the projector with the
 * manager. OnDisable undoes both.
 */
using Model;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using LegosLibraryOfStuff;

namespace BrateTia
{
    public class LegosDecalHelper : MonoBehaviour
    {
        public DecalProjector projector;
        bool isVisable = true;
        bool isRegistered = false;
        private Car attachedCar;

        void OnEnable()
        {
            if (Main.enableCulling)
            {
                // Car and projector are looked up here, so the DecalProjector must exist before
                // this component is enabled.
                attachedCar = GetComponentInParent<Car>();
                attachedCar.OnVisibleDidChange += OnCarVisibilityChange;
                projector = GetComponent<DecalProjector>();
                SetDecalRegistered(true);
            }
        }

        void OnDisable()
        {
            // Unsubscribing checks the car reference instead of the flag, so a car subscribed
            // earlier is still released.
            if (attachedCar != null)
            {
                attachedCar.OnVisibleDidChange -= OnCarVisibilityChange;
            }
            if (Main.enableCulling)
            {
                SetDecalRegistered(false);
            }
        }

        void SetDecalRegistered(bool registered)
        {
            // The flag stops double registration or unregistering a projector never registered.
            if (isRegistered != registered)
            {
                if (registered)
                {
                    LogosAndDecoCullingManager.Shared.RegisterDecal(projector, OnDecalVisibilityDidChange);
                }
                else
                {
                    LogosAndDecoCullingManager.Shared.UnregisterDecal(projector);
                }

                isRegistered = registered;
            }
        }

        void OnDecalVisibilityDidChange(bool visible)
        {
            isVisable = visible;
            UpdateDecalProjectorEnabled();
        }

        void UpdateDecalProjectorEnabled()
        {
            if (projector != null)
            {
                // Both must hold: a decal the manager calls visible stays off while its car is
                // hidden.
                projector.enabled = isVisable && attachedCar.IsVisible;
            }
        }

        void OnCarVisibilityChange(bool visible)
        {
            UpdateDecalProjectorEnabled();
        }
    }
}
