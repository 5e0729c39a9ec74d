/*
 * Wraps one XmlNode of country reference data for the lookup tree. Assigning RefData copies the
 * Name, Symbol and TemplateTypeId attributes; any missing attribute leaves its field at its
 * default, or at the value from an earlier assignment. Only elements named Country count as
 * searchable, and matching is a case-insensitive substring test on DisplayName.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace LanbeLio.OfficeFormulas.FormulaBuilder
{
    using LanbeLio.OfficeFormula.UI.Windows.Forms;

    /// <summary>
    /// CountryTreeItem is an ISearchableTreeItem for populating
    /// the tree in the Country Lookup
    /// </summary>
    public class CountryTreeItem : ISearchableTreeItem<XmlNode>
    {
        private string _name = string.Empty;
        private XmlNode _refData;
        public TreeNode TreeRef
        {
            get;
            set;
        }

        public XmlNode RefData
        {
            get
            {
                return _refData;
            }
            set
            {
                _refData = value;

                if (_refData.Attributes["Name"] != null)
                {
                    _name = _refData.Attributes["Name"].Value;
                }

                if (_refData.Attributes["Symbol"] != null)
                {
                    _value = _refData.Attributes["Symbol"].Value;
                }

                if (_refData.Attributes["TemplateTypeId"] != null)
                {
                    // A value that cannot be parsed makes TryParse store 0.
                    Int32.TryParse(_refData.Attributes["TemplateTypeId"].Value, out _templateId);
                }
            }
        }

        public string DisplayName
        {
            get
            {
                if (_value == null)
                {
                    return _name;
                }
                else
                {
                    // For example, Name "France" with Symbol "FR" shows as "France (FR)"; a node
                    // without Symbol shows just its name.
                    return string.Format("{0} ({1})", _name, _value);
                }
            }
        }

        private string _value;

        public string Value
        {
            get
            {
                return this._value;
            }
        }

        public bool IsSearchable()
        {
            return (this._refData != null && this._refData.Name == "Country");
        }

        public bool IsMatch(string searchString)
        {
            // Upper-casing both sides makes "fra" match "France (FR)".
            return (this.DisplayName != null && this.DisplayName.ToUpper().Contains(searchString.ToUpper()));
        }

        private int _templateId;
        public int TemplateTypeId
        {
            get { return _templateId; }
        }
    }
}
