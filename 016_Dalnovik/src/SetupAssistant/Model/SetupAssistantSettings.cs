using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// The optional SetupAssistantSettings.xml beside the program:
    /// <code>
    /// &lt;SetupAssistantSettings&gt;
    ///   &lt;ProductOrder&gt;
    ///     &lt;Product Name="(product Id)" Order="1" /&gt;
    ///   &lt;/ProductOrder&gt;
    /// &lt;/SetupAssistantSettings&gt;
    /// </code>
    /// Products are listed by ascending Order; a product not named here gets order 0.
    /// </summary>
    public class SetupAssistantSettings
    {
        public SetupAssistantSettings()
        {
            ProductOrder = new List<ProductOrder>();
        }

        public List<ProductOrder> ProductOrder { get; private set; }

        public static SetupAssistantSettings Parse(string fileName)
        {
            var settings = new SetupAssistantSettings();
            var document = XDocument.Load(fileName);
            settings.ProductOrder.AddRange(
                from product in document.Root.Elements("ProductOrder").Elements("Product")
                select new ProductOrder
                {
                    Name = (string)product.Attribute("Name"),
                    Order = int.Parse((string)product.Attribute("Order"), CultureInfo.InvariantCulture)
                });
            return settings;
        }
    }
}
