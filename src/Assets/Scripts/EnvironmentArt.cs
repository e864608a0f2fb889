/*
 * Supplies the house's art from one library asset loaded through Resources, and builds scene
 * objects from it. EnvironmentArt caches the loaded library in a static field, and its helpers
 * read it through Library. Surface maps a pattern to a material, and Place spawns a prefab fitted
 * into a requested box. Bounds measures a spawned object, and Camera attaches post-processing
 * built from the library's resources.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Hauntfall
{
    public sealed class EnvironmentArtLibrary : ScriptableObject
    {
        /// <summary>
        /// Parallel to Furniture: an id's prefab sits at the same index. Place matches ids by exact
        /// string and takes the first duplicate.
        /// </summary>
        public string[] Ids;
        public GameObject[] Furniture;
        public Material Floor;
        public Material Wallpaper;public Material Wood;public Material Fabric;
        public Material Tile;public Material Plaster;
        /// <summary>
        /// Loaded through Resources on every read rather than stored on the asset, unlike the
        /// materials above.
        /// </summary>
        public Material Ceiling{get{return Resources.Load<Material>(
            "HouseArt/AgedCeiling");}}
        public Material PaintedTrim{get{return Resources.Load<Material>(
            "HouseArt/PaintedCornice");}}
        public PostProcessResources PostProcessing;
    }

    public static class EnvironmentArt
    {
        static EnvironmentArtLibrary library;

        public static EnvironmentArtLibrary Library
        {
            get
            {
                // Loads on first use and keeps the result; if the load finds nothing, the field
                // stays null and the next read tries again.
                return library!=null?library:(library=Resources.Load<EnvironmentArtLibrary>(
                    "HouseArt/Library"));
            }
        }

        public static Material Surface(SurfacePattern pattern)
        {
            var art=Library;
            if(art==null)throw new InvalidOperationException(
                "House material library must be installed.");
            switch(pattern)
            {
            case SurfacePattern.Wood:return art.Wood;
            case SurfacePattern.Wallpaper:return art.Wallpaper;
            case SurfacePattern.Cloth:return art.Fabric;
            case SurfacePattern.Tile:return art.Tile;
            // Any pattern value without its own case falls back to plaster.
            default:return art.Plaster;
            }
        }

        public static GameObject Place(string id,Vector3 floorPosition,float yaw,
            float width,float depth,float height,bool solid=true)
        {
            var art=Library;
            int index=Array.IndexOf(art.Ids,id);
            if(index<0)throw new ArgumentException("Unknown house asset: "+id);
            var root=new GameObject("Imported / "+id);
            var asset=UnityEngine.Object.Instantiate(art.Furniture[index],root.transform,false);
            var renderers=asset.GetComponentsInChildren<Renderer>();
            // At least one renderer is needed. The root is still at the origin with no rotation
            // here, so these world bounds describe the model relative to the root.
            var bounds=renderers[0].bounds;
            foreach(var item in renderers)bounds.Encapsulate(item.bounds);
            // Uniform scale fits the model inside the box without distortion: a model 2 wide, 1
            // deep and 1 tall, placed in a 1 by 1 by 2 box, gets min(0.5, 1, 2) = 0.5.
            float scale=Mathf.Min(width/bounds.size.x,depth/bounds.size.z,height/bounds.size.y);
            asset.transform.localScale*=scale;
            // Moves the scaled model so its horizontal centre sits on the root and its lowest
            // point on the root's floor level.
            asset.transform.localPosition=new Vector3(-bounds.center.x,-bounds.min.y,-bounds.center.z)*scale;
            root.transform.position=floorPosition;
            root.transform.rotation=Quaternion.Euler(0,yaw,0);
            // Destroy only takes effect at the end of the frame, so colliders are disabled first
            // to keep them from acting in the meantime.
            foreach(var collider in root.GetComponentsInChildren<Collider>(true)){collider.enabled=false;UnityEngine.Object.Destroy(collider);}
            if(solid)
            {
                var box=root.AddComponent<BoxCollider>();
                box.size=bounds.size*scale;box.center=new Vector3(0,bounds.size.y*scale*.5f,0);
            }
            return root;
        }

        public static Bounds Bounds(GameObject root)
        {
            var renderers=root.GetComponentsInChildren<Renderer>();
            var bounds=renderers[0].bounds;
            foreach(var item in renderers)bounds.Encapsulate(item.bounds);
            return bounds;
        }
        public static void Camera(Camera camera)
        {
            camera.allowHDR = true;
            var layer = camera.gameObject.AddComponent<PostProcessLayer>();
            layer.volumeLayer = 1 << LayerMask.NameToLayer("Default");
            layer.volumeTrigger = camera.transform;
            layer.Init(Library.PostProcessing);
            layer.antialiasingMode = PostProcessLayer.Antialiasing.None;

            var volume = camera.gameObject.AddComponent<PostProcessVolume>();
            volume.isGlobal = true;
            volume.priority = 1;
            var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            volume.profile = profile;

            var color = profile.AddSettings<ColorGrading>();
            color.enabled.Override(true);
            color.tonemapper.Override(Tonemapper.ACES);
            color.postExposure.Override(.15f);
            color.contrast.Override(4f);
            color.saturation.Override(-5f);

            var bloom = profile.AddSettings<Bloom>();
            bloom.enabled.Override(true);
            bloom.intensity.Override(.12f);
            bloom.threshold.Override(1.25f);
            bloom.softKnee.Override(.6f);

            var vignette = profile.AddSettings<Vignette>();
            vignette.enabled.Override(true);
            vignette.intensity.Override(.16f);
            vignette.smoothness.Override(.7f);
        }
    }
}
