// Plain stand-ins for the WinRT APIs the app calls (Windows.UI.Notifications toasts,
// Windows.Data.Xml.Dom, Windows.Storage.ApplicationData), which net48 cannot reference here.
// The XML types wrap System.Xml; a toast is shown by writing its texts to the console, which the
// app's console window displays.
using System;
using System.Linq;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        string NodeValue { get; set; }
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode Node;

        internal XmlNode(System.Xml.XmlNode node) => Node = node;

        internal static XmlNode Wrap(System.Xml.XmlNode node) =>
            node == null ? null : node is System.Xml.XmlElement element ? new XmlElement(element) : new XmlNode(node);

        public string NodeValue
        {
            get => Node.Value;
            set => Node.Value = value;
        }

        public IXmlNode AppendChild(IXmlNode newChild) => Wrap(Node.AppendChild(((XmlNode)newChild).Node));
    }

    public class XmlElement : XmlNode
    {
        internal XmlElement(System.Xml.XmlElement element) : base(element) { }

        public XmlNamedNodeMap Attributes => new XmlNamedNodeMap(Node.Attributes);
    }

    public class XmlNamedNodeMap
    {
        private readonly System.Xml.XmlAttributeCollection _attributes;

        internal XmlNamedNodeMap(System.Xml.XmlAttributeCollection attributes) => _attributes = attributes;

        public IXmlNode GetNamedItem(string name) => XmlNode.Wrap(_attributes.GetNamedItem(name));
    }

    public class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList _nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes) => _nodes = nodes;

        public IXmlNode this[int index] => XmlNode.Wrap(_nodes[index]);
    }

    public class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Document = new System.Xml.XmlDocument();

        public void LoadXml(string xml) => Document.LoadXml(xml);

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Document.GetElementsByTagName(tagName));

        public IXmlNode CreateTextNode(string data) => XmlNode.Wrap(Document.CreateTextNode(data));
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public enum ToastTemplateType
    {
        ToastImageAndText02 = 1,
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content) => Content = content;

        public XmlDocument Content { get; }
    }

    public sealed class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId) => _applicationId = applicationId;

        /// <summary>Shows the toast's texts on the console, where the app's console window displays them.</summary>
        public void Show(ToastNotification notification)
        {
            // Only the text elements' inner text is written; the image element of the template is
            // ignored, unlike a real toast, which displays it.
            var texts = notification.Content.Document.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(node => node.InnerText);
            Console.WriteLine($"[{_applicationId}] " + string.Join(Environment.NewLine, texts));
        }
    }

    public static class ToastNotificationManager
    {
        /// <summary>ToastImageAndText02: one image and two texts (a bold title and a body).</summary>
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var content = new XmlDocument();
            content.LoadXml($"<toast><visual><binding template=\"{type}\"><image id=\"1\" src=\"\"/><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return content;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier(applicationId);
    }
}

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        /// <summary>No app package here: the local folder is the user's local application data.</summary>
        public StorageFolder LocalFolder { get; } = new StorageFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) => Path = path;

        public string Path { get; }
    }
}
