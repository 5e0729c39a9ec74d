using System.Xml;

namespace LanbeLio.Client.Menus
{
    /// <summary>
    /// Gives the items of a menu control, read from the menu data (Data/Menus.xml) of the rule set
    /// in use.
    /// </summary>
    public class MenuManager
    {
        private static readonly MenuManager _default = new MenuManager();
        private readonly object _sync = new object();
        private XmlDocument _menus;
        private int _ruleSet;

        public static MenuManager Default
        {
            get { return _default; }
        }

        /// <summary>
        /// Chooses the rule set whose menus are given; reload drops the menu data read before.
        /// </summary>
        public void SetRuleSet(int ruleSet, bool reload)
        {
            lock (_sync)
            {
                _ruleSet = ruleSet;
                if (reload)
                {
                    _menus = null;
                }
            }
        }

        /// <summary>
        /// The control's items, or null when the rule set has no such control.
        /// </summary>
        public MenuItemCollection GetItemsForControl(ControlId controlId)
        {
            XmlNodeList nodes;
            lock (_sync)
            {
                if (_menus == null)
                {
                    _menus = new XmlDocument();
                    _menus.Load(DataFolder.File("Menus.xml"));
                }
                XmlNode control = _menus.SelectSingleNode(string.Format("/Menus/RuleSet[@Id='{0}']/Control[@Id='{1}']", _ruleSet, controlId));
                if (control == null)
                {
                    return null;
                }
                nodes = control.SelectNodes("Item");
            }

            MenuItemCollection items = new MenuItemCollection();
            foreach (XmlElement node in nodes)
            {
                items.Add(new MenuItem(
                    node.HasAttribute("Value") ? node.GetAttribute("Value") : node.InnerXml,
                    node.HasAttribute("DefaultRank") ? int.Parse(node.GetAttribute("DefaultRank")) : 0,
                    node.HasAttribute("SortOrder") ? int.Parse(node.GetAttribute("SortOrder")) : 0));
            }
            return items;
        }
    }
}
