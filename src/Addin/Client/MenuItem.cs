using System.Collections.ObjectModel;

namespace LanbeLio.Client.Menus
{
    public class MenuItem
    {
        public MenuItem(string value, int defaultRank, int sortOrder)
        {
            Value = value;
            DefaultRank = defaultRank;
            SortOrder = sortOrder;
        }

        public string Value { get; private set; }

        /// <summary>
        /// The item's rank as the default choice; 0 when it is no default.
        /// </summary>
        public int DefaultRank { get; private set; }

        /// <summary>
        /// The item's place in the menu; 0 when it has none.
        /// </summary>
        public int SortOrder { get; private set; }
    }

    public class MenuItemCollection : Collection<MenuItem>
    {
    }
}
