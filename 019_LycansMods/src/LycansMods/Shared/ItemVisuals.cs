/*
 * Builds item models and icons in code from primitives. Build makes an inactive root that
 * DontDestroyOnLoad keeps across scenes, for use as a template, and fills it with AddPart. AddPart
 * also attaches pieces directly to live objects. Each part gets a new colored material with
 * fallback shaders. Icon paints a 64×64 sprite through a callback, and Segment helps such
 * callbacks draw lines.
 */
using System; using System.Collections.Generic; using System.Reflection; using UnityEngine;

namespace LycansMods.Shared
{
    public static class ItemVisuals
    {
        public sealed class Part
        {
            public PrimitiveType Shape; public Vector3 Position; public Vector3 Scale; public Vector3 Euler; public Color Color;
            /// <summary>
            /// Euler defaults to zero, so parts built without it have no rotation.
            /// </summary>
            public Part(PrimitiveType shape,Vector3 position,Vector3 scale,Color color,Vector3 euler=default){ Shape=shape; Position=position; Scale=scale; Color=color; Euler=euler; }
        }

        public static GameObject Build(string name,params Part[] parts)
        {
            GameObject root=new GameObject(name); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root);
            foreach(Part part in parts) AddPart(root.transform,part);
            return root;
        }

        public static GameObject AddPart(Transform parent,Part part)
        {
            // The primitive's collider is removed, so that parts never block or catch raycasts on
            // their own.
            GameObject go=GameObject.CreatePrimitive(part.Shape); UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent,false); go.transform.localPosition=part.Position; go.transform.localScale=part.Scale; go.transform.localRotation=Quaternion.Euler(part.Euler);
            go.GetComponent<Renderer>().material=Material(part.Color); return go;
        }

        public static Material Material(Color color)
        {
            // URP Lit is tried first, then Simple Lit, then Standard; both color properties are
            // set when present, to cover each shader.
            Material material=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Universal Render Pipeline/Simple Lit")??Shader.Find("Standard"));
            if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",color);
            if(material.HasProperty("_Color"))material.SetColor("_Color",color);
            return material;
        }

        public static Sprite Icon(Func<float,float,Color> paint)
        {
            Texture2D texture=new Texture2D(64,64,TextureFormat.RGBA32,false){filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
            Color[] pixels=new Color[64*64];
            // The callback gets pixel centers in 0 to 1 (x = 0 maps to 0.5/64), with row 0 at the
            // bottom of the texture.
            for(int y=0;y<64;y++)for(int x=0;x<64;x++) pixels[y*64+x]=paint((x+0.5f)/64f,(y+0.5f)/64f);
            texture.SetPixels(pixels); texture.Apply();
            // At 64 pixels per unit, the sprite measures one unit across, with its pivot at the
            // center.
            return Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(0.5f,0.5f),64);
        }

        /// <summary>Distance-to-segment helper for code-drawn 64px icons.</summary>
        public static float Segment(float x,float y,Vector2 a,Vector2 b)
        {
            // Projects the point onto ab, clamps the projection to the segment's ends and returns
            // the distance to that clamped point.
            Vector2 p=new Vector2(x,y); Vector2 w=b-a; float t=Mathf.Clamp01(Vector2.Dot(p-a,w)/w.sqrMagnitude); return Vector2.Distance(p,a+w*t);
        }
    }
}
