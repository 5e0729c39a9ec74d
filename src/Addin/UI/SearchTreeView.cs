using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace LanbeLio.OfficeFormula.UI.Windows.Forms
{
    /// <summary>
    /// A tree of the elements of its reference data under one root node; each element becomes an
    /// item of type T, and the searchable items shown are kept in searchList.
    /// </summary>
    public class SearchTreeView<T> : TreeView where T : ISearchableTreeItem<XmlNode>, new()
    {
        public List<T> searchList = new List<T>();

        public TreeNode RootNode { get; set; }

        public XmlNode TreeRefData { get; set; }

        public void RefreshTree()
        {
            Search(null);
        }

        /// <summary>
        /// Shows the searchable items that match the search string (all of them when it is
        /// empty) with the items above them.
        /// </summary>
        public void Search(string searchString)
        {
            BeginUpdate();
            Nodes.Clear();
            RootNode.Nodes.Clear();
            searchList.Clear();
            if (TreeRefData != null)
            {
                AddChildren(RootNode, TreeRefData, searchString);
            }
            Nodes.Add(RootNode);
            ExpandAll();
            EndUpdate();
        }

        private bool AddChildren(TreeNode parent, XmlNode refData, string searchString)
        {
            bool anyShown = false;
            foreach (XmlNode child in refData.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                T item = new T();
                item.RefData = child;
                TreeNode node = new TreeNode(item.DisplayName);
                node.Tag = item;
                item.TreeRef = node;

                bool shown = AddChildren(node, child, searchString);
                if (item.IsSearchable() && (string.IsNullOrEmpty(searchString) || item.IsMatch(searchString)))
                {
                    searchList.Add(item);
                    shown = true;
                }
                if (shown)
                {
                    parent.Nodes.Add(node);
                    anyShown = true;
                }
            }
            return anyShown;
        }
    }
}
