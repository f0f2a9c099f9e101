/*
 * Each frame picks what the camera is looking at and triggers it when the interact input is
 * pressed. A sphere cast along the camera's forward collects up to 16 hits, sorted by distance.
 * The first solid hit outside any interactable sets a cutoff, and the nearest hit before it whose
 * parent chain holds an active, enabled interactable with a non-null prompt becomes Current.
 */
using System;
using System.Collections.Generic;
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Player
{
    /// <summary>Look-at + Use-key detection: casts forward (with a small sphere) and surfaces
    /// the nearest enabled IInteractable that offers a prompt.</summary>
    public class PlayerInteractor : MonoBehaviour
    {
        public Camera cam;
        public float range = 2.6f;
        public Action<IInteractable> OnInteracted;

        public IInteractable Current { get; private set; }
        public string CurrentPrompt { get; private set; }
        /// <summary>False when interaction is currently blocked.</summary>
        public bool CurrentAvailable { get; private set; }
        public Vector3 CurrentPoint { get; private set; }

        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly List<IInteractable> candidates = new List<IInteractable>();

        private void Update()
        {
            Current = null;
            CurrentPrompt = null;

            if (!cam || !GameInput.GameplayEnabled) return;

            // The first solid, non-interactable hit limits how far interactables are considered.
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // The camera's distance from its parent is added to range, so with range 2.6 and a 0.5
            // m offset the cast reaches 3.1 m.
            float maxDist = range + (cam.transform.parent
                ? Vector3.Distance(cam.transform.position, cam.transform.parent.position) : 0f);
            int n = Physics.SphereCastNonAlloc(ray, 0.14f, hits, maxDist, Layers.AimMask,
                                              QueryTriggerInteraction.Collide);
            // The non-alloc cast returns hits in no guaranteed order, so they are sorted before
            // both passes rely on nearest-first.
            Array.Sort(hits, 0, n, HitComparer);
            float playerDist = maxDist;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider.isTrigger || h.collider.GetComponentInParent<IInteractable>() != null)
                    continue;
                // Near-zero distances, such as colliders the sphere starts inside, don't count as
                // the blocker.
                if (h.distance <= 0.01f) continue;
                // Interactables up to 0.6 m beyond the blocking surface are still accepted.
                playerDist = h.distance + 0.6f;
                break;
            }

            for (int i = 0; i < n && Current == null; i++)
            {
                RaycastHit h = hits[i];
                if (h.distance > playerDist) break;
                h.collider.GetComponentsInParent<IInteractable>(false, candidates);
                foreach (IInteractable iface in candidates)
                {
                    MonoBehaviour mb = iface as MonoBehaviour;
                    if (mb == null || !mb.isActiveAndEnabled) continue;
                    string prompt = iface.GetPrompt(this);
                    if (prompt == null) continue;
                    Current = iface;
                    CurrentPrompt = prompt;
                    CurrentPoint = h.point;
                    // This is written only when a candidate is found, so it keeps its last value
                    // while Current is null; the press check below reads it only together with a
                    // non-null Current.
                    CurrentAvailable = iface.CanInteract(this);
                    break;
                }
            }

            if (Current != null && CurrentAvailable && GameInput.Interact.WasPressedThisFrame())
            {
                Current.Interact(this);
                OnInteracted?.Invoke(Current);
            }
        }

        private static readonly IComparer<RaycastHit> HitComparer =
            Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
    }
}
