using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanbeLio.OfficeFormulas.Builder.Services
{
    /// <summary>
    /// The period constants that formulas take, as the Periods reference data lists them.
    /// </summary>
    [XmlRoot("Periods")]
    public class PeriodConstants
    {
        [XmlElement("Period")]
        public List<string> Periods { get; set; }
    }
}
