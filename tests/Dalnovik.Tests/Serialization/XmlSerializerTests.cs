/*
 * Round-trips objects of XmlSerializable classes through Serialize, the XML text and Deserialize.
 * The tests check plain values, nullables, an enum, a list, a dictionary, a derived type held in a
 * base-typed property, and that XmlNonSerializable properties are not written. They also check
 * null against the empty string, and that unmarked types and values that do not parse are refused.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Dalnovik.Serialization;
using Xunit;

namespace Dalnovik.Tests.Serialization
{
    public class XmlSerializerTests
    {
        public enum Colour
        {
            Red,
            Green
        }

        /// <summary>
        /// Holds one property of each kind the serializer is tested on; Secret is the only one kept
        /// out of the XML.
        /// </summary>
        [XmlSerializable]
        public class Settings
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public double Ratio { get; set; }
            public bool Enabled { get; set; }
            public Guid Id { get; set; }
            public Colour Colour { get; set; }
            public DateTime Created { get; set; }
            public DateTime? Expires { get; set; }
            public int? Limit { get; set; }
            public List<int> Ports { get; set; }
            public Dictionary<string, int> Weights { get; set; }
            public Part Part { get; set; }

            [XmlNonSerializable]
            public string Secret { get; set; }
        }

        [XmlSerializable]
        public class Part
        {
            public string Label { get; set; }
        }

        /// <summary>
        /// Has no XmlSerializable of its own, yet it is expected to come back through the
        /// Part-typed property as SpecialPart, with its Level kept.
        /// </summary>
        public class SpecialPart : Part
        {
            public int Level { get; set; }
        }

        [Fact]
        public void AnObjectComesBackWithItsValuesListsDictionaryAndDerivedPart()
        {
            var settings = new Settings
            {
                Name = "Server 1",
                Count = 42,
                Ratio = 0.25,
                Enabled = true,
                Id = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"),
                Colour = Colour.Green,
                Created = new DateTime(2012, 5, 1, 10, 20, 30),
                Expires = new DateTime(2013, 5, 1, 0, 0, 0),
                Limit = 7,
                Ports = new List<int> { 80, 443 },
                Weights = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } },
                Part = new SpecialPart { Label = "disk", Level = 3 },
                Secret = "not written"
            };

            var text = XmlSerializer.Serialize(settings).ToString();
            var copy = XmlSerializer.Deserialize<Settings>(XDocument.Parse(text));

            // Enums are written by name, not by number.
            Assert.Contains("<Colour>Green</Colour>", text);
            Assert.Equal(new object[] { "Server 1", 42, 0.25, true, settings.Id, Colour.Green, settings.Created, settings.Expires, 7 },
                new object[] { copy.Name, copy.Count, copy.Ratio, copy.Enabled, copy.Id, copy.Colour, copy.Created, copy.Expires, copy.Limit });
            Assert.Equal(settings.Ports, copy.Ports);
            Assert.Equal(settings.Weights, copy.Weights);
            // The copy keeps the runtime type, so type information beyond the declared Part
            // survives the round trip.
            var part = Assert.IsType<SpecialPart>(copy.Part);
            Assert.Equal("disk", part.Label);
            Assert.Equal(3, part.Level);
            Assert.Null(copy.Secret);
        }

        [Fact]
        public void NullValuesComeBackNullAndAnEmptyStringStaysEmpty()
        {
            var text = XmlSerializer.Serialize(new Settings { Part = new Part { Label = "" } }).ToString();
            var copy = XmlSerializer.Deserialize<Settings>(XDocument.Parse(text));

            // A null string, DateTime? and int? come back null, while a Label set to the empty
            // string comes back empty, not null.
            Assert.Equal(new object[] { null, null, null, "" }, new object[] { copy.Name, copy.Expires, copy.Limit, copy.Part.Label });
            copy = XmlSerializer.Deserialize<Settings>(XDocument.Parse(XmlSerializer.Serialize(new Settings()).ToString()));
            // A Part that was never set comes back null, not as an empty Part.
            Assert.Null(copy.Part);
        }

        [Fact]
        public void OnlyMarkedTypesAreSerializedAndAValueThatDoesNotParseIsRefused()
        {
            // Uri carries no XmlSerializable and is refused with ArgumentException; "many" does
            // not parse as int and raises SerializationException.
            Assert.Throws<ArgumentException>(() => XmlSerializer.Serialize(new Uri("http://test.local")));
            Assert.Throws<System.Runtime.Serialization.SerializationException>(
                () => XmlSerializer.Deserialize<Settings>(XDocument.Parse("<Settings><Count>many</Count></Settings>")));
        }
    }
}
