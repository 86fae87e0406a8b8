using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace GunJam
{
    /// <summary>
    /// Fakes a gun jam by parking a dummy cartridge in the ejection port. A
    /// stovepipe leaves the case sticking out of the gun until you rack the
    /// slide, so the casing prefab is enough - no extra art to ship.
    /// </summary>
    internal static class Visuals
    {
        // Only reached when the runtime lookup misses.
        private static Material _brass;
        /// <summary>
        /// Tip colour for fallback live rounds; the case body uses _brass.
        /// </summary>
        private static Material _copper;

        internal static void Stovepipe(Gun gun, List<GameObject> stuck)
        {
            // An empty case, since a stovepipe is a spent casing.
            GameObject o = Make(gun, false);
            if (o == null)
                return;
            // Base just out of the port, nose up - case stuck crosswise.
            Place(gun, o, Vector3.up * 0.012f, Quaternion.Euler(-65f, 0f, 0f));
            stuck.Add(o);
        }

        internal static void FailureToFeed(Gun gun, List<GameObject> stuck)
        {
            // A live round, tilted less steeply than the stovepipe case.
            GameObject o = Make(gun, true);
            if (o == null)
                return;
            Place(gun, o, Vector3.up * 0.004f, Quaternion.Euler(-30f, 0f, 0f));
            stuck.Add(o);
        }

        internal static void DoubleFeed(Gun gun, List<GameObject> stuck)
        {
            // Two live rounds; each is placed and recorded only if it was created. Offsets are in
            // the port's local space, so the front one sits slightly higher and further back.
            GameObject rear = Make(gun, true);
            GameObject front = Make(gun, true);
            if (rear != null)
            {
                Place(gun, rear, Vector3.up * 0.002f, Quaternion.Euler(-12f, 4f, 0f));
                stuck.Add(rear);
            }
            if (front != null)
            {
                Place(gun, front, new Vector3(0f, 0.011f, -0.006f), Quaternion.Euler(-28f, -6f, 0f));
                stuck.Add(front);
            }
        }

        internal static void Release(Gun gun, List<GameObject> stuck)
        {
            // Ejection directions come from the shell spawn point, or the gun root if there is
            // none.
            Transform ejWorld = gun.shellSpawnTransform != null ? gun.shellSpawnTransform : gun.transform;
            // Starting from the gun's velocity keeps decoys from lagging behind a moving gun.
            Vector3 gv = gun.host != null && gun.host.Rb != null ? gun.host.Rb.velocity : Vector3.zero;

            foreach (GameObject o in stuck)
            {
                if (o == null)
                    continue;
                o.transform.SetParent(null, true);
                // Make stripped all colliders, so one is added now; direction 2 aligns the capsule
                // with local z.
                CapsuleCollider cc = o.AddComponent<CapsuleCollider>();
                cc.radius = 0.006f;
                cc.height = 0.03f;
                cc.direction = 2;
                Rigidbody rb = o.AddComponent<Rigidbody>();
                rb.mass = 0.012f;
                // With the gun at rest, e.g. 0.6 to 1.2 m/s along the port's right plus 0.8 to 1.5
                // m/s along its up.
                rb.velocity = gv + ejWorld.right * Random.Range(0.6f, 1.2f) + ejWorld.up * Random.Range(0.8f, 1.5f);
                rb.angularVelocity = Random.insideUnitSphere * 20f;
                // Each thrown decoy removes itself after 6 seconds.
                Object.Destroy(o, 6f);
            }
            // Cleared so ClearAll no longer destroys decoys that are already in flight.
            stuck.Clear();
        }

        private static GameObject Make(Gun gun, bool live)
        {
            // Grab a real casing/round off the gun so it has the right shape.
            GameObject src = null;
            try
            {
                // A live jam clones the chambered cartridge, an empty one the chambered case;
                // property errors are ignored.
                src = live ? gun.chamberedCatridgeGameObject : gun.chamberedCaseGameObject;
            }
            catch
            {
            }
            if (src == null)
            {
                try
                {
                    src = live ? gun.nextCartridgeGameObject : gun.chamberedCaseGameObject;
                }
                catch
                {
                }
            }

            GameObject o;
            if (src != null)
            {
                // Instantiated without a parent and activated in case the source object was
                // inactive.
                o = Object.Instantiate(src);
                o.SetActive(true);
                o.name = live ? "Jam_Round" : "Jam_Case";
                // No physics yet - this is a decoy, not a piece of geometry.
                foreach (Collider c in o.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(c);
                foreach (Rigidbody r in o.GetComponentsInChildren<Rigidbody>(true))
                    Object.Destroy(r);
                // Renderers can be disabled on the original.
                foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
                    r.enabled = true;
                // Match the source object's world scale.
                o.transform.localScale = src.transform.lossyScale;
            }
            else
            {
                // Sized by whether the gun is a rifle.
                o = Fallback(GunJamMod.IsRifle(gun), live);
            }
            return o;
        }

        // Parent to the ejection port (or the fire point) and tilt it; being
        // parented, it moves with the gun.
        private static void Place(Gun gun, GameObject obj, Vector3 localOffset, Quaternion localTilt)
        {
            // Anchors to the shell spawn point, else the fire point; orientation prefers the shell
            // orientation transform, else the anchor.
            Transform ej = gun.shellSpawnTransform != null ? gun.shellSpawnTransform : gun.firePointTransform;
            Transform orient = gun.shellOrientationTransform != null ? gun.shellOrientationTransform : ej;
            // With no anchor at all the decoy is destroyed.
            if (ej == null)
            {
                Object.Destroy(obj);
                return;
            }
            // Position and rotation are overwritten right after, so keeping world position here
            // only avoids an intermediate jump.
            obj.transform.SetParent(ej, true);
            // TransformPoint applies the port's rotation and scale to the offset.
            obj.transform.position = ej.TransformPoint(localOffset);
            obj.transform.rotation = orient.rotation * localTilt;
        }

        private static GameObject Fallback(bool rifle, bool live)
        {
            // Materials are built once and reused by every fallback decoy.
            if (_brass is null) _brass = Mat(new Color(0.78f, 0.60f, 0.25f));
            if (_copper is null) _copper = Mat(new Color(0.72f, 0.42f, 0.22f));

            // d acts as the radius; the Unity cylinder is 1 wide and 2 tall, so scaling by 2d and
            // len/2 gives diameter 2d and length len, e.g. rifle 0.0112 by 0.045.
            float d = rifle ? 0.0056f : 0.0048f;
            float len = rifle ? 0.045f : 0.019f;

            GameObject root = new GameObject(live ? "Jam_Round" : "Jam_Case");
            GameObject cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(cyl.GetComponent<Collider>());
            cyl.GetComponent<MeshRenderer>().sharedMaterial = _brass;
            cyl.transform.SetParent(root.transform, false);
            // Rotating 90 degrees about x lays the cylinder's long axis along the root's z.
            cyl.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            cyl.transform.localScale = new Vector3(d * 2f, len * 0.5f, d * 2f);

            if (live)
            {
                GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                Object.Destroy(cap.GetComponent<Collider>());
                cap.GetComponent<MeshRenderer>().sharedMaterial = _copper;
                cap.transform.SetParent(root.transform, false);
                // Centred just past the case end at len/2 + d; the 1-by-2 capsule becomes 1.8d
                // wide and 4.4d long.
                cap.transform.localPosition = new Vector3(0f, 0f, len * 0.5f + d);
                cap.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                cap.transform.localScale = new Vector3(d * 1.8f, d * 2.2f, d * 1.8f);
            }
            return root;
        }

        private static Material Mat(Color c)
        {
            // Prefers the PBR-workflow URP lit shader, then plain URP Lit; each property is set
            // only if the chosen shader has it.
            Shader s = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)")
                       ?? Shader.Find("Universal Render Pipeline/Lit");
            Material m = new Material(s);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.9f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.6f);
            return m;
        }
    }
}
