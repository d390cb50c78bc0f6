/*
 * Works out, for each registered decal projector, whether the main camera is within that
 * projector's draw distance, and passes the answer to the callback given for it. A projector is
 * checked once when it registers and then every frame, and its callback runs only when the answer
 * changes. The callbacks and visible maps always hold the same keys, because RegisterDecal and
 * UnregisterDecal change both together. Shared points at whichever instance woke most recently.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrateTia
{
    /// <summary>
    /// Made on every map load. Tells each registered decal whether the main camera is within its draw
    /// distance: once on register, then each frame that it changes.
    /// </summary>
    public class LogosAndDecoCullingManager : MonoBehaviour
    {
        public static LogosAndDecoCullingManager Shared;
        private readonly Dictionary<DecalProjector, Action<bool>> callbacks = new Dictionary<DecalProjector, Action<bool>>();
        private readonly Dictionary<DecalProjector, bool> visible = new Dictionary<DecalProjector, bool>();

        void Awake()
        {
            Shared = this;
        }

        public void RegisterDecal(DecalProjector projector, Action<bool> callback)
        {
            callbacks[projector] = callback;
            visible[projector] = IsInRange(projector);
            callback(visible[projector]);
        }

        public void UnregisterDecal(DecalProjector projector)
        {
            callbacks.Remove(projector);
            visible.Remove(projector);
        }

        void Update()
        {
            // The keys are copied into a new list first, so a callback can register or unregister
            // projectors while this loop is still running over them.
            foreach (var projector in new List<DecalProjector>(callbacks.Keys))
            {
                bool inRange = IsInRange(projector);
                if (inRange != visible[projector])
                {
                    visible[projector] = inRange;
                    callbacks[projector](inRange);
                }
            }
        }

        private static bool IsInRange(DecalProjector projector)
        {
            // The boundary counts as in range: with drawDistance 600, a camera exactly 600 units
            // away still makes the decal visible.
            return Vector3.Distance(Camera.main.transform.position, projector.transform.position) <= projector.drawDistance;
        }
    }
}
