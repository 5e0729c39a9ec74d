using System.Windows.Forms;

namespace LanbeLio.OfficeFormula.UI.Windows.Forms
{
    /// <summary>
    /// An item of a search tree, made from a node of the tree's reference data.
    /// </summary>
    public interface ISearchableTreeItem<T>
    {
        TreeNode TreeRef { get; set; }

        T RefData { get; set; }

        string DisplayName { get; }

        /// <summary>
        /// True when the item can be found and picked; other items only group them.
        /// </summary>
        bool IsSearchable();

        bool IsMatch(string searchString);
    }
}
