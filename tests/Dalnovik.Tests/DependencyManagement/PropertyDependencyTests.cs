/*
 * Checks that a property change raised by a NotifyObjectBase is followed by changes for the
 * properties marked DependsOn it, directly or through another dependent property, once the object
 * is registered with PropertyDependencyManager.
 */
using System.Collections.Generic;
using Dalnovik.DependencyManagement;
using Xunit;

namespace Dalnovik.Tests.DependencyManagement
{
    public class PropertyDependencyTests
    {
        private class Order : NotifyObjectBase
        {
            private int _quantity;

            public int Quantity
            {
                get { return _quantity; }
                set
                {
                    _quantity = value;
                    OnPropertyChanged("Quantity");
                }
            }

            /// <summary>
            /// Total reads Quantity and Summary reads Total, forming a two-step chain: setting
            /// Quantity to 2 makes Total 20 and Summary "Total 20".
            /// </summary>
            [DependsOn("Quantity")]
            public int Total
            {
                get { return Quantity * 10; }
            }

            [DependsOn("Total")]
            public string Summary
            {
                get { return "Total " + Total; }
            }
        }

        [Fact]
        public void AChangeIsRaisedForThePropertiesThatDependOnItAndOnThemInTurn()
        {
            var order = new Order();
            var raised = new List<string>();
            order.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);
            PropertyDependencyManager.Register(order);

            order.Quantity = 2;

            // The changes follow the chain's order: the set property, then Total, then Summary.
            Assert.Equal(new[] { "Quantity", "Total", "Summary" }, raised);
        }
    }
}
