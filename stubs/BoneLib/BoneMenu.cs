// Stand-in for BoneLib (the game's modding library): the BoneMenu page tree and its elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        // What the host shows, and what pressing or setting the element does.
        internal virtual string Shown => ElementName;
        /// <summary>
        /// BoneLib's elements have no Shown, Press or Set. The host drives elements through these
        /// members, and an element that cannot take an action throws.
        /// </summary>
        internal virtual void Press() => throw new InvalidOperationException(ElementName + " can't be pressed");
        internal virtual void Set(string value) => throw new InvalidOperationException(ElementName + " can't be set");
    }

    public class FunctionElement : Element
    {
        readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        internal override void Press() => _callback?.Invoke();
    }

    public class BoolElement : Element
    {
        readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; private set; }
        internal override string Shown => $"{ElementName} = {Value}";
        internal override void Press() => Set((!Value).ToString());
        internal override void Set(string value) { Value = bool.Parse(value); _callback?.Invoke(Value); }
    }

    public class FloatElement : Element
    {
        readonly Action<float> _callback;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; Increment = increment; Min = min; Max = max; _callback = callback; }
        public float Value { get; private set; }
        public float Increment { get; }
        public float Min { get; }
        public float Max { get; }
        internal override string Shown => $"{ElementName} = {Value.ToString(CultureInfo.InvariantCulture)} ({Min.ToString(CultureInfo.InvariantCulture)}..{Max.ToString(CultureInfo.InvariantCulture)})";
        internal override void Set(string value)
        {
            Value = Mathf.Clamp(float.Parse(value, CultureInfo.InvariantCulture), Min, Max);
            _callback?.Invoke(Value);
        }
    }

    public class IntElement : Element
    {
        readonly Action<int> _callback;
        /// <summary>
        /// The increment argument is dropped, and this IntElement has no Increment property, unlike
        /// BoneLib's IntElement, which keeps it.
        /// </summary>
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        { Value = value; Min = min; Max = max; _callback = callback; }
        public int Value { get; private set; }
        public int Min { get; }
        public int Max { get; }
        internal override string Shown => $"{ElementName} = {Value} ({Min}..{Max})";
        internal override void Set(string value) { Value = Math.Clamp(int.Parse(value), Min, Max); _callback?.Invoke(Value); }
    }

    public class EnumElement : Element
    {
        readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public Enum Value { get; private set; }
        internal override string Shown => $"{ElementName} = {Value} ({string.Join("|", Enum.GetNames(Value.GetType()))})";
        internal override void Set(string value) { Value = (Enum)Enum.Parse(Value.GetType(), value, true); _callback?.Invoke(Value); }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }
        public Page LinkedPage { get; }
        internal override string Shown => ElementName + " >";
        internal override void Press() => Menu.OpenPage(LinkedPage);
    }

    public class Page
    {
        public static Page Root { get; } = new Page("BoneMenu", Color.white, null);

        readonly List<Element> _elements = new List<Element>();
        Page(string name, Color color, Page parent) { Name = name; Color = color; Parent = parent; }

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public IReadOnlyList<Element> Elements => _elements;
        // Pages split over several index pages only when they hold a maximum; none here does.
        public List<Page> IndexPages { get; } = new List<Page>();

        T Put<T>(T e) where T : Element { _elements.Add(e); return e; }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var p = new Page(name, color, this);
            if (createLink) CreatePageLink(p);
            return p;
        }
        public PageLinkElement CreatePageLink(Page page) => Put(new PageLinkElement(page));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Put(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Put(new BoolElement(name, color, startingValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Put(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Put(new IntElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback) => Put(new EnumElement(name, color, startingValue, callback));

        public void Add(Element element) => _elements.Add(element);
        public void Remove(Element element) => _elements.Remove(element);
        public void RemoveAll() => _elements.Clear();
    }

    public static class Menu
    {
        public static event Action<Page> OnPageOpened;
        public static Page CurrentPage { get; private set; } = Page.Root;

        /// <summary>
        /// This only records the page and raises OnPageOpened. In the game, BoneLib also shows the
        /// page on the in-game menu.
        /// </summary>
        public static void OpenPage(Page page)
        {
            CurrentPage = page;
            OnPageOpened?.Invoke(page);
        }
    }
}
