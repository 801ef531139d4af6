// A plain stand-in for the Godot engine, which can't run here: only the members that midiHandler
// and the start (Scene.cs) call. Scenes are not loaded: every PackedScene gives a blank Node2D.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Godot
{
    public class ExportAttribute : Attribute { }

    public record struct Vector2(float X, float Y)
    {
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);

        public override string ToString() => $"({X}, {Y})";
    }

    //only the position part of a transform
    public record struct Transform2D(Vector2 Origin);

    public static class Mathf
    {
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    }

    public class Node
    {
        private readonly List<Node> children = new List<Node>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private Node parent;

        public string Name { get; set; }

        public virtual void _Ready()
        {
        }

        public Node GetParent() => parent;

        public Node GetNode(string name) => children.Find(child => child.Name == name);

        public List<Node> GetChildren() => children;

        public void AddChild(Node child)
        {
            child.parent = this;
            children.Add(child);
        }

        public void QueueFree()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        //write the field of that name, as the engine fills [Export] fields, else keep the value as a scene's script would
        public void Set(string name, object value)
        {
            var field = GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(this, value);
            } else {
                values[name] = value;
            }
        }

        public object Get(string name) => values.GetValueOrDefault(name);
    }

    public class Node2D : Node
    {
        public Vector2 Position { get; set; }

        public Transform2D Transform
        {
            get => new Transform2D(Position);
            set => Position = value.Origin;
        }

        public void Translate(Vector2 offset)
        {
            Position += offset;
        }
    }

    public class PackedScene
    {
        public Node Instantiate() => new Node2D();
    }

    public static class GD
    {
        public static T Load<T>(string path) where T : new() => new T();

        public static void Print(object what)
        {
            Console.WriteLine(what);
        }
    }

    public static class ProjectSettings
    {
        //user:// is the folder user/ under the working directory
        public static string GlobalizePath(string path) =>
            path.StartsWith("user://") ? Path.Combine(Directory.GetCurrentDirectory(), "user", path.Substring(7)) : path;
    }
}
