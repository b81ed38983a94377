// Stand-in for Microsoft.mshtml, Internet Explorer's HTML object model, which can't be had here:
// IE's names and signatures for the members the BHO uses, over HtmlAgilityPack's parser and element tree.
// There is no renderer: layout figures (offsets, rectangles) are zeros.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace mshtml
{
    /// <summary>
    /// Each lookup wraps the node in a new HTMLElement with its own new style, so a visibility set
    /// through one wrapper is gone on the next lookup and never reaches the style attribute, unlike
    /// IE, where style reflects the element's style attribute and persists.
    /// </summary>
    public interface IHTMLStyle { string visibility { get; set; } }
    public interface IHTMLRect { int left { get; } int top { get; } int right { get; } int bottom { get; } }
    public interface IHTMLElementCollection : IEnumerable { }
    public interface IHTMLElement2 { IHTMLRect getBoundingClientRect(); }
    public interface IHTMLInputElement { string value { get; set; } }

    public interface IHTMLElement
    {
        object getAttribute(string strAttributeName, int lFlags = 0);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
        string outerHTML { get; set; }
        string id { get; }
        IHTMLStyle style { get; }
        int offsetTop { get; }
        int offsetLeft { get; }
        IHTMLElement parentElement { get; }
        object children { get; }
        void insertAdjacentHTML(string where, string html);
    }

    public interface DispHTMLDocument
    {
        IHTMLElement body { get; }
        IHTMLElement getElementById(string v);
        IHTMLElementCollection getElementsByTagName(string v);
    }

    public class HTMLDocument : DispHTMLDocument
    {
        internal readonly HtmlDocument page = new HtmlDocument { OptionUseIdAttribute = true, OptionOutputOriginalCase = true }; // outerHTML keeps PARAM NAME="WMode", as IE's does
        public IHTMLElement body => HTMLElement.Of(page.DocumentNode.SelectSingleNode("//body"));
        public IHTMLElement getElementById(string v) => HTMLElement.Of(page.GetElementbyId(v));
        /// <summary>
        /// This is a list copied when called, unlike IE's live collection, which follows later
        /// changes to the page.
        /// </summary>
        public IHTMLElementCollection getElementsByTagName(string v) => new HTMLElementCollection(page.DocumentNode.Descendants(v));
    }

    class HTMLElementCollection : List<IHTMLElement>, IHTMLElementCollection
    {
        public HTMLElementCollection(IEnumerable<HtmlNode> nodes) { foreach (HtmlNode node in nodes) Add(new HTMLElement(node)); }
    }

    class HTMLStyle : IHTMLStyle { public string visibility { get; set; } = ""; }
    class HTMLRect : IHTMLRect { public int left { get; } public int top { get; } public int right { get; } public int bottom { get; } }

    class HTMLElement : IHTMLElement, IHTMLElement2, IHTMLInputElement
    {
        HtmlNode node;
        public HTMLElement(HtmlNode node) { this.node = node; }
        public static IHTMLElement Of(HtmlNode node) => node == null || node.NodeType != HtmlNodeType.Element ? null : new HTMLElement(node);

        public object getAttribute(string strAttributeName, int lFlags = 0) => node.GetAttributeValue(strAttributeName, null);
        public void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1) => node.SetAttributeValue(strAttributeName, AttributeValue.ToString());
        /// <summary>
        /// Setting value here rewrites the value attribute, so outerHTML shows it; in IE the value
        /// property changes without touching the attribute.
        /// </summary>
        public string value { get => node.GetAttributeValue("value", ""); set => node.SetAttributeValue("value", value); }
        public string id => node.Id;
        public IHTMLStyle style { get; } = new HTMLStyle();
        public int offsetTop => 0;
        public int offsetLeft => 0;
        public IHTMLRect getBoundingClientRect() => new HTMLRect();
        public IHTMLElement parentElement => Of(node.ParentNode);
        public object children => new HTMLElementCollection(node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element));
        public void insertAdjacentHTML(string where, string html) => // as "beforeEnd", the one the BHO uses
            node.AppendChild(HtmlNode.CreateNode(html));
        public string outerHTML
        {
            get => node.OuterHtml;
            set { HtmlNode replacement = HtmlNode.CreateNode(value); node.ParentNode.ReplaceChild(replacement, node); node = replacement; }
        }
    }
}
