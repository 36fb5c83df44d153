namespace Dalnovik.SetupAssistant.Model
{
    public class ProductOrder
    {
        /// <summary>
        /// The product's Id.
        /// </summary>
        public string Name { get; set; }

        public int Order { get; set; }
    }
}
