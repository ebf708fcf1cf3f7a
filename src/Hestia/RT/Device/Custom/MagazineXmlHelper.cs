/*
 * Parses the magazine XML text once in Init, then looks up a single Magazine element by its id or
 * name attribute and copies its attributes into a MagazineNodeItem. Init must run before either
 * lookup, since both query the document it loads. Numeric attributes go through Value, which
 * parses them with the invariant culture.
 */
using System.Globalization;
using System.Xml;

namespace Torrozo.Core.RT.Recipe
{
    /// <summary>
    /// One magazine type of the magazine file: the product values written to the transfer
    /// platform.
    /// </summary>
    public class MagazineNodeItem
    {
        public string Id;
        public string Name;
        public double AO_Product_margin;
        public double AO_Product_width;
        public double AO_Product_length;
        public double AO_Product_floor_space;
        public double AO_Product_number_of_plies;
        public double AO_PB_CHB__scan_position;
        public double AO_LS_IN_Motor_work_place;
    }

    /// <summary>
    /// Reads the magazine file: &lt;Magazines&gt;&lt;Magazine id=".." name=".." AO_Product_margin=".." ../&gt;.
    /// A missing magazine gives null.
    /// </summary>
    public class MagazineXmlHelper
    {
        private XmlDocument _doc;

        public void Init(string content)
        {
            _doc = new XmlDocument();
            _doc.LoadXml(content);
        }

        public MagazineNodeItem GetRecipe(string id)
        {
            // If several elements share the id, SelectSingleNode returns only the first of them.
            return Read(_doc.SelectSingleNode(string.Format("/Magazines/Magazine[@id='{0}']", id)) as XmlElement);
        }

        public MagazineNodeItem GetRecipeByName(string name)
        {
            return Read(_doc.SelectSingleNode(string.Format("/Magazines/Magazine[@name='{0}']", name)) as XmlElement);
        }

        /// <summary>
        /// A missing or unparsable attribute gives 0, because TryParse leaves value at 0 when it
        /// fails; e.g. "12.5" reads as 12.5 in any locale, while "12,5" gives 0.
        /// </summary>
        private static double Value(XmlElement node, string name)
        {
            double value;
            double.TryParse(node.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }

        private static MagazineNodeItem Read(XmlElement node)
        {
            // A lookup that finds nothing returns null rather than an item full of zeros.
            if (node == null)
                return null;
            return new MagazineNodeItem
            {
                Id = node.GetAttribute("id"),
                Name = node.GetAttribute("name"),
                AO_Product_margin = Value(node, "AO_Product_margin"),
                AO_Product_width = Value(node, "AO_Product_width"),
                AO_Product_length = Value(node, "AO_Product_length"),
                AO_Product_floor_space = Value(node, "AO_Product_floor_space"),
                AO_Product_number_of_plies = Value(node, "AO_Product_number_of_plies"),
                AO_PB_CHB__scan_position = Value(node, "AO_PB_CHB__scan_position"),
                AO_LS_IN_Motor_work_place = Value(node, "AO_LS_IN_Motor_work_place")
            };
        }
    }
}
