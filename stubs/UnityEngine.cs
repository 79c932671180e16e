// Stand-in for the Unity engine: GameObjects, components and materials. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public virtual string name { get; set; }

    /// <summary>
    /// Only a null reference is false here, while in Unity a destroyed object also tests false.
    /// </summary>
    public static implicit operator bool(Object value)
    {
        return !ReferenceEquals(value, null);
    }

    /// <summary>
    /// Here the copy keeps the original's name, while Unity adds "(Clone)". Fields are also copied
    /// as they stand, while Unity points references inside the copied hierarchy at the new copies.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Component
    {
        List<Component> components = original.gameObject.components;
        return (T)original.gameObject.Copy().components[components.IndexOf(original)];
    }
}

public struct Scene
{
    public string name;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public Scene scene;

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
    }

    public Transform transform { get { return (Transform)components[0]; } }

    // Awake runs as soon as the component is added, as in the engine.
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new T { gameObject = this };
        components.Add(component);
        typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
        return component;
    }

    internal GameObject Copy()
    {
        GameObject copy = new GameObject(name);
        copy.components.Clear();
        copy.components.AddRange(components.Select(component => component.Clone(copy)));
        copy.transform.children = new List<Transform>();
        foreach (Transform child in transform.children)
        {
            child.gameObject.Copy().transform.SetParent(copy.transform);
        }
        return copy;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform { get { return gameObject.transform; } }

    public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

    public T GetComponent<T>() where T : Component
    {
        return gameObject.components.OfType<T>().FirstOrDefault();
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        IEnumerable<T> children = transform.children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive));
        return gameObject.components.OfType<T>().Concat(children).ToArray();
    }

    internal Component Clone(GameObject owner)
    {
        Component clone = (Component)MemberwiseClone();
        clone.gameObject = owner;
        return clone;
    }
}

public class MonoBehaviour : Component
{
}

public sealed class Transform : Component
{
    internal List<Transform> children = new List<Transform>();

    /// <summary>
    /// Here the old parent keeps this child in its list, while Unity removes it from there.
    /// </summary>
    public void SetParent(Transform parent)
    {
        parent.children.Add(this);
    }
}

public class Renderer : Component
{
    private Material[] materials;

    public Material[] sharedMaterials
    {
        get { return (Material[])materials.Clone(); }
        set { materials = value; }
    }
}

public static class Shader
{
    private static readonly Dictionary<string, int> properties = new Dictionary<string, int>();

    public static int PropertyToID(string name)
    {
        properties.TryAdd(name, properties.Count);
        return properties[name];
    }
}

public class Material : Object
{
    private readonly Dictionary<int, Texture> textures;

    public Material(string name, Texture mainTexture)
    {
        this.name = name;
        textures = new Dictionary<int, Texture> { { Shader.PropertyToID("_MainTex"), mainTexture } };
    }

    public Material(Material source)
    {
        name = source.name;
        textures = new Dictionary<int, Texture>(source.textures);
    }

    public bool HasProperty(int nameID)
    {
        return textures.ContainsKey(nameID);
    }

    public void SetTexture(int nameID, Texture value)
    {
        textures[nameID] = value;
    }

    public Texture GetTexture(int nameID)
    {
        return textures[nameID];
    }
}

public class Texture : Object
{
}

public enum TextureFormat
{
    RGBA32
}

public sealed class Texture2D : Texture
{
    public int anisoLevel;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
    }
}

public static class ImageConversion
{
    // Nothing is drawn, so a PNG signature is all that is checked.
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
        return data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
    }
}
