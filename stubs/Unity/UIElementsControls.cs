// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): controls, UIDocument and the .uxml loader. Only what Gii's views call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            ((VisualElement)control).RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            ((VisualElement)control).UnregisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text = "") => this.text = text;
    }

    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>Host-only: presses the button (invokes clicked).</summary>
        public void Click() => clicked?.Invoke();
    }

    /// <summary>A field whose value change (to a different value) sends ChangeEvent&lt;T&gt;.</summary>
    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        private T _value;

        public virtual T value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                var previous = _value;
                _value = value;
                // Unity sends this event only when the field is in a panel; this stub sends it for
                // detached fields too.
                SendEvent(ChangeEvent<T>.GetPooled(previous, value));
            }
        }

        public void SetValueWithoutNotify(T newValue) => _value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() => SetValueWithoutNotify("");
    }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new();

        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() => hierarchy.Add(_content);

        public override VisualElement contentContainer => _content;
        public Vector2 scrollOffset { get; set; }

        /// <summary>Scrolls so the child's top is at the top of the view.</summary>
        public void ScrollTo(VisualElement child) => scrollOffset = new Vector2(0f, child.worldBound.y - _content.worldBound.y);
    }

    public class ProgressBar : BaseField<float>
    {
    }

    /// <summary>A .uxml view. Host-only constructor: path relative to AppContext.BaseDirectory (e.g. "UI/TopUI.uxml").</summary>
    public class VisualTreeAsset : UnityEngine.Object
    {
        private readonly string _path;

        public VisualTreeAsset(string path) => _path = path;

        /// <summary>Parses the file and adds its top elements to target.</summary>
        public void CloneTree(VisualElement target)
        {
            foreach (var x in XDocument.Load(Path.Combine(AppContext.BaseDirectory, _path)).Root.Elements())
            {
                target.Add(Build(x));
            }
        }

        private static VisualElement Build(XElement x)
        {
            VisualElement e = x.Name.LocalName switch
            {
                "VisualElement" => new VisualElement(),
                "Label" => new Label(),
                "Button" => new Button(),
                "TextField" => new TextField(),
                "DropdownField" => new DropdownField(),
                "ScrollView" => new ScrollView(),
                "ProgressBar" => new ProgressBar(),
                _ => throw new NotSupportedException(x.Name.LocalName)
            };
            e.name = (string)x.Attribute("name");
            if (e is TextElement t)
            {
                t.text = (string)x.Attribute("text") ?? "";
            }
            foreach (var c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                e.AddToClassList(c);
            }
            foreach (var decl in ((string)x.Attribute("style") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = decl.Split(':');
                string v = kv[1].Trim();
                // A value without a px suffix, such as a percentage, becomes 0 here, and
                // declarations other than these six are dropped; Unity's loader applies them.
                float px = v.EndsWith("px") ? float.Parse(v[..^2], CultureInfo.InvariantCulture) : 0f;
                switch (kv[0].Trim())
                {
                    case "left": e.style.left = px; break;
                    case "top": e.style.top = px; break;
                    case "width": e.style.width = px; break;
                    case "height": e.style.height = px; break;
                    case "position": e.style.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "display": e.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                }
            }
            foreach (var c in x.Elements())
            {
                e.Add(Build(c));
            }
            return e;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        // Kept outside the component's fields, so that Instantiate (which copies fields) gives the copy a tree of its own.
        private static readonly ConditionalWeakTable<UIDocument, VisualElement> _roots = new();

        public VisualTreeAsset visualTreeAsset;

        /// <summary>Built from visualTreeAsset on first use, per instance, in a panel of its own.</summary>
        public VisualElement rootVisualElement => _roots.GetValue(this, d =>
        {
            // Unity builds the tree when the component is enabled, inside the panel of its
            // PanelSettings; here it is built on first read, in a new panel for each document.
            var root = new VisualElement();
            new Panel().visualTree.Add(root);
            d.visualTreeAsset?.CloneTree(root);
            return root;
        });

        /// <summary>Runs the due schedule items of the elements in this document's tree.</summary>
        public void Update()
        {
            // Unity's panel runs scheduled items itself; here they run only when this Update is
            // called, and never before rootVisualElement has been read.
            if (_roots.TryGetValue(this, out var root))
            {
                root.RunScheduled(Time.realtimeSinceStartup);
            }
        }
    }
}
