// Stand-in for the VideoOS.Platform SDK's configuration (see README.md): the items come from
// SiteData.xml instead of a management server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using VideoOS.Platform.Login;

namespace VideoOS.Platform
{
    public class ConfigItem
    {
    }

    public enum ItemHierarchy { SystemDefined, UserDefined }

    public static class Kind
    {
        public static readonly Guid Server = new Guid("8fd5691f-667b-4ada-ba20-71263e895508");
        public static readonly Guid Camera = new Guid("7cf71379-97e3-446d-b847-8bae632c1b47");
        public static readonly Guid Preset = new Guid("a62ab857-584d-4389-9a78-b471e57716d2");
        public static readonly Guid Folder = new Guid("1b648daa-1477-497c-ac82-5a5994e4fce2");
    }

    public class FQID
    {
        public Guid ObjectId;
        public Guid Kind;
    }

    public class Item
    {
        private readonly XmlElement element;
        private readonly List<Item> children;

        // kind, when given, keeps only the branches that lead to items of that kind
        internal Item(XmlElement element, Guid? kind)
        {
            this.element = element;
            FQID = new FQID { ObjectId = new Guid(element.GetAttribute("id")), Kind = (Guid)typeof(Kind).GetField(element.GetAttribute("kind")).GetValue(null) };
            Name = element.GetAttribute("name");
            Properties = element.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value);
            children = element.SelectNodes("item").Cast<XmlElement>().Select(e => new Item(e, kind))
                .Where(child => kind == null || child.FQID.Kind == kind || child.children.Count > 0).ToList();
        }

        public FQID FQID { get; private set; }
        public string Name { get; private set; }
        public Dictionary<string, string> Properties { get; private set; }

        public List<Item> GetChildren()
        {
            return children;
        }

        // the item's own element, without its children
        public string Serialize()
        {
            return element.CloneNode(false).OuterXml;
        }
    }

    public class Configuration
    {
        public static readonly Configuration Instance = new Configuration();

        public List<Item> GetItems(ItemHierarchy hierarchy)
        {
            return TopItems(hierarchy, null);
        }

        public List<Item> GetItemsByKind(Guid kind, ItemHierarchy hierarchy)
        {
            return TopItems(hierarchy, kind);
        }

        public Item GetItem(Guid id, Guid kind)
        {
            return SDK.Environment.Site.SelectNodes("//item").Cast<XmlElement>().Where(e => new Guid(e.GetAttribute("id")) == id)
                .Select(e => new Item(e, null)).FirstOrDefault(item => item.FQID.Kind == kind);
        }

        private List<Item> TopItems(ItemHierarchy hierarchy, Guid? kind)
        {
            if (LoginSettingsCache.Settings.Count == 0)
            {
                return new List<Item>();
            }
            return SDK.Environment.Site.DocumentElement[hierarchy.ToString()].SelectNodes("item").Cast<XmlElement>()
                .Select(e => new Item(e, kind)).ToList();
        }
    }
}
