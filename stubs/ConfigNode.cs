// Stand-in del ConfigNode del juego: lee su formato de configuración (nodos NOMBRE { clave = valor },
// anidados, comentarios //, valores también en el nivel superior), con los miembros que usa el plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    /// <summary>El archivo como nodo raíz; null si no se puede leer.</summary>
    public static ConfigNode Load(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception) { return null; }

        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = "";
        foreach (string raw in lines)
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? raw.Substring(0, comment) : raw;
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                if (i < line.Length && line[i] != '{' && line[i] != '}') continue;
                string piece = line.Substring(start, i - start).Trim();
                start = i + 1;
                int eq = piece.IndexOf('=');
                if (eq >= 0)
                    stack.Peek().values.Add(new KeyValuePair<string, string>(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim()));
                else if (piece.Length > 0)
                    pendingName = piece;
                if (i == line.Length) break;
                if (line[i] == '{')
                {
                    var child = new ConfigNode(pendingName);
                    stack.Peek().nodes.Add(child);
                    stack.Push(child);
                    pendingName = "";
                }
                else if (stack.Count > 1) stack.Pop();
            }
        }
        return root;
    }

    public ConfigNode GetNode(string name) { return nodes.FirstOrDefault(n => n.name == name); }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }
    public string GetValue(string name) { return values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault(); }
    public string[] GetValues(string name) { return values.Where(v => v.Key == name).Select(v => v.Value).ToArray(); }

    public bool TryGetValue(string name, ref string value)
    {
        string v = GetValue(name);
        if (v == null) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string name, ref float value)
    {
        float f;
        if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
        value = f;
        return true;
    }

    public bool TryGetValue(string name, ref bool value)
    {
        bool b;
        if (!bool.TryParse(GetValue(name), out b)) return false;
        value = b;
        return true;
    }
}
