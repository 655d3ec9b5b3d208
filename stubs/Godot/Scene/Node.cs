// Stand-in for the Godot engine, written from the game's callers: Node, the scene tree's building block.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public class Node : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready";
        public static readonly StringName TreeEntered = "tree_entered";
        public static readonly StringName TreeExiting = "tree_exiting";
        public static readonly StringName TreeExited = "tree_exited";
    }
    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
    }
    public new class PropertyName : GodotObject.PropertyName { }

    public enum ProcessModeEnum { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum InternalMode { Disabled = 0 }

    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationMovedInParent = 12;
    public const long NotificationReady = 13;
    public const long NotificationParented = 18;
    public const long NotificationUnparented = 19;
    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationApplicationFocusOut = 2017;

    private static long _serial;
    private StringName _name = "";
    private Node _parent;
    private readonly List<Node> _children = new();
    private SceneTree _tree;
    private bool _readyNotified, _readyFirstTime = true, _queued, _blocked;
    private readonly List<StringName> _groups = new();
    private bool? _process, _physicsProcess;

    internal IReadOnlyList<Node> Children => _children;

    public StringName Name
    {
        get => _name;
        set
        {
            // An empty or null name is accepted here and, under a parent, replaced with a
            // generated one. Godot refuses to set an empty node name and reports an error.
            _name = value ?? "";
            if (_parent != null) _name = _parent.UniqueChildName(this, _name);
        }
    }

    public Node Owner { get; set; }
    public bool UniqueNameInOwner { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
    public int ProcessPriority { get; set; }

    // ---- virtuals ----
    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>Stand-in hooks for engine classes: run every frame the node can process, whatever the game overrides.</summary>
    internal virtual void EngineProcess(double delta) { }
    internal virtual void EnginePhysicsProcess(double delta) { }

    // ---- tree structure ----
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
        if (_blocked) { GD.PushError("Parent node is busy setting up children, `add_child()` failed. Consider using `add_child.call_deferred(child)` instead."); return; }
        // forceReadableName is ignored. A name clash always gives a "Name2"-style name here,
        // whereas Godot without that flag renames the child to an "@"-wrapped name with a counter.
        node._name = UniqueChildName(node, node._name);
        node._parent = this;
        _children.Add(node);
        node.Notification((int)NotificationParented);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyNotified) node.PropagateReady();
        }
    }

    public void AddSibling(Node sibling, bool forceReadableName = false)
    {
        // With no parent this throws a NullReferenceException, where Godot reports an error and
        // does nothing.
        _parent.AddChild(sibling, forceReadableName);
        _parent.MoveChild(sibling, GetIndex() + 1);
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) { GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of this node."); return; }
        if (_blocked) { GD.PushError("Parent node is busy adding/removing children, `remove_child()` can't be called at this time. Consider using `remove_child.call_deferred(child)` instead."); return; }
        if (node._tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
        node.Notification((int)NotificationUnparented);
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        // Godot reports an error and leaves the order unchanged when the node is not a child or
        // the index is out of range. Here neither is checked: an out-of-range index is clamped,
        // and a node that is not a child is still inserted.
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
        childNode.Notification((int)NotificationMovedInParent);
    }

    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        // An out-of-range index gives null silently here; Godot also returns null but reports an
        // index error.
        return idx >= 0 && idx < _children.Count ? _children[idx] : null;
    }
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => _parent as T;

    public bool IsAncestorOf(Node node)
    {
        for (var p = node?._parent; p != null; p = p._parent) if (p == this) return true;
        return false;
    }

    private string UniqueChildName(Node child, string name)
    {
        if (string.IsNullOrEmpty(name)) name = "@" + child.GetType().Name + "@" + (++_serial);
        name = name.Replace("/", "_").Replace(":", "_");
        if (!_children.Any(c => c != child && c._name == name)) return name;
        // Godot picks "Name2", "Name3", ... when a sibling has the name already.
        var baseName = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        int n = baseName.Length < name.Length ? int.Parse(name[baseName.Length..]) : 1;
        while (true)
        {
            var candidate = baseName + (++n);
            if (!_children.Any(c => c != child && c._name == candidate)) return candidate;
        }
    }

    // ---- lookup ----
    public NodePath GetPath()
    {
        // Godot also gives an empty path for a node outside a tree, but it reports an error first.
        if (_tree == null) return new NodePath("");
        var names = new List<string>();
        for (var n = this; n != null; n = n._parent) names.Add(n._name);
        names.Reverse();
        return new NodePath("/" + string.Join("/", names));
    }

    public Node GetNodeOrNull(NodePath path) => ResolvePath(path);
    public T GetNodeOrNull<T>(NodePath path) where T : class => ResolvePath(path) as T;
    public bool HasNode(NodePath path) => ResolvePath(path) != null;

    public Node GetNode(NodePath path)
    {
        var n = ResolvePath(path);
        if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        return n;
    }

    public T GetNode<T>(NodePath path) where T : class
    {
        var n = GetNode(path);
        if (n != null && n is not T) throw new InvalidCastException($"Unable to cast object of type '{n.GetType()}' to type '{typeof(T)}'.");
        return n as T;
    }

    private Node ResolvePath(NodePath path)
    {
        if (path == null || path.IsEmpty) return null;
        string text = path.NamesPart;
        Node current = this;
        if (text.StartsWith("/"))
        {
            if (_tree == null) return null;
            current = null;
            foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current == null) { if (part != _tree.Root.Name) return null; current = _tree.Root; }
                else current = current.Step(part);
                if (current == null) return null;
            }
            return current;
        }
        foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.Step(part);
            if (current == null) return null;
        }
        return current;
    }

    private Node Step(string part)
    {
        if (part == ".") return this;
        if (part == "..") return _parent;
        if (part.StartsWith("%"))
        {
            var name = part[1..];
            return FindUnique(this, name) ?? (Owner != null ? FindUnique(Owner, name) : null);
        }
        foreach (var c in _children) if (c._name == part) return c;
        return null;
    }

    private static Node FindUnique(Node owner, string name)
    {
        foreach (var n in owner.Descendants())
            if (n.UniqueNameInOwner && n.Owner == owner && n._name == name) return n;
        return null;
    }

    internal IEnumerable<Node> Descendants()
    {
        foreach (var c in _children.ToArray())
        {
            yield return c;
            foreach (var d in c.Descendants()) yield return d;
        }
    }

    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        var re = Glob(pattern);
        foreach (var n in recursive ? Descendants() : _children)
            if ((!owned || n.Owner != null) && re.IsMatch(n._name)) return n;
        return null;
    }

    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var re = Glob(pattern);
        var result = new Array<Node>();
        foreach (var n in recursive ? Descendants() : _children)
            if ((!owned || n.Owner != null) && re.IsMatch(n._name) && (string.IsNullOrEmpty(type) || IsOfClass(n, type)))
                result.Add(n);
        return result;
    }

    private static bool IsOfClass(Node n, string type)
    {
        for (var t = n.GetType(); t != null; t = t.BaseType) if (t.Name == type) return true;
        return false;
    }

    private static Regex Glob(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

    // ---- groups ----
    public void AddToGroup(StringName group, bool persistent = false) { if (!_groups.Contains(group)) _groups.Add(group); }
    public void RemoveFromGroup(StringName group) => _groups.Remove(group);
    public bool IsInGroup(StringName group) => _groups.Contains(group);

    // ---- lifecycle ----
    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public bool IsNodeReady() => !_readyFirstTime;
    public void RequestReady() => _readyFirstTime = true;

    public Viewport GetViewport()
    {
        // This walks the parents even when the node is outside a tree, so a detached node under a
        // Viewport still finds it. Godot returns the viewport recorded on entering the tree, which
        // is null outside one.
        for (var n = this; n != null; n = n._parent) if (n is Viewport v) return v;
        return null;
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        Notification((int)NotificationEnterTree);
        SafeCall(_EnterTree);
        EmitSignal(SignalName.TreeEntered);
        tree.OnNodeAdded(this);
        _blocked = true;
        try { for (int i = 0; i < _children.Count; i++) if (!_children[i].IsInsideTree()) _children[i].PropagateEnterTree(tree); }
        finally { _blocked = false; }
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        _blocked = true;
        try { for (int i = 0; i < _children.Count; i++) _children[i].PropagateReady(); }
        finally { _blocked = false; }
        if (_readyFirstTime)
        {
            _readyFirstTime = false;
            Notification((int)NotificationReady);
            SafeCall(_Ready);
            EmitSignal(SignalName.Ready);
        }
    }

    internal void PropagateExitTree()
    {
        _blocked = true;
        try { for (int i = _children.Count - 1; i >= 0; i--) _children[i].PropagateExitTree(); }
        finally { _blocked = false; }
        SafeCall(_ExitTree);
        EmitSignal(SignalName.TreeExiting);
        Notification((int)NotificationExitTree);
        var tree = _tree;
        _tree = null;
        _readyNotified = false;
        tree.OnNodeRemoved(this);
        EmitSignal(SignalName.TreeExited);
    }

    private static void SafeCall(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.ReportException(e); }
    }

    // ---- processing ----
    public void SetProcess(bool enable) => _process = enable;
    public void SetPhysicsProcess(bool enable) => _physicsProcess = enable;
    public bool IsProcessing() => _process ?? Overrides(nameof(_Process), typeof(double));
    public bool IsPhysicsProcessing() => _physicsProcess ?? Overrides(nameof(_PhysicsProcess), typeof(double));
    internal bool IsProcessingInput() => Overrides(nameof(_Input), typeof(InputEvent));
    internal bool IsProcessingUnhandledInput() => Overrides(nameof(_UnhandledInput), typeof(InputEvent));

    private static readonly System.Collections.Generic.Dictionary<(Type, string), bool> _overrides = new();
    private bool Overrides(string method, Type arg)
    {
        var key = (GetType(), method);
        if (!_overrides.TryGetValue(key, out var result))
        {
            var m = GetType().GetMethod(method, new[] { arg });
            _overrides[key] = result = m != null && m.DeclaringType != typeof(Node) && m.DeclaringType.Namespace != "Godot";
        }
        return result;
    }

    internal ProcessModeEnum EffectiveProcessMode()
    {
        for (var n = this; n != null; n = n._parent)
            if (n.ProcessMode != ProcessModeEnum.Inherit) return n.ProcessMode;
        return ProcessModeEnum.Pausable;
    }

    public bool CanProcess()
    {
        if (_tree == null) return false;
        var mode = EffectiveProcessMode();
        if (mode == ProcessModeEnum.Disabled) return false;
        if (_tree.Paused) return mode is ProcessModeEnum.WhenPaused or ProcessModeEnum.Always;
        return mode != ProcessModeEnum.WhenPaused;
    }

    public double GetPhysicsProcessDeltaTime() => _tree?.PhysicsDelta ?? 0;

    // ---- freeing and calls ----
    public void QueueFree()
    {
        if (_queued) return;
        _queued = true;
        SceneTree.QueueDelete(this);
    }

    public override bool IsQueuedForDeletion() => _queued;

    internal override void OnFree()
    {
        if (_parent != null) _parent.RemoveChild(this);
        for (int i = _children.Count - 1; i >= 0; i--) _children[i].Free();
    }

    public void PropagateCall(StringName method, Collections.Array args = null, bool parentFirst = false)
    {
        var argv = args?.ToArray() ?? System.Array.Empty<Variant>();
        if (parentFirst && HasMethod(method)) Call(method, argv);
        foreach (var c in _children.ToArray()) c.PropagateCall(method, args, parentFirst);
        if (!parentFirst && HasMethod(method)) Call(method, argv);
    }

    public Tween CreateTween()
    {
        var t = (_tree ?? SceneTree.Current).CreateTween();
        t.BindNode(this);
        return t;
    }

    public string Atr(string message, StringName context = null) => TranslationServer.Translate(message, context);
}
