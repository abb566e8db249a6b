// Stand-in for AvalonDock's layout serialization (AvalonDock.Core and AvalonDock.Serializer.Xml): writes
// the panes and the ids and hidden state of their contents to XML and reads them back, asking the host for each content.
using System.IO;
using System.Windows;
using System.Xml.Linq;
using AvalonDock.Layout;

namespace AvalonDock.Core
{
    /// <summary>Marks the layout contents that are anchorables (tool panels).</summary>
    public interface ISerializableLayoutAnchorable
    {
    }

    /// <summary>What happens to a restored content that the host did not resolve.</summary>
    public enum UnresolvedContentHandling
    {
        /// <summary>The content is left out of the restored layout.</summary>
        Discard,
    }

    /// <summary>Asks the host for the object a restored content shows.</summary>
    public sealed class LayoutSerializationCallbackEventArgs(LayoutContent model) : EventArgs
    {
        public LayoutContent Model { get; } = model;

        public object? Content { get; set; }

        public UnresolvedContentHandling UnresolvedContentHandling { get; set; } = UnresolvedContentHandling.Discard;
    }
}

namespace AvalonDock.Serializer.Xml
{
    using AvalonDock.Core;

    /// <summary>Saves and restores a DockingManager's layout as XML.</summary>
    public sealed class XmlLayoutSerializer(DockingManager manager)
    {
        private static readonly GridLengthConverter Lengths = new();

        public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

        public void Serialize(string path)
        {
            using var writer = new StreamWriter(path);
            Serialize(writer);
        }

        public void Serialize(TextWriter writer)
        {
            var panel = manager.Layout.RootPanel ?? new LayoutPanel();
            var root = new XElement("LayoutRoot",
                new XElement("LayoutPanel",
                    new XAttribute("Orientation", panel.Orientation),
                    panel.Children.Select(child => child switch
                    {
                        LayoutAnchorablePane pane => new XElement("LayoutAnchorablePane",
                            pane.Name is null ? null : new XAttribute("Name", pane.Name),
                            new XAttribute("DockWidth", Lengths.ConvertToInvariantString(pane.DockWidth)!),
                            pane.Children.Select(c => Content("LayoutAnchorable", c, !manager.ApplyItem(c).IsVisible))),
                        LayoutDocumentPane pane => new XElement("LayoutDocumentPane", pane.Children.Select(c => Content("LayoutDocument", c, false))),
                        _ => null,
                    })));
            new XDocument(root).Save(writer);
        }

        public void Deserialize(string path)
        {
            // The reader goes by the file's bytes, not by the encoding its declaration names.
            using var reader = new StreamReader(path);
            var document = XDocument.Load(reader);
            List<LayoutContent> hidden = [];
            var source = document.Root?.Element("LayoutPanel") ?? throw new InvalidOperationException("The file holds no layout.");
            var panel = new LayoutPanel
            {
                Orientation = Enum.Parse<System.Windows.Controls.Orientation>((string?)source.Attribute("Orientation") ?? "Horizontal"),
            };
            foreach (var element in source.Elements())
            {
                if (element.Name == "LayoutAnchorablePane")
                {
                    var pane = new LayoutAnchorablePane
                    {
                        Name = (string?)element.Attribute("Name"),
                        DockWidth = (GridLength)Lengths.ConvertFromInvariantString((string?)element.Attribute("DockWidth") ?? "*")!,
                    };
                    foreach (var restored in Restore<LayoutAnchorable>(element, hidden)) pane.Children.Add(restored);
                    panel.Children.Add(pane);
                }
                else if (element.Name == "LayoutDocumentPane")
                {
                    var pane = new LayoutDocumentPane();
                    foreach (var restored in Restore<LayoutDocument>(element, hidden)) pane.Children.Add(restored);
                    panel.Children.Add(pane);
                }
            }

            manager.Layout = new LayoutRoot { RootPanel = panel };
            // SetCurrentValue keeps the item's two-way binding, which hands the hidden state to the content.
            foreach (var content in hidden) manager.ApplyItem(content).SetCurrentValue(LayoutItem.IsVisibleProperty, false);
        }

        private static XElement Content(string name, LayoutContent content, bool isHidden) =>
            new(name, new XAttribute("ContentId", content.ContentId ?? string.Empty), new XAttribute("Title", content.Title ?? string.Empty),
                isHidden ? new XAttribute("IsHidden", true) : null);

        /// <summary>The contents the host resolves, the hidden ones also added to <paramref name="hidden"/>; unresolved ones are discarded.</summary>
        private IEnumerable<T> Restore<T>(XElement pane, List<LayoutContent> hidden) where T : LayoutContent, new()
        {
            foreach (var element in pane.Elements())
            {
                var model = new T { ContentId = (string?)element.Attribute("ContentId"), Title = (string?)element.Attribute("Title") };
                var args = new LayoutSerializationCallbackEventArgs(model);
                LayoutSerializationCallback?.Invoke(this, args);
                if (args.Content is null) continue;
                model.Content = args.Content;
                if ((bool?)element.Attribute("IsHidden") == true) hidden.Add(model);
                yield return model;
            }
        }
    }
}

namespace AvalonDock.Themes
{
    /// <summary>A colour scheme for the docking area.</summary>
    public abstract class Theme
    {
        public abstract System.Windows.Media.Brush Background { get; }
    }

    public sealed class Vs2013DarkTheme : Theme
    {
        public override System.Windows.Media.Brush Background { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E));
    }

    public sealed class Vs2013LightTheme : Theme
    {
        public override System.Windows.Media.Brush Background { get; } = System.Windows.Media.Brushes.White;
    }
}
